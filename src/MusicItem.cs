/*
 * In game, while its trigger is on, asks Music to play its clip at the priority of the child
 * AreaCondition found on Start.
 */
using UnityEngine;

[AddComponentMenu("Audio/MusicItem")]
public class MusicItem : AmbientItem
{
	public AudioClip clip;

	private AreaCondition area;

	public void Start() {
		area = GetComponentInChildren<AreaCondition>();
	}

	protected override void Update() {
		
		base.Update();

		if (Ingame.IsActive && area && activateTrigger.On) {
			Music.SetIngameMusic(clip, area.Priority);
		}
	}

}
