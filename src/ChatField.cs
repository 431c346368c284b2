/*
 * Draws the chat input field just under Chat.area while Chat is in writing mode, binding its text
 * to the static Chat.chatMessage that Chat.Update later sends.
 */
using UnityEngine;

public class ChatField : MonoBehaviour
{
  public static int chatFieldControlID = -2;
  public static string chatFieldControlName = "ChatField";

  public int textFieldHeight;

  public void OnGUI()
  {
    if (LoadingScreen.IsShown)
      return;

    // Hidden while the level browser search field holds the keyboard, so typing there is not taken
    // by the chat.
    if (!Chat.CanInputText || GUIUtility.keyboardControl == LevelBrowser.searchFieldControlID)
      return;

    if (Chat.IsWritting)
    {
      GUI.skin = Interface.Skin;
      GUI.depth = Popup.Depth - 1;

      Rect area = new Rect(Chat.area.x, Chat.area.y + Chat.area.height, Chat.area.width, textFieldHeight);

      GUILayout.BeginArea(area);
      GUILayout.FlexibleSpace();

      GUILayout.BeginHorizontal();

      GUILayoutEx.Label(Chat.IsWrittingTeam ? "Team Message:" : "Message:", Color.white, Color.black, GUILayout.ExpandWidth(false));
      GUIContent gui = new GUIContent(Chat.chatMessage, string.Empty);
      Rect r = GUILayoutUtility.GetRect(gui, Skins.AtmoSkin.TextFieldLeft, GUILayout.Width(area.width * 0.5f));
      GUI.SetNextControlName(chatFieldControlName);
      Chat.chatMessage = GUIEx.TextField(r, Chat.chatMessage, Chat.maxChatLength, Skins.AtmoSkin.TextFieldLeft);
      // Focus is forced back on every pass, so keystrokes land in the chat field while it is open.
      if (GUI.GetNameOfFocusedControl() != chatFieldControlName)
        GUI.FocusControl(chatFieldControlName);

      // The clear runs after TextField, so any text the field took in on the pass that follows
      // opening is discarded.
      if (Chat.clearMessage)
      {
        Chat.clearMessage = false;
        Chat.chatMessage = string.Empty;
      }

      GUILayout.EndHorizontal();

      // HACK for touchcontrols - weird
      GUILayout.Space(Cursor.Lock ? 0 : 35);

      GUILayout.EndArea();
    }
  }
}
