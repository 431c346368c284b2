/*
 * Draws a profile strip for the player id set by Fetch, next to the local player's atmo and strato
 * balances. Fetch records the id and refreshes local friends and that id's stats. Paint reads the
 * info through User.GetInfo and draws nothing until the id is positive, skins are loaded and the
 * info is available. Reset sets the id to -1, which hides the strip and makes the next Fetch
 * refresh again.
 */
using UnityEngine;

public class Miniprofile : MonoBehaviour
{
    static Miniprofile instance = null;
    static long lastId;
    
    void Awake()
    {
        if( instance != null )
        {
            DebugEx.LogError( "There can be only one Miniprofile instance!", this );
        }

        instance = this;
    }

    // To fetch before displaying it !!
    public static void Fetch( long id )
    {
        // Without both a live login and a network login the id is not recorded, so Paint keeps
        // showing the previous id or nothing.
        if( !Game.LiveLogin || !Net.LoggedIn ) {
            return;
        }

        DebugEx.Log( "Fetching miniprofile" );
        // Refreshes run only when the id changes; after Reset any positive id counts as changed.
        if( id != lastId ) {
            lastId = id;
            // Fetching only local friends
            User.RefreshLocalFriends(); // Update the list of local friends - Useful if user login/logout event missed.
            User.RefreshStats( lastId ); // Update the local user stats (online)
        }
    }
    
    public static void Reset()
    {
        lastId = -1;
    }

    public static void Paint()
    {
        if( lastId > 0 && Skins.AreLoaded ) {
            PlayerInfo info = User.GetInfo( lastId );

            // info is tested through its own bool conversion; if it fails, the whole strip is
            // skipped for this frame, balances included.
            if( info ) {
                // Each Begin below is matched by an End in reverse order; GUILayout groups must
                // balance within one GUI pass, so adding or removing a group needs its partner
                // too.
                GUILayout.BeginHorizontal( Skins.ProfileSkin.MiniprofileBg, GUILayout.Width( 370 ), GUILayout.Height( 70 ) );
                GUILayout.Space( 5 );

                // Vertical start
                GUILayout.BeginVertical();
                GUILayout.Space( 8 );

                // Horizontal start 1
                GUILayout.BeginHorizontal();

                GUILayoutEx.UserAvatar( lastId, GUILayout.Width( 55 ), GUILayout.Height( 55 ) );
                GUILayout.Space( 10 );

                // Vertical start 1
                GUILayout.BeginVertical( GUILayout.Width( 181 ) );

                // Horizontal start 1.1
                GUILayout.BeginHorizontal();

                // Cut to 13 characters; when the result is null or empty, a loading label with
                // Game.MsgPoints appended is shown instead.
                string name = StringUtils.ShortenText( User.GetInfo( lastId ).name, 13 );
                
                GUILayout.Label( ( string.IsNullOrEmpty( name ) ? ( "loading" + Game.MsgPoints ) : name ), GUILayoutEx.LabelStyle( 14, FontStyle.Normal, TextAnchor.MiddleLeft ) );

                if( User.GetInfo( lastId ).IsClubMember ) {
                    GUILayout.FlexibleSpace();
                    GUILayout.Label(  "", Skins.ProfileSkin.AtmoClubIcon );
                }

                // Horizontal end 1.1
                GUILayout.EndHorizontal();

                GUILayout.Space( 3 );

                // Horizontal start 1.2
                GUILayout.BeginHorizontal();

                // This badge shows lastId's level, like the bar below which uses lastId's
                // stats.
                GUILayout.Label( User.GetInfo( lastId ).Level.ToString(), Skins.ProfileSkin.LevelIcon );

				GUILayout.Label( "", Skins.EndGameSkin.XPBarGray, GUILayout.Height( 15 ) );


				// GetLastRect returns the rectangle of the gray label just laid out. The green
				// fill is drawn over it with plain GUI calls, so it takes no layout space.
				Rect rGray = GUILayoutUtility.GetLastRect();
				Rect rGreen = rGray;
				// Fraction of the current level's XP span already earned: with XP 150, level
				// threshold 100 and next threshold 200, ratio is (150-100)/(200-100) = 0.5, so
				// green covers the left half; Mathf.Lerp clamps ratio to 0..1.
				float ratio = (float)(User.GetInfo(lastId).XP - User.XPNeddedForLevel( User.GetInfo( lastId ).Level ))
							/ (float)(User.XPNeddedForLevel( User.GetInfo( lastId ).Level + 1 ) - User.XPNeddedForLevel( User.GetInfo( lastId ).Level ) );
				
				rGreen.xMax = Mathf.Lerp( rGreen.xMin, rGreen.xMax, ratio );
				GUI.Label( rGreen, "", Skins.EndGameSkin.XPBarGreen );


				// print data on the bar
				GUI.Label( new Rect(rGray.x, rGray.y, rGray.width-5, rGray.height),  
					User.GetInfo( lastId ).XP.ToString() + "/" + User.XPNeddedForLevel(User.GetInfo( lastId ).Level + 1).ToString(),
					GUILayoutEx.LabelStyle( 14, FontStyle.Normal, TextAnchor.MiddleRight ) 
					);
			
                GUILayout.EndHorizontal();

                GUILayout.Space( 3 );

                // Horizontal start 1.3
                GUILayout.BeginHorizontal();
                // User profile button only visible outside social platforms
                if( !Game.IsSocial && GUILayoutEx.Button( "PROFILE", Skins.ProfileSkin.Button, ButtonSound.yes ) ) {
                    Interface.ShowLeaveDialog( "Leaving Game",
                                               "You are about to leave the game and load your player's profile page.",
                                               "http://www.gameportal.example/profile/" + User.GetInfo( lastId ).name );

                }
                // The customize and logout buttons appear only while the level browser is active
                // and no loading screen is shown; logout also needs a non-social standalone build.
                if( LevelBrowser.IsActive && !LoadingScreen.IsShown ) {
                    GUILayout.Space( 5 );
                    
                    // User customize button only visible in level browser
                    if( GUILayoutEx.Button( "CUSTOMIZE", Skins.ProfileSkin.Button, ButtonSound.yes ) ) {
                        Map.currentMap = null;
                        MainMenu.CharacterCustomization( false, false);
                    }
                    
                    // User logout button from the atmosphir game
                    if( !Game.IsSocial && Game.IsStandAlone ) {
                        GUILayout.Space( 5 );
                        if( GUILayoutEx.Button( "LOGOUT", Skins.ProfileSkin.Button, ButtonSound.yes ) ) {
                            Login.LogOut( );
                        }
                    }
                }

                GUILayout.EndHorizontal();

                // These close, in order, the column opened with width 181 and the row holding the
                // avatar; after the bottom margin, the outer column is closed too.
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                GUILayout.Space( 8 );
                GUILayout.EndVertical();

                GUILayoutEx.DrawVerticalSeparator();

                GUILayout.BeginVertical();
                GUILayout.Space( 8 );

                GUIStyle atmosStratosLabel = GUILayoutEx.LabelStyle( 10, FontStyle.Normal );
				GUIStyle atmosStratosText = GUILayoutEx.LabelStyle( 11, FontStyle.Normal );

                GUILayoutEx.Label( "-- MY BALANCE --", GUILayoutEx.LabelStyle( 10, FontStyle.Normal, TextAnchor.MiddleCenter ), Interface.XFFFFFF7F );

                GUILayout.BeginHorizontal();
                GUILayoutEx.Label( "ATMOS", atmosStratosLabel, Interface.XFFFFFF7F );
                GUILayout.FlexibleSpace();
                // Balances come from User.LocalPlayerInfo, not lastId's info, so they show the
                // local player's amounts whichever id was fetched.
                GUILayout.Label( User.LocalPlayerInfo.atmoAccount.amount.ToString(), atmosStratosText );
                GUILayout.Space( 2 );
                GUILayout.Label( "", Skins.ProfileSkin.AtmosIcon );
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayoutEx.Label( "STRATOS", atmosStratosLabel, Interface.XFFFFFF7F );
                GUILayout.FlexibleSpace();
                GUILayout.Label( User.LocalPlayerInfo.stratoAccount.amount.ToString(), atmosStratosText );
                GUILayout.Space( 2 );
                GUILayout.Label( "", Skins.ProfileSkin.StratosIcon );
                GUILayout.EndHorizontal();

                // On social platforms a flexible space takes the place of the buy-more row.
                if( Game.IsSocial ) {
                    GUILayout.FlexibleSpace();
                } else {
                    GUILayout.BeginHorizontal();
                    GUILayout.Space( 10 );
                    if( GUILayoutEx.Button( "BUY MORE", Skins.ProfileSkin.BuyMoreButton, ButtonSound.yes ) ) {
                        Interface.ShowLeaveDialog( "Leaving Game",
                                                  "You are about to leave the game and load the store page.",
                                                  Customization.storeURL );
                    }

                    GUILayout.Space( 10 );
                    GUILayout.EndHorizontal();
                    GUILayout.Space( 8 );
                }

                GUILayout.EndVertical();

                GUILayout.Space( 5 );

                GUILayout.EndHorizontal();
            }
        }
    }
}
