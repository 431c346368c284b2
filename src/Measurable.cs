/*
 * Times named sections of code in the editor: the constructor starts a timer and Stop ends it, so
 * each instance is constructed and then stopped once. A static registry keeps the first instance
 * created under each name, and that instance holds the call count and total time for every
 * instance with the same name. Stopped instances are also appended to a history list.
 * PrintMeasurements reads the registry and the history to build a text report.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class Measurable
{
	private string name;
	private uint count;
	private float startTime;
	private float endTime;
	private float totalTime;

	/// <summary>
	/// Keyed by name; the value is the first instance seen, which holds the totals for all
	/// instances with that name.
	/// </summary>
	private static Dictionary<string, Measurable> amounts = new Dictionary<string, Measurable>();
	private static List<Measurable> history = new List<Measurable>();
	
	public Measurable(string name)
	{
		// Outside the editor neither the constructor nor Stop records anything.
		if (Game.IsEditor)
		{
			this.name = name;
			if (!amounts.ContainsKey(name)) amounts.Add(name, this);
			startTime = Time.realtimeSinceStartup;
			amounts[name].count++;
		}
	}

	public string Name
	{
		get { return name; }
	}

	public uint Count
	{
		get { return count; }
	}

	public float ElapsedTime
	{
		get
		{
			// Zero until Stop has set endTime.
			return endTime == 0 ? 0 : endTime - startTime;
		}
	}

	public float AverageElapsedTime
	{
		get
		{
			// Uses the registry entry's totals; e.g. two "Load" runs of 0.2 s and 0.4 s give 0.6 /
			// 2 = 0.3.
			return amounts[name].count == 0 ? 0 : amounts[name].totalTime / amounts[name].count;
		}
	}

	public void Stop()
	{
		if (Game.IsEditor)
		{
			endTime = Time.realtimeSinceStartup;
			// The time goes into the registry entry for this name, so only the first instance of a
			// name holds a total.
			amounts[name].totalTime += Time.realtimeSinceStartup - startTime;
			history.Add(this);
		}
	}

	public static string PrintMeasurements()
	{
		StringBuilder builder = new StringBuilder();
		builder.Append("* Average Results (Event name | Count | Time) \n\n");

		long numberOfRequests = 0;

		foreach (KeyValuePair<string, Measurable> entry in amounts)
		{
			builder.Append(entry.Value.name + "\t\t\t\t\t" + entry.Value.count + "\t\t" + entry.Value.AverageElapsedTime + "\n");
			numberOfRequests += entry.Value.Count;
		}

		builder.Append("\nTotal Requests: " + numberOfRequests);

		builder.Append("\n\n\n* All Events (Event name | Time) \n\n");

		foreach (Measurable m in history)
		{
			builder.Append(m.name + "\t\t\t" + m.ElapsedTime + "\n");
		}

		return builder.ToString();
	}
}
