/*
 * Shows a full-screen panel that counts the loaded objects of a fixed set of types, found with
 * Resources.FindObjectsOfTypeAll, so you can see how many instances stay in memory. Awake fills a
 * static list of Leak rows. OnGUI paints a black backdrop and calls the static Draw, which can
 * refresh every row and lays them all out in one shared scroll view. Each Leak keeps its own
 * snapshot until it is refreshed. It can expand into a per-object listing with active, enabled and
 * updateWhenOffscreen states.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Object = UnityEngine.Object;

public class DetectLeaks : MonoBehaviour {
	/// <summary>
	/// One row per tracked type. objects stays null until the first Refresh, so until then only the
	/// type name is drawn.
	/// </summary>
	public class Leak {
		public Type type;
		public Object[] objects;
		public bool toggle;
		public Leak(Type type) {
			this.type = type;
		}
		public void Refresh() {
			// The snapshot includes assets and inactive objects as well as scene objects. Clearing
			// toggle collapses the details view after each refresh.
			objects = Resources.FindObjectsOfTypeAll(type);
			toggle = false;
		}
		public void Draw() {
			GUILayoutOption[] w60 = new GUILayoutOption[] {GUILayout.Width(60)};
			GUILayoutOption[] w600 = new GUILayoutOption[] {GUILayout.Width(600)};

			GUILayout.BeginHorizontal(w600);
			if (GUILayout.Button("Refresh", w60)) Refresh();
			toggle = GUILayout.Toggle(toggle, "details", w60);
			GUILayout.Label(type.ToString());
			if (objects != null) GUILayoutEx.Label(objects.Length.ToString(), Color.yellow);
			// ON and OFF set updateWhenOffscreen on every renderer in the last snapshot. Renderers
			// destroyed since the snapshot compare equal to null under Unity's equality and are
			// skipped.
			if (type == typeof(SkinnedMeshRenderer) && objects != null) {
				if (GUILayout.Button("ON")) {
					foreach (SkinnedMeshRenderer smr in objects) {
						if (smr != null) smr.updateWhenOffscreen = true;
					}
				}
				if (GUILayout.Button("OFF")) {
					foreach (SkinnedMeshRenderer smr in objects) {
						if (smr != null) smr.updateWhenOffscreen = false;
					}
				}
			}
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();

			GUILayout.BeginVertical();
			if (toggle && objects != null) {
				bool isGameObjectType = false;
				bool isBehaviourType = false;
				bool isSkinnedMeshRendererType = false;
				int active = 0;
				int enable = 0;
				int updateWhenOffscreen = 0;
				foreach (Object o in objects) {
					GUILayout.BeginHorizontal();
					// The snapshot keeps references to destroyed objects. Unity reports them as
					// null, so they are listed as destroyed rather than read.
					if (o == null) {
						GUILayout.Label("destroyed");
					}
					else {
						GUILayout.Label(o.GetType().ToString());
						GUILayout.Label(o.name);
						
						// The casts are checked independently, so one object can add to several
						// counters. For example, a Behaviour is also a Component, so it shows both
						// its GameObject's active state and its own enabled state.
						Component c = o as Component;
						if (c) {
							isGameObjectType = true;
							GameObject go = c.gameObject;
							GUILayoutEx.Label("active", go.active ? Color.green : Color.red);
							if (go.active) active++;
						}
						
						Behaviour b = o as Behaviour;
						if (b) {
							isBehaviourType = true;
							GUILayoutEx.Label("enabled", b.enabled ? Color.green : Color.red);
							if (b.enabled) enable++;
						}

						SkinnedMeshRenderer skMesh = o as SkinnedMeshRenderer;
						if (skMesh) {
							isSkinnedMeshRendererType = true;
							GUILayoutEx.Label("updateWhenOffscreen", skMesh.updateWhenOffscreen ? Color.green : Color.red);
							if (skMesh.updateWhenOffscreen) updateWhenOffscreen++;
						}
					}
					GUILayout.FlexibleSpace();
					GUILayout.EndHorizontal();
				}
				// A total appears only when at least one listed object matched its cast. A list of
				// plain assets such as textures therefore shows no counts.
				if (isGameObjectType) GUILayoutEx.Label("active count: " + active.ToString(), Color.white);
				if (isBehaviourType) GUILayoutEx.Label("enable count: " + enable.ToString(), Color.white);
				if (isSkinnedMeshRendererType) GUILayoutEx.Label("updateWhenOffscreenCount count: " + updateWhenOffscreen.ToString(), Color.white);
				GUILayout.FlexibleSpace();
			}
			GUILayout.EndVertical();
		}
	}

	/// <summary>
	/// Static, so the scroll offset and the tracked list are shared by every instance and by
	/// callers of the static Draw.
	/// </summary>
	static Vector2 scrollPosition;

	static List<Leak> leaks = new List<Leak>();

	/// <summary>
	/// Appends fourteen rows to the static list. The first row, typed as Object, counts every
	/// loaded object.
	/// </summary>
	void Awake() {
		leaks.Add(new Leak(typeof(Object)));
		leaks.Add(new Leak(typeof(GameObject)));
		leaks.Add(new Leak(typeof(AudioClip)));
		leaks.Add(new Leak(typeof(Texture)));
		leaks.Add(new Leak(typeof(Material)));
		leaks.Add(new Leak(typeof(Mesh)));
		leaks.Add(new Leak(typeof(SkinnedMeshRenderer)));
		leaks.Add(new Leak(typeof(MapItem)));
		leaks.Add(new Leak(typeof(NetInstance)));
		leaks.Add(new Leak(typeof(CharacterBehaviour)));
		leaks.Add(new Leak(typeof(ContactParticler)));
		leaks.Add(new Leak(typeof(Enemy)));
		leaks.Add(new Leak(typeof(Hazard)));
		leaks.Add(new Leak(typeof(HitterCollider)));
	}
	void OnGUI() {
		// A lower depth draws on top, so this panel covers other OnGUI output such as the overlay
		// drawn at -10000.
		GUI.depth = -20000;
		GUILayoutEx.FillScreen(Color.black);
		// Disabling the component stops OnGUI calls, so the panel stays hidden until it is enabled
		// again.
		if (GUILayout.Button("Turn OFF")) enabled = false;
		Draw();
	}
	/// <summary>
	/// Public and static so other GUI code can embed the panel. It shows rows only after Awake has
	/// filled the list.
	/// </summary>
	public static void Draw() {
		if (GUILayout.Button("Refresh All")) {
			foreach (Leak leak in leaks) leak.Refresh();
		}
		scrollPosition = GUILayout.BeginScrollView(scrollPosition);
		foreach (Leak leak in leaks) {
			leak.Draw();
		}
		GUILayout.EndScrollView();
	}
}
