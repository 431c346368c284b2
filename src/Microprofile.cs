/*
 * Shows a small pop-up card with a player's avatar and level once that player's info has been
 * requested and returned. Fetch starts a request for a new id, or for the same id pushes the close
 * deadline one second ahead. OnDoneFecthing then opens the popup with Paint as its painter and
 * OnClose as its close callback. All state is static and shared, and the instance set in Awake is
 * passed as the popup's owner.
 */
using UnityEngine;

public class Microprofile : MonoBehaviour
{
    public const float CLOSE_TIMER = 1.0f;
    public const int WIDTH = 180;
    public const int HEIGHT = 81;
    static Popup profilePopup = null;
    static PlayerInfo playerData = null;

    public static PlayerInfo PlayerData {
        get { return playerData; }
    }

    static Microprofile instance = null;
    static int lastId = -1;
    static bool doneFetchingData = false;
    static bool forceHidden = false;
    static Rect area;
    static float closeTimer = 0.0f;

    void Awake()
    {
        if( instance != null )
        {
            DebugEx.LogError( "There can be only one Miniprofile instance!", this );
        }

        instance = this;
        playerData = new PlayerInfo();
    }

    public static void Fetch( int id ) {
		Fetch( id, new Rect( 0, 0, 0, 0 ) );
	}
    public static void Fetch( int id, Rect p_area )
    {
        // A new id clears forceHidden and doneFetchingData before requesting, so Paint closes
        // rather than draws until fresh data arrives; a card already on screen is forced closed.
        if( id != lastId )
        {
            forceHidden = false;
            lastId = id;
            doneFetchingData = false;
            Request.GetPlayerInfo( lastId, playerData, OnDoneFecthing, null );
            area = p_area;
            
            if( IsVisible )
            {
                forceHidden = true;
            }
        }
        else
        {
            // Repeated calls with the same id keep the card open: a call at realtime 10.0 moves
            // the deadline to 11.0.
            closeTimer = Time.realtimeSinceStartup + CLOSE_TIMER;
        }
    }

    public static void OnDoneFecthing( params object[] pars )
    {
        doneFetchingData = true;
        closeTimer = Time.realtimeSinceStartup + CLOSE_TIMER;

        // No popup is created while one is still referenced or while the cursor is locked.
        if( !IsVisible && !Cursor.Lock )
        {
            profilePopup = Popup.Create( instance, Paint, area, DialogBehaviour.RightNow, OnClose );
        }
    }

    public static void OnClose()
    {
        // Resetting lastId makes the next Fetch with the previous id start a new request instead
        // of only extending the timer.
        lastId = -1;
    }
    
    public static bool IsVisible
    {
        get{ return profilePopup != null; }
    }

    public static void HideAll()
    {
        if( IsVisible )
        {
            forceHidden = true;
        }
    }

    public static DialogAction Paint( Popup popup )
    {
        DialogAction retVal = DialogAction.None;
        // If any condition fails the popup closes at once; the -1 left by OnClose fails the lastId
        // > 0 test.
        if( lastId > 0 && doneFetchingData && !PlayerProfile.IsVisible && !forceHidden ) {
            popup.area = area;
            GUI.skin = Interface.Skin;
            GUILayout.BeginHorizontal( Skins.AtmoSkin.MiniprofileCard, GUILayout.Width( 150 ), GUILayout.Height( 50 )  );
            
            GUILayout.BeginVertical();
            GUILayout.Space( -2 );
            GUILayoutEx.UserAvatar( playerData.id, GUILayout.Width( 45 ), GUILayout.Height( 45 ) );
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.Space( 10 );
            
            GUILayout.BeginVertical();
            GUILayout.FlexibleSpace();
            GUILayout.Space( -10 );
            GUILayout.Label( playerData.Level.ToString(), Skins.EndGameSkin.LVLIcon, GUILayout.Width( 17 ), GUILayout.Height( 17 ) );
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            
            GUILayout.EndHorizontal();

            if( ( closeTimer - Time.realtimeSinceStartup ) <= 0 )
            {
                retVal = DialogAction.Close;
            }
        }
        else
        {
            retVal = DialogAction.Close;
        }
        return retVal;
    }
}
