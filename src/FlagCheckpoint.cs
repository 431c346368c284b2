/*
 * Checkpoint flag. Outside competitive modes, it becomes the local player's spawn flag when that
 * player's own character enters its trigger. It then plays the checkpoint cue locally and
 * broadcasts a bell sound to the other players.
 */
using UnityEngine;

public class FlagCheckpoint : Flag
{
	void OnTriggerEnter(Collider other)
	{
		if(Rulebook.IsCompetitiveMode)
			return;
		
		CharacterUserInput cui = other.GetComponent<CharacterUserInput>();
		if(cui && Net.IsMine(cui.gameObject))
		{
			NetPlayer np = NetPlayer.Me;
			if(np && np.SpawnFlag != this)
			{
				np.SpawnFlag = this;
				CharacterBehaviour cb = other.GetComponent<CharacterBehaviour>();
				if(cb)
				{
					cb.PlayCheckpoint();
					DebugEx.Log("Playing checkpoint sound");
					Net.BroadcastRemoteMessage(gameObject, "OnCheckpointSound", "bell", true);
				}
			}
		}
	}
	
	void OnCheckpointSound(Net.RemoteData data)
	{
		IngameSounds s = Sounds.Ingame;
		if(s)
			Sounds.Play(Sounds.Ingame.sfx.bell);
	}
}
