/*
 * Drives an on-screen timing overlay for the shared Stamp list, shown only in dev mode with the
 * debug diagnostic flag set. Each LateUpdate can sort the stamps, then periodically colours the
 * top ones and resets their averages, then lets every stamp fold in its data. OnGUI lays out one
 * right-aligned row per stamp, centred vertically. A toolbar of options is added while the cursor
 * is unlocked. All settings are static and shared.
 */
using UnityEngine;

public class Diagnostic : MonoBehaviour {
	public static bool Visible {
		get {
			return Game.DevMode && DebugEx.Instance != null && DebugEx.Instance.debugDiagnostic;
		}
	}
	static bool autoRestoreEnabled = true;
	static bool autoSortEnabled = true;
	static bool autoColorizeEnabled = true;
	static float restoreLastTime;
	static float restoreFrequency = 3f; // second
	static bool moreOptions;
	public void LateUpdate() {
		if (!Game.DevMode || !Visible) return;

		if (autoSortEnabled) {
			SortStamps();
		}

		// Uses realtimeSinceStartup, so the restore period ignores time scale.
		if (autoRestoreEnabled && UnityEngine.Time.realtimeSinceStartup - restoreLastTime > restoreFrequency) {
			// count starts one above the highest colour in use. Each of the first four stamps that
			// recorded time and is still white gets the next colour. Example: with colours 0 and 2
			// in use, count is 3, so two uncoloured top stamps get 3 and 4. The setter ignores
			// values of 9 or more.
			if (autoColorizeEnabled && autoSortEnabled) {
				int count = 1;

				foreach (Stamp s in Stamp.Stamps) {
					count = Mathf.Max(count, s.ColorId + 1);
				}
				for (int i = 0; i < 4 && i < Stamp.Stamps.Count; i++) {
					Stamp s = Stamp.Stamps[i];
					if (s.Elapsed > 0.00001f && s.ColorId == 0) {
						s.ColorId = count++;
					}
				}
			}
			RestoreStamps();
		}
		// Runs after any restore, so each frame's accumulated time is folded in and each history
		// window is trimmed.
		foreach (Stamp s in Stamp.Stamps) {
			s.Update();
		}
		
		moreOptions = !Cursor.Lock;
	}
	/// <summary>
	/// Also used by the Restore button. It resets the auto timer and skips stamps that cleared
	/// allowAutoRestore.
	/// </summary>
	public void RestoreStamps() {
		restoreLastTime = UnityEngine.Time.realtimeSinceStartup;
		foreach (Stamp s in Stamp.Stamps) {
			if (s.allowAutoRestore) s.Restore();
		}
	}
	public void SortStamps() {
		Stamp.Stamps.Sort(Stamp.StampsComparison);
	}


	public void OnGUI() {
		if (!Visible) return;

		GUI.depth = -10000;
		GUILayout.BeginArea(new Rect(0, 0, Screen.width, Screen.height));
		GUILayout.BeginVertical();
		GUILayout.FlexibleSpace();
		if (moreOptions) {
			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			GUILayoutEx.Label("Restore Frequency: " + string.Format("{0:F2}", restoreFrequency), Color.white, Color.black);
			if (GUILayout.Button("+", GUILayout.Width(20f))) restoreFrequency += 0.25f;
			// Clamped at zero. At zero, auto restore fires whenever any real time has passed.
			if (GUILayout.Button("-", GUILayout.Width(20f))) restoreFrequency = Mathf.Max(restoreFrequency - 0.25f, 0f);
			Stamp.Average = GUILayout.Toggle(Stamp.Average, "Average");
			autoRestoreEnabled = GUILayout.Toggle(autoRestoreEnabled, "Auto Restore");
			autoSortEnabled = GUILayout.Toggle(autoSortEnabled, "Auto Sort");
			autoColorizeEnabled = GUILayout.Toggle(autoColorizeEnabled, "Auto Colorize");
			if (GUILayout.Button("No Colors")) {
				foreach (Stamp s in Stamp.Stamps) {
					s.ColorId = 0;
				}
			}
			if (GUILayout.Button("Restore")) RestoreStamps();
			if (GUILayout.Button("Sort")) SortStamps();
			GUILayout.EndHorizontal();
		}
		foreach (Stamp s in Stamp.Stamps) {
			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			s.DoGUI(moreOptions);
			GUILayout.Space(5);
			GUILayout.EndHorizontal();
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.EndArea();
	}
}
