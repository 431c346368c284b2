/*
 * Draws a full-screen About page with immediate-mode GUI once skins are loaded; its only working
 * button returns to the level browser in its current mode.
 */
using UnityEngine;

public class About : MonoBehaviour
{
	void OnGUI ()
	{
		// Nothing is drawn until the skins report loaded.
		if (!Skins.AreLoaded)
			return;
		GUILayout.BeginArea(new Rect(0,0,Screen.width,Screen.height));
		GUILayout.BeginHorizontal();
		GUILayout.Space(50);
		GUILayout.BeginVertical();
		GUILayout.Space(50);
		GUILayout.Button("About");
		GUILayout.FlexibleSpace();
		if (GUILayout.Button("Back to Main Menu")) {
			Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
		}
		GUILayout.Space(50);
		GUILayout.EndVertical();
		GUILayout.Space(50);
		GUILayout.EndHorizontal();
		GUILayout.EndArea();
	}
}
