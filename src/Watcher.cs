/*
 * Stores a value per name and owner id through Update, then has Check compare the stored hash with
 * the hash of the current value's ToString text. A mismatch flags the local player as a cheater
 * and logs an error. Both methods return at once when Game.isIPad is set.
 */
using UnityEngine;

using System.Collections.Generic;

public class Watcher
{
	private static Dictionary<string, Watch> watches = new Dictionary<string, Watch>();
	private static float lastWarningTime = 0.0f;
	private static string lastWarningName = string.Empty;

	public static void Update(string name, object value, int id)
	{
		if (Game.isIPad) return;
		if (watches.ContainsKey(name)) 
				watches[name] = new Watch(value, id);
		else watches.Add(name, new Watch(value, id));
	}
	
	public static void Check(string name, object value, int id)
	{
		if (Game.isIPad) return;
		if (watches.ContainsKey(name))
		{
			if (watches[name].id == id)
			{
				Watch val = watches[name];
				// Hashes are compared, not values, so any two values with the same ToString text
				// pass.
				if (val.hash.CompareTo(value.ToString().GetHashCode()) != 0)
				{
					if (!User.ImDev && !User.LocalProfile.isCheater)
						User.FlagLocalPlayerAsCheater("w:" + name + ":" + Game.Version);				
					// For the same name an error is logged at most once per 2 seconds; a different
					// name logs at once.
					if ((Time.realtimeSinceStartup - lastWarningTime) > 2.0f || lastWarningName != name)
					{
						DebugEx.LogError("!!! Watcher.Check failed on "+name+" Value: "+watches[name].hash+" value: "+value.ToString().GetHashCode());
						lastWarningTime = Time.realtimeSinceStartup;
						lastWarningName = name;
					}
				}
			}
			else
			{
				// A different id means a new owner, so the entry is dropped and nothing is checked
				// until Update stores it again.
				watches.Remove(name);
				DebugEx.LogWarning("Removing "+name+" because owner changed id!");
			}
		}
	}
}
