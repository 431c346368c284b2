/*
 * Runs a standalone customization scene. After the loading screen is gone, it wipes the map and
 * network instances once and loads the bundled map in CC mode. Then, each frame, it makes sure a
 * local player exists, aims the follow camera at that player's last spawn, and draws a loading or
 * label overlay. OnWebEquip, also fired by R with a random ci_ resource, queues an equip on the
 * customizer of the player's last spawn.
 */
using System.Collections.Generic;

using UnityEngine;

public class WebCC : MonoBehaviour {
	
	public TextAsset map;
	public static WebCC instance;
	
	public Transform spawnPosition;
	
	bool mapLoaded;
	
	void Awake() {
		instance = this;
	}
	
	public static bool IsActive {
		get { return instance && instance.gameObject.active; }
	}
	
	public static Transform SpawnPosition {
		get { return instance ? instance.spawnPosition : null; }
	}
	
	void OnEnable() {
		// Each enable resets the flag, so the next Update reloads the map.
		mapLoaded = false;
		
	}
	
	void Update() {
		// Nothing runs while the loading screen is shown, so the map load waits until it is gone.
		if (LoadingScreen.IsShown) return;
		
		if(!mapLoaded) {
			Map.EraseAll();
			NetInstance.RemoveAll();
			// A missing map is only logged; the mode, state and Map.Restore still run and the flag
			// is still set.
			if (map == null) DebugEx.LogError("Web CC map is null");
			else Map.LoadLocal(map.bytes);
			Rulebook.GameMode = GameMode.CC;
			Rulebook.GameState = GameState.Playing;
			Map.Restore();
			
			FollowCamera.ForceFindInterestingTargetOnNextUpdate();
			mapLoaded = true;
		}
		
		if (NetPlayer.Me == null) NetPlayer.CreateMe();
		
		// GetKey is true while Space is held, so this fires on every frame of the hold.
		if (Input.GetKey(KeyCode.Space)) /* Space */ {
			Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
		}
		
		FollowCamera fc = FollowCamera.Instance;
		if (fc) {
			NetPlayer p = NetPlayer.Me;
			Transform lastTarget = fc.target;
			fc.target = p && p.LastSpawn ? p.LastSpawn.transform : null;
			// Only on a change of target is the camera's Forward set to the reverse of the
			// target's forward, which lets the camera be turned afterwards.
			if (fc.target != lastTarget && fc.target) fc.Forward = -fc.target.forward;
			
		
			if (Game.DevMode && Input.GetKeyDown(KeyCode.L)) {
				
				if (p == null) DebugEx.LogWarning("Player is null");
				else DebugEx.LogWarning("CanSpawn "+p.CanSpawn()+" Map.IsReady "+Map.IsReady);
			}
		}
		
		// The cursor is unlocked again on every frame.
		Cursor.Lock = false;
		
		FollowCamera.UpdateRequest();
		
		if (Input.GetKeyDown(KeyCode.R)) {
			List<string> resources = new List<string>();
			string[] names = AtmoResources.GetResourcesNames();
			foreach(string name in names) {
				if (name.StartsWith("ci_")) resources.Add(name);
			}
			if (resources.Count > 0) OnWebEquip(resources[Random.Range(0, resources.Count)]);
		}
	}
	
	void OnGUI() {
		if (LoadingScreen.IsShown) return;
		
		// A lower GUI depth draws on top, so this overlay covers GUI with a higher depth.
		GUI.depth = -2;
		
		bool loading = Customizer.IsWaitingForResources;
		if (loading) {
			// While the customizer waits for resources, the whole screen is blacked out behind the
			// loading label.
			GUILayoutEx.FillScreen(Color.black);
		}
		
		GUILayout.BeginArea(new Rect(0, 0, Screen.width, Screen.height));
		{
			GUILayout.BeginVertical();
			GUILayout.FlexibleSpace();
			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			GUILayoutEx.Label(loading ? "loading..." : "WebCC", Color.white, Color.black);
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			GUILayout.Space(20);
			GUILayout.EndVertical();
		}
		GUILayout.EndArea();
	}
	
	static Customizer MyCustomizer {
		get {
			GameObject go = NetPlayer.MyLastSpawn;
			if (!go) return null;
			return go.GetComponent<Customizer>();
		}
	}
	
	public static void OnWebEquip(string resourceName) {
		
		DebugEx.Log("OnWebEquip: "+resourceName);
		
		Customizer cust = MyCustomizer;
		if (cust == null) { DebugEx.LogWarning("OnWebEquip: My customizer is null"); return; }
		
		cust.EquipQueued(resourceName);
	}
}
