/*
 * Holds build switches set on a scene component, read through static properties via the instance
 * that Awake registers; before that, or without the component, the flag checks report false.
 */
using UnityEngine;

public class BuildFlags : MonoBehaviour {
	public string version = "v0.0.0";
	public int devVersion;
	public bool liveLogin = true;
	public bool disableOwnAllCharItems = true;
	public bool disableDevMode   = true;
	public bool disableTesterItems = true;
	static BuildFlags instance;

	public static bool AllowOwnAllCharItems { get { return instance && !instance.disableOwnAllCharItems; } }
	public static BuildFlags Instance { get { return instance; } }

	public static bool AllowDevMode { 
		get {
			var name = Net.LoginName;
			// A fixed set of login names gets dev mode whatever the flag says, even with no
			// instance.
			if (name == "devuser_one" || name == "devuser_two" || name == "devuser_three" || name == "devuser_four" || name == "devuser_five" || name == "devuser_six" || name=="devuser_seven")
				return true;
			return instance && !instance.disableDevMode; 
		} 
	}

	/// <summary>
	/// Tester items need the dev-mode flag itself (the login list does not count) plus an asset
	/// bundle URL starting with a fixed prefix.
	/// </summary>
	public static bool AllowTesterItems { get { return instance != null && !instance.disableDevMode && !instance.disableTesterItems && AtmoResources.OnlineAssetBundlesURL.StartsWith("http://msa"); } }

	void Awake() {
		instance = this;
	}
}
