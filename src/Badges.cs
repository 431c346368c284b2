/*
 * Draws a player's level badge and loads the badge textures on demand. The first read of Logos
 * with no live instance creates the Badges object from a resource, and that object's Awake fills
 * the static instance. DrawPlayerBadge reads Logos, picks the texture for the level and can add
 * the level number beside it.
 */
using UnityEngine;

public class Badges : MonoBehaviour
{
    /// <summary>
    /// 51 titles, so valid indexes run from 0 to 50.
    /// </summary>
    public static string[] ranks = new string[] { "Novice", "Rookie", "Recruit", "Apprentice", "Rebel", "Raider", "Private", "Ensign", "Scout", "Seeker", "Ranger", "Thief", "Student", "Mercenary", "Explorer", "Cadet", "Adventurer", "Hunter", "Officer", "Specialist", "Teacher", "Archeologist", "Hero", "Blacksmith", "Warrior", "Defender", "Paladin", "Guide", "Leader", "Chairman", "Corporal", "Elite", "Expert", "Director", "Admiral", "Marshal", "Chief", "Brigadier", "Sergeant", "Major", "Colonel", "Captain", "Commodore", "General", "Lieutenant", "Commander", "Knight", "King", "Emperor", "Legend", "Agresarika" };

    // texturas are predefined in the inspector

    public Texture2D[] logos;

    // Singleton
    private static Badges instance;

    /// <summary>
    /// Unlike the skin classes, a second instance logs an error but still overwrites the stored
    /// one, so the most recently woken Badges wins.
    /// </summary>
    void Awake()
    {
        if (instance)
            DebugEx.LogError("There's already an instance of Badges", this);
        instance = this;
    }

    public static Texture[] Logos
    {
        get
        {
            // If the resource carries an active Badges component, its Awake runs during
            // Instantiate and sets instance before the check below.
            if (instance == null)
            {
                GameObject badges = (GameObject)Instantiate(AtmoResources.Get("Badges"), Vector3.zero, Quaternion.identity);
                if (badges)
                    badges.transform.parent = Interface.Instance.transform;
            }

            if (instance)
                return instance.logos;

            // Reached when creation produced no Badges. Callers get null, and DrawPlayerBadge
            // handles that by showing a loading label instead.
            DebugEx.Log("Badges wasn't instantiated yet!");
            return null;

        }
    }

    public static void DrawPlayerBadge(int level, int width, int height, int fontSize, bool drawLevelLabel)
    {
        GUILayout.BeginHorizontal();
        // Turning expansion off keeps the rect at the requested width and height instead of
        // stretching it to the row.
        Rect r = GUILayoutUtility.GetRect(width, height, GUILayout.ExpandWidth(false), GUILayout.ExpandHeight(false));

        GUIStyle fontStyle = GUILayoutEx.LabelStyle(fontSize, FontStyle.Normal);

        if (Logos == null)
            GUI.Label(r, ("Loading" + Game.MsgPoints), fontStyle);
        else
            GUI.DrawTexture(r, Logos[Mathf.Clamp(level, 0, Logos.Length - 1)], ScaleMode.ScaleToFit);

        if (drawLevelLabel)
        {
            // The alignment changes only after the image has been drawn, so in this method it
            // affects only the level label.
            fontStyle.alignment = TextAnchor.UpperRight;
            GUILayout.Label(level.ToString(), fontStyle, GUILayout.ExpandWidth(false));
        }

        GUILayout.EndHorizontal();
    }

}
