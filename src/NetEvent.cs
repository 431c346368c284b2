/*
 * Announces game events such as flag, goal and match results with a HUD message and a sound chosen
 * relative to the local player's team. When networked, Send broadcasts the event type and the
 * player's NetInstance view ID by RPC, and each receiver resolves that ID back to a NetPlayer
 * before calling SendLocal. Offline, Send calls SendLocal directly. The rpcNV static is only set
 * in Awake, so networked sends need a NetEvent to have woken first. SendLocal picks a clip and
 * delay, then runs PlayNetEventSound on Game.Instance.
 */
using UnityEngine;
using System.Collections;

public class NetEvent : MonoBehaviour
{
	/// <summary>
	/// Shared by every running PlayNetEventSound, so a newer request restarts the wait of any older
	/// one still waiting.
	/// </summary>
	private static float TimeRequestSound;


	/// <summary>
	/// Static so the static Send can reach it.
	/// </summary>
	private static NetworkViewEx rpcNV = null;
	void Awake ()
	{
		rpcNV = NetworkViewEx.Convert (this, NetworkViewEx.SceneIDs.NetEvent);
		if (!rpcNV) {
			DebugEx.LogError ("NetEvent needs a NetworkView", this);
		}
	}

	public static void Send (NetEventType NetEventType, NetPlayer np)
	{
		if (np == null) {
			DebugEx.LogWarning ("NetEventType: NetPlayer is null");
			return;
		}
		if (NetworkEx.isClient || NetworkEx.isServer) {
			NetInstance id = NetInstance.FindInParents (np.gameObject);
			if (!id) {
				DebugEx.LogWarning ("NetEventType: NetInstance not found");
				return;
			}
			// RPCMode.All includes this machine, so the sender also hears the event through
			// NE_Send rather than through SendLocal.
			rpcNV.RPC ("NE_Send", RPCMode.All, (int)NetEventType, id.viewID);
		} else {
			SendLocal (NetEventType, np);
		}
	}

	public static void Send (NetEventType NetEventType)
	{
		Send (NetEventType, NetPlayer.Me);
	}

	[RPC]
	void NE_Send (int NetEventType, NetworkViewID id, NetworkMessageInfo info)
	{
		// Wraps the Unity types and forwards to the RPCEx overload so both RPC paths share one
		// handler.
		NE_Send (NetEventType, new NetworkViewIDEx (id), new NetworkMessageInfoEx (info));
	}

	[RPCEx]
	void NE_Send (int NetEventType, NetworkViewIDEx id, NetworkMessageInfoEx info)
	{
		NetInstance lite = NetInstance.Find (id);
		if (!lite) {
			DebugEx.LogWarning ("NE_SoundEvent: NetInstance not found");
			return;
		}
		// The NetPlayer may sit on a child of the NetInstance object, matching the parent search
		// done in Send.
		NetPlayer np = lite.GetComponentInChildren<NetPlayer> ();
		if (!np) {
			DebugEx.LogWarning ("NE_SoundEvent: NetPlayer not found");
			return;
		}
		SendLocal ((NetEventType)NetEventType, np);
	}

	static void SendLocal (NetEventType NetEventType, NetPlayer np)
	{


		float delay = 0;
		NetPlayer me = NetPlayer.Me;
		if (me == null) {
			DebugEx.LogWarning ("My player is null");
			return;
		}


		AudioClip clip = null;


		// Clips are chosen from the viewer's side: a teammate taking the flag plays
		// victory_sound2, while an enemy doing so plays defeat_sound3. For own_goal_scored the
		// pairing is reversed.
		switch (NetEventType) {
		case global::NetEventType.flag_taken:
			clip = np.Team == me.Team ? Sounds.Ingame.competitive.victory_sound2 : Sounds.Ingame.competitive.defeat_sound3;
			if (np == me) {
				GameHUD.UpdateLastNetEvent ("You have the enemy Flag");
			} else if (np.Team == me.Team) {
				GameHUD.UpdateLastNetEvent ("Your team has the enemy Flag");
			} else {
				GameHUD.UpdateLastNetEvent ("The enemy team has your Flag");
			}
			break;
		case global::NetEventType.flag_captured:
			clip = np.Team == me.Team ? Sounds.Ingame.competitive.victory_sound3 : Sounds.Ingame.competitive.defeat_sound2;
			if (np == me) {
				GameHUD.UpdateLastNetEvent ("You have captured the enemy Flag");
			} else if (np.Team == me.Team) {
				GameHUD.UpdateLastNetEvent ("Your team has captured enemy Flag");
			} else {
				GameHUD.UpdateLastNetEvent ("The enemy team has captured your Flag");
			}
			break;
		case global::NetEventType.own_goal_scored:
			clip = np.Team == me.Team ? Sounds.Ingame.competitive.defeat_sound2 : Sounds.Ingame.competitive.victory_sound3;
			if (np == me) {
				GameHUD.UpdateLastNetEvent ("You have scored an Own Goal");
			} else if (np.Team == me.Team) {
				GameHUD.UpdateLastNetEvent ("Your team has scored an Own Goal");
			} else {
				GameHUD.UpdateLastNetEvent ("The enemy team has scored an Own Goal");
			}
			break;
		case global::NetEventType.goal_scored:
			clip = np.Team == me.Team ? Sounds.Ingame.competitive.victory_sound3 : Sounds.Ingame.competitive.defeat_sound2;
			if (np == me) {
				GameHUD.UpdateLastNetEvent ("You have scored a Goal");
			} else if (np.Team == me.Team) {
				GameHUD.UpdateLastNetEvent ("Your team has scored a Goal");
			} else {
				GameHUD.UpdateLastNetEvent ("The enemy team has scored a Goal");
			}
			break;
		case global::NetEventType.flag_recovered:
			clip = np.Team == me.Team ? Sounds.Ingame.competitive.victory_sound2 : Sounds.Ingame.competitive.defeat_sound3;
			if (np.Team == me.Team) {
				GameHUD.UpdateLastNetEvent ("Your Flag has been recovered");
			} else {
				GameHUD.UpdateLastNetEvent ("The enemy Flag has been recovered");
			}
			break;
		case global::NetEventType.multiplayer_win:
			// Without a team, only the winning player hears victory and everyone else hears the
			// draw sound.
			if (me.Team) {
				clip = np.Team == me.Team ? Sounds.Ingame.competitive.victory_sound : Sounds.Ingame.competitive.defeat_sound;
			} else {
				clip = np == me ? Sounds.Ingame.competitive.victory_sound : Sounds.Ingame.competitive.draw_sound;
			}
			// Match results wait one second before their sound starts.
			delay = 1f;
			break;
		case global::NetEventType.multiplayer_lost:
			if (me.Team) {
				clip = np.Team == me.Team ? Sounds.Ingame.competitive.defeat_sound : Sounds.Ingame.competitive.victory_sound;
			} else {
				clip = np == me ? Sounds.Ingame.competitive.draw_sound : Sounds.Ingame.competitive.victory_sound;
			}
			delay = 1f;
			break;
		// This case shows no HUD message and keeps a zero delay.
		case global::NetEventType.lead_taken:

			if (me.Team) {
				clip = np.Team == me.Team ? Sounds.Ingame.competitive.victory_sound2 : Sounds.Ingame.competitive.defeat_sound;
			} else {
				clip = np == me ? Sounds.Ingame.competitive.victory_sound2 : Sounds.Ingame.competitive.defeat_sound2;
			}

			break;
		}

		DebugEx.Log ("Playing NetEvent sound: " + (clip ? clip.name : "null") + " delay: " + delay + " at: " + Time.realtimeSinceStartup);
		// The coroutine still runs for event types without a case; their clip stays null, so
		// nothing plays.
		Game.Instance.StartCoroutine (PlayNetEventSound (clip, delay));
	}

	public static IEnumerator PlayNetEventSound (AudioClip clip, float delay)
	{
		TimeRequestSound = Time.realtimeSinceStartup;
		// Real time is used, so the wait is unaffected by Time.timeScale.
		while (Time.realtimeSinceStartup < TimeRequestSound + delay) {
			yield return new WaitForEndOfFrame ();
		}
		if (clip) {
			SoundData data = AudioEx.GetSoundData (clip.name);
			// Clips registered as music go to the music channel. All others, including clips with
			// no sound data, play as sound effects.
			if (data != null && data.isMusic) {
				Music.SetEventMusic (clip);
			} else {
				Sounds.Play (clip);
			}
		}
	}

}
