/*
 * Captures the current screen into a texture when a transition starts and draws it over
 * everything, fading from opaque to clear over one second of real time.
 */
using UnityEngine;

public class Transition : MonoBehaviour {

	static Transition instance;

	Texture2D screenCapture;
	float ticks = 0;
	public float fadeDuration = 1.0f;

	void Awake () {
		if (instance != null) {
			DebugEx.Log ("Transition - There's already an existing instance of Transition.");
			return;
		}
		instance = this;
	}

	public static void StartTransition () {
		if (instance) {
			instance.ticks = 1.0f + Time.realtimeSinceStartup;

			if( instance.screenCapture != null ){
				instance.screenCapture.DestroySafely ();
				instance.screenCapture = null;
			}

			if(!Game.IsEditor && !Game.isIPad)
			{
				instance.screenCapture = new Texture2D (Screen.width, Screen.height, TextureFormat.RGB24, false);
				instance.screenCapture.ReadPixels (new Rect (0.0f, 0.0f, Screen.width, Screen.height), 0, 0);
				instance.screenCapture.Apply ();
			}
		}
	}

	void OnGUI () {
		if (Interface.Instance == null) {
			return;
		}

		GUI.depth = -5;
		GUI.skin = Interface.Skin;

		// alpha is the seconds left until the deadline: 1 right after StartTransition, 0.6 after
		// 0.4 s, and nothing is drawn once it reaches 0.
		float alpha = ticks - Time.realtimeSinceStartup;

		if (alpha > 0.0f && screenCapture != null) {
			GUI.contentColor = new Color(1,1,1,alpha);
			GUI.Box (new Rect(0, 0, Screen.width, Screen.height), screenCapture, "Empty");
		}
	}
}
