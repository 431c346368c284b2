/*
 * Keeps a static registry of named stamps that time paired Start/End calls or record counts over
 * time. Normal stamps average, or take the maximum of, each interval at End. Accum and MinMaxAvg
 * stamps sum intervals until Update folds the sum into elapsed. Counts go into a timed history
 * that Update trims to historyTime seconds and reduces to a rate, minimum, maximum and average.
 * DoGUI draws one row, and StampsComparison orders the list.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class Stamp {
	public static bool Average = true;
	/// <summary>
	/// The code here only adds to and sorts this list.
	/// </summary>
	static List<Stamp> stamps = new List<Stamp>();
	static Color[] colors = new Color[] { Color.white, Color.green, Color.yellow, Color.cyan, Color.magenta, Color.red, Color.gray, Color.black, Color.blue };

	public static List<Stamp> Stamps {
		get { return stamps; }
	}
	public enum Type { Normal, Accum, MinMaxAvg }
	/// <summary>
	/// accum defaults to true. This overload uses historyTime 0, which disables the history window
	/// and the rate column.
	/// </summary>
	public static Stamp New(string name, bool accum = true) {
		Stamp ret = new Stamp(name, accum ? Type.Accum : Type.Normal, 0);
		stamps.Add(ret);
		return ret;
	}
	public static Stamp New(string name, Type t, float historyTime) {
		Stamp ret = new Stamp(name, t, historyTime);
		stamps.Add(ret);
		return ret;
	}
	public Stamp(string name, Type t, float historyTime) {
		type = t;
		this.name = name;
		this.historyTime = historyTime;
	}
	string name;
	Type type;
	struct HistoryData {
		public float time;
		public float count;
	}
	List<HistoryData> history = new List<HistoryData>();
	float historyTime = 5;
	public bool allowAutoRestore = true;
	float start;
	float end;
	float elapsed;
	float elapsedAccum;
	bool started;
	int colorId = 0;
	public int ColorId {
		get { return colorId; }
		// Out-of-range values are ignored, not clamped: setting 9 keeps the previous colour.
		set { if (value >= 0 && value < colors.Length) colorId = value; }
	}
	int endCount = 0;

	float countPerSecond;
	float countMin;
	float countMax;
	float countAverage;
	float lastCount;
	public float CountMin { get { return countMin; } }
	public float CountMax { get { return countMax; } }
	public float CountAverage { get { return countAverage; } }

	public void Add(float count) {
		// Zero counts are dropped, so they affect neither the minimum nor the average.
		if (count != 0) {
			HistoryData data = new HistoryData();
			data.time = UnityEngine.Time.realtimeSinceStartup;
			data.count = count;
			history.Add(data);
		}
	}
	/// <summary>
	/// Turns a running total into increments. With lastCount 10, AddDifference(15) adds 5.
	/// lastCount starts at 0, so the first call adds the whole total.
	/// </summary>
	public void AddDifference(float count) {
		Add(count - lastCount);
		lastCount = count;
	}
	public float Elapsed {
		get { return elapsed; }
	}
	public void Start() {
		// Start and End must alternate. A second Start logs an error and keeps the original start
		// time.
		if (started) {
			DebugEx.LogError("Diagnostic already started: " + name);
		}
		else {
			started = true;
			start = UnityEngine.Time.realtimeSinceStartup;
		}
	}
	public void End() {
		if (!started) {
			DebugEx.LogError("Diagnostic not started: " + name);
		}
		else {
			endCount++;
			started = false;
			end = UnityEngine.Time.realtimeSinceStartup;
			float newElapsed = end - start;
			if (type == Type.Normal) {
				if (Average) {
					// Running mean since the last restore. With elapsed 0.002 and a new 0.004 at
					// endCount 2, the result is (0.002*1+0.004)/2 = 0.003.
					elapsed = (elapsed * (endCount - 1) + newElapsed) / endCount;
				}
				else {
					elapsed = Mathf.Max(elapsed, newElapsed);
				}
			}
			else {
				elapsedAccum += newElapsed;
			}
		}
	}
	public void Restore() {
		elapsed = 0;
		endCount = 0;
	}
	public void RestoreAccum() {
		if (type != Type.Normal) {
			if (Average && endCount > 0) {
				// Example: elapsed 0.01, endCount 3 and accumulated 0.03 give (0.01*2+0.03)/3 ≈
				// 0.0167. With no End since the last call, the maximum branch runs instead.
				elapsed = (elapsed * (endCount - 1) + elapsedAccum) / endCount;
			}
			else {
				elapsed = Mathf.Max(elapsed, elapsedAccum);
			}
		}
		elapsedAccum = 0;
		endCount = 0;
	}
	public void ClearHistory() {
		history.Clear();
	}
	public void Update() {
		// Diagnostic calls this once per frame, so accumulated totals are per frame.
		if (type != Type.Normal) RestoreAccum();
	
		if (historyTime > 0) {
			float min_time = UnityEngine.Time.realtimeSinceStartup - historyTime;
			// History is appended in time order, so expired entries are always at the front.
			while (history.Count > 0 && history[0].time < min_time) {
				history.RemoveAt(0);
			}
		}
		countPerSecond = 0;
		if (history.Count > 0) {
			countMin = float.MaxValue;
			countMax = float.MinValue;
			countAverage = 0;
			foreach (HistoryData data in history) {
				countPerSecond += data.count;
				countAverage += data.count;
				countMin = Mathf.Min(countMin, data.count);
				countMax = Mathf.Max(countMax, data.count);
			}
			countAverage /= history.Count;
		}
		else {
			countMin = 0;
			countMax = 0;
			countAverage = 0;
		}
		// Rate is the window's total divided by its length: 30 counts within a 5-second window
		// gives 6 per second.
		if (historyTime > 0) {
			countPerSecond /= historyTime;
		}
	}
	public void DoGUI(bool moreOptions) {
		Color c = colors[colorId];
		GUILayoutEx.Label(name, c, Color.black);
		// Rate and Normal elapsed are multiplied by 1000. Accum elapsed is shown unscaled.
		if (type != Type.MinMaxAvg && historyTime > 0) GUILayoutEx.Label(string.Format("{0:F2}", countPerSecond * 1000), c, Color.black);
		if (type == Type.Accum) {
			GUILayoutEx.Label(string.Format("{0:F2}", elapsed), c, Color.black);
		}
		else if (type == Type.Normal) {
			GUILayoutEx.Label(string.Format("{0:F2}", elapsed * 1000), c, Color.black);
		}
		if (type == Type.MinMaxAvg) {
			GUILayoutEx.Label(string.Format("Min: {0:F1}", countMin), c, Color.black, GUILayout.Width(80));
			GUILayoutEx.Label(string.Format("Max: {0:F1}", countMax), c, Color.black, GUILayout.Width(80));
			GUILayoutEx.Label(string.Format("Avg: {0:F1}", countAverage), c, Color.black, GUILayout.Width(80));
		}
		if (moreOptions) {
			if (GUILayout.Button("R")) Restore();
			if (GUILayout.Button("C")) {
				// A left click steps to the next colour, a right click to the previous one, and
				// any other button resets to white. The modulo wraps, so -1 becomes 8.
				if (Event.current.button == 0) colorId++;
				else if (Event.current.button == 1) colorId--;
				else colorId = 0;
				colorId = (colorId + colors.Length) % colors.Length;
			}
		}
	}
	/// <summary>
	/// MinMaxAvg stamps sort last. Within each group, stamps without a window come first, ordered
	/// by elapsed descending, then windowed stamps by rate ascending. Ties fall back to name order.
	/// </summary>
	public static int StampsComparison(Stamp s1, Stamp s2) {
		if (s1.type == Type.MinMaxAvg && s2.type != Type.MinMaxAvg) return 1;
		else if (s1.type != Type.MinMaxAvg && s2.type == Type.MinMaxAvg) return -1;

		if (s1.historyTime <= 0 && s2.historyTime > 0) return -1;
		else if (s2.historyTime <= 0 && s1.historyTime > 0) return 1;

		if (s1.historyTime > 0 && s2.historyTime > 0) {
			if (s1.countPerSecond > s2.countPerSecond) return 1;
			else if (s1.countPerSecond < s2.countPerSecond) return -1;
			else return s1.name.CompareTo(s2.name);
		}
		else {
			if (s1.elapsed < s2.elapsed) return 1;
			else if (s1.elapsed > s2.elapsed) return -1;
			else return s1.name.CompareTo(s2.name);
		}
	}
}
