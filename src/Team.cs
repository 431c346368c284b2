/*
 * Holds one team's replicated match statistics and spawn cell, plus static helpers that find,
 * create, remove and reset the team objects in Net.NetTeams. The owning peer writes fields
 * directly and streams them all in OnSerializeNetworkViewEx. On other peers a property setter
 * changes the local copy and broadcasts a remote message, usually a delta, which the matching
 * private handler applies when it arrives. Alive, Lives and Ammo are worked out from the
 * NetPlayers assigned to this team.
 */
using System.Collections.Generic;
using UnityEngine;

public class Team : MonoBehaviourEx
{
	public const string teamPrefab = "team";

	public const string TEAM_BLUE = "Blue";
	public const string TEAM_RED = "Red";
	public const string TEAM_COOP = "Coop";

	public string teamName = string.Empty;
	public bool alive = false;
	public int defeatedEnemies = 0;
	public int defeatedBosses = 0;
	public int kills = 0;
	public int score = 0;
	public bool foundFinishFlag = false;
	public int flagsCaptured = 0;
	public bool spawnCellPositionValid = false;
	public Vector3 spawnCellPosition = Vector3.zero;

	private static Dictionary<string, int> hu;
	public bool IsMine { get { return Net.IsMine(this.gameObject); } }

	/// <summary>
	/// Kills include enemy kills, bosses among them, so subtracting DefeatedEnemies leaves player
	/// frags.
	/// </summary>
	public int Frags { get { return Kills - DefeatedEnemies; } }

	/// <summary>
	/// Linear search that returns the first team with an equal name, or null when none matches.
	/// </summary>
	public static Team GetTeamByName(string name)
	{
		foreach(Team team in Net.NetTeams)
		{
			if(team.teamName == name)
			{
				return team;
			}
		}

		return null;
	}

	public static string GetTeamColorString(string teamName)
	{
		// Any name other than Red or Blue, Coop included, keeps this default code.
		string colorString = "^^";

		switch(teamName)
		{
		case TEAM_RED: colorString = "^3"; break;
		case TEAM_BLUE: colorString = "^4"; break;
		}

		return colorString;
	}

	public NetworkViewIDEx ViewId
	{
		get
		{
			// Searches this object and its parents, and returns unassigned when no NetInstance is
			// found.
			NetInstance ni = NetInstance.FindInParents(this.gameObject);

			if(ni)
			{
				return ni.viewID;
			}

			return NetworkViewIDEx.unassigned;
		}
	}

	public static void RemoveTeams()
	{
		// Teams are network objects created and destroyed from the non-client side; a client only
		// logs and returns.
		if(NetworkEx.isClient)
		{
			DebugEx.LogError("Clients cannot remove teams");
			return;
		}

		foreach(Team team in Net.NetTeams)
		{
			Net.Destroy(team.gameObject);
		}
	}
	
	public static void CreateTeam(string name)
	{
		if(NetworkEx.isClient)
		{
			DebugEx.LogWarning("Clients cannot create teams");
			return;
		}

		GameObject teamInstance = Net.Instantiate(teamPrefab);

		if(teamInstance == null)
		{
			DebugEx.LogError("Cannot instantiate a Team");
			return;
		}

		Team team = teamInstance.GetComponentInChildren<Team>();

		if(team == null)
		{
			DebugEx.LogError("Team does not have a Team component");
			return;
		}

		// Set right after instantiation; other peers get the name through the serialized teamName
		// field.
		team.teamName = name;
	}

	public static void RestoreTeams()
	{
		foreach(Team team in Net.NetTeams)
		{
			team.Restore();
		}
	}

	private void Awake()
	{
		Net.EnsureObserverdByReliable(this);
	}

	public void Restore()
	{
		// Only the owner resets; the property setters below then assign directly, and the new
		// values reach other peers by serialization.
		if(!IsMine)
		{
			return;
		}

		alive = true;
		Kills = 0;
		DefeatedEnemies = 0;
		DefeatedBosses = 0;
		Score = 0;
		FoundFinishFlag = false;
		FlagsCaptured = 0;
		spawnCellPositionValid = false;
		spawnCellPosition = Vector3.zero;
	}

	public bool Alive { get { return alive; } }

	public int Score
	{
		get { return score; }
		set
		{
			if(IsMine)
			{
				score = value;
			}
			else
			{
				// Example: local score 10 set to 13 sends "3" as AddScore, so the receiver adds 3
				// to its own value instead of being overwritten.
				int scoreDelta = value - score;
				score = value;
				Net.BroadcastRemoteMessage(this.gameObject, "AddScore", FieldBase.ToStringInt(scoreDelta), false);
			}
		}
	}

	private void AddScore(Net.RemoteData data)
	{
		string scoreDeltaString = data.data;
		int scoreDelta = 0;

		DebugEx.Log("Team.AddScore(" + scoreDeltaString + ")");

		// Text that does not parse is ignored, leaving the score unchanged.
		if(FieldBase.TryParseInt(scoreDeltaString, out scoreDelta))
		{
			score += scoreDelta;
		}
	}

	public int DefeatedEnemies
	{
		get { return defeatedEnemies; }
		set
		{
			if(IsMine)
			{
				defeatedEnemies = value;
			}
			else
			{
				int defeatedEnemiesDelta = value - defeatedEnemies;
				defeatedEnemies = value;
				Net.BroadcastRemoteMessage(this.gameObject, "AddEnemyKill", FieldBase.ToStringInt(defeatedEnemiesDelta), false);
			}
		}
	}

	private void AddEnemyKill(Net.RemoteData data)
	{
		string defeatedEnemiesDeltaString = data.data;
		int defeatedEnemiesDelta = 0;

		if(FieldBase.TryParseInt(defeatedEnemiesDeltaString, out defeatedEnemiesDelta))
		{
			defeatedEnemies += defeatedEnemiesDelta;
		}
	}

	public int DefeatedBosses
	{
		get { return defeatedBosses; }
		set
		{
			if(IsMine)
			{
				defeatedBosses = value;
			}
			else
			{
				int defeatedBossesDelta = value - defeatedBosses;
				defeatedBosses = value;
				Net.BroadcastRemoteMessage(this.gameObject, "AddBossKill", FieldBase.ToStringInt(defeatedBossesDelta), false);
			}
		}
	}

	private void AddBossKill(Net.RemoteData data)
	{
		string defeatedBossesDeltaString = data.data;
		int defeatedBossesDelta = 0;

		if(FieldBase.TryParseInt(defeatedBossesDeltaString, out defeatedBossesDelta))
		{
			defeatedBosses += defeatedBossesDelta;
		}
	}

	public int Kills
	{
		get { return kills; }
		set
		{
			if(IsMine)
			{
				kills = value;
			}
			else
			{
				int killsDelta = value - kills;
				kills = value;
				Net.BroadcastRemoteMessage(this.gameObject, "AddTeamKill", FieldBase.ToStringInt(killsDelta), false);
			}
		}
	}

	private void AddTeamKill(Net.RemoteData data)
	{
		string killsDeltaString	= data.data;
		int killsDelta = 0;

		if(FieldBase.TryParseInt(killsDeltaString, out killsDelta))
		{
			kills += killsDelta;
		}
	}
	
	public int FlagsCaptured
	{
		get { return flagsCaptured; }
		set
		{
			// Capture counts are frozen while the game state is NotReady, whichever peer sets
			// them.
			if(Rulebook.GameState == GameState.NotReady) {
				return;
			}

			if(IsMine)
			{
				flagsCaptured = value;
			}
			else
			{
				int flagsCapturedDelta = value - flagsCaptured;
				flagsCaptured = value;
				Net.BroadcastRemoteMessage(this.gameObject, "AddCapturedFlag", FieldBase.ToStringInt(flagsCapturedDelta), false);
			}
		}
	}

	private void AddCapturedFlag(Net.RemoteData data)
	{
		string	flagsCapturedDeltaString = data.data;
		int flagsCapturedDelta = 0;

		if(FieldBase.TryParseInt(flagsCapturedDeltaString, out flagsCapturedDelta))
		{
			flagsCaptured += flagsCapturedDelta;
		}
	}


	public bool FoundFinishFlag
	{
		get { return foundFinishFlag; }
		set
		{
			if(IsMine)
			{
				foundFinishFlag = value;
			}
			else
			{
				foundFinishFlag = value;
				// Sends the new state itself, not a delta, encoded as "1" or "0".
				Net.BroadcastRemoteMessage(this.gameObject, "SetFoundFinishFlag", value ? "1" : "0", false);
			}
		}
	}
	
	private void SetFoundFinishFlag(Net.RemoteData data)
	{
		string	foundFinishFlagString = data.data;
		int foundFinishFlagInt = 0;

		if(FieldBase.TryParseInt(foundFinishFlagString, out foundFinishFlagInt))
		{
			foundFinishFlag = (foundFinishFlagInt == 1);
		}
	}

	public Flag SpawnFlag
	{
		get
		{
			if(spawnCellPositionValid)
			{
				// The flag is found again from the stored cell each time, so the getter returns
				// null once the prop at that cell no longer holds a Flag.
				MapItem mapItem = Map.GetAtCell(spawnCellPosition, MapLayer.prop);

				if(mapItem)
				{
					Flag flag = mapItem.GetComponentInChildren<Flag>();

					if(flag)
					{
						return flag;
					}
				}
			}

			return null;
		}
		set
		{
			if(IsMine)
			{
				if(value != null)
				{
					MapItem mapItem = MapItem.FindInParents(value.gameObject);

					if(mapItem)
					{
						spawnCellPositionValid = true;
						spawnCellPosition = mapItem.CellPosition;

						return;
					}
				}

				spawnCellPositionValid = false;
				spawnCellPosition = Vector3.zero;
			}
			else
			{
				// Non-owners do not change their local fields; they send the flag's cell as text,
				// or an empty string to clear it.
				if(value != null)
				{
					MapItem mapItem = MapItem.FindInParents(value.gameObject);

					if(mapItem)
					{
						Net.BroadcastRemoteMessage(this.gameObject, "SetSpawnPosition", FieldBase.ToStringVector3(mapItem.CellPosition), false);
						return;
					}
				}

				Net.BroadcastRemoteMessage(this.gameObject, "SetSpawnPosition", string.Empty, false);
			}
		}
	}

	private void SetSpawnPosition(Net.RemoteData data)
	{
		string spawnCellPositionString = data.data;

		// An empty payload means the spawn flag was cleared.
		if(spawnCellPositionString == string.Empty)
		{
			spawnCellPositionValid = false;
			spawnCellPosition = Vector3.zero;
		}
		else
		{
			spawnCellPositionValid = true;
			spawnCellPosition = (Vector3)FieldBase.LoadObject(spawnCellPositionString, typeof(Vector3));
		}
	}

	#region Unity Lifecycle

	private void Update()
	{
		// Recomputed on every peer each frame: the team is alive while any of its players has not
		// lost all lives.
		bool netPlayerStopsTeamFromBeingAlive = true;

		bool teamAlive = false;

		foreach(NetPlayer netPlayer in Net.NetPlayers)
		{
			if(netPlayer.Team == this)
			{
				if(!netPlayer.HasLostAllLives)
				{
					teamAlive |= netPlayerStopsTeamFromBeingAlive;
				}
			}
		}

		alive = teamAlive;
	}

	#endregion

	public int Lives
	{
		get
		{
			// Starts at -1 so that a team with no player left alive reports -1. Example: players
			// with 2 and 3 lives give 0 + 2 + 3 = 5.
			int totalLives = -1;

			foreach(NetPlayer netPlayer in Net.NetPlayers)
			{
				if(netPlayer.Team == this)
				{
					if(!netPlayer.HasLostAllLives)
					{
						totalLives = Mathf.Max(0, totalLives);
						totalLives += netPlayer.Lives;
					}
				}
			}

			return totalLives;
		}
	}

	public int Ammo
	{
		get
		{
			int totalAmmo = 0;

			foreach(NetPlayer netPlayer in Net.NetPlayers)
			{
				if(netPlayer.Team == this)
				{
					totalAmmo += netPlayer.Ammo;
				}
			}

			return totalAmmo;
		}
	}
	
	#region Net

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		// Reads and writes share this order, so any change must keep the same sequence on every
		// peer.
		stream.Serialize(ref score);
		stream.Serialize(ref defeatedEnemies);
		stream.Serialize(ref defeatedBosses);
		stream.Serialize(ref flagsCaptured);
		stream.Serialize(ref alive);
		stream.Serialize(ref foundFinishFlag);
		stream.Serialize(ref spawnCellPositionValid);
		stream.Serialize(ref spawnCellPosition);
		stream.Serialize(ref kills);
		stream.Serialize(ref teamName);
	}

	#endregion
}
