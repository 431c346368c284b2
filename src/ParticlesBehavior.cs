/*
 * Switches child emitters on and off by character speed, and emits bursts when hit points drop; it
 * links to the character through the OnCustomized message.
 */
using System;
using UnityEngine;

[AddComponentMenu("Effects/ParticlesBehavior")]
public class ParticlesBehavior : MonoBehaviour {
	Component[] emitters;
	public float minSpeed = 1.0f;
	public float emitOnHitpointsLost;
	CharacterBehaviour cb;
	Hitable hitable;
	float lastHitableHitPoints;

	void Awake () {
		emitters = GetComponentsInChildren<ParticleEmitter>(true);
	}
	
	void OnCustomized(Customizer customizer){
		cb = customizer.GetComponent<CharacterBehaviour>();
		hitable = customizer.GetComponent<Hitable>();
		// For hit-based bursts, continuous emission and autodestruct are turned off, though Update
		// still sets emit by speed when minSpeed is positive.
		if(emitOnHitpointsLost != 0){
			foreach(ParticleEmitter e in emitters){
				e.emit = false;
				var animator = e.GetComponent<ParticleAnimator>();
				if(animator)
					animator.autodestruct = false;
			}
		}
	}
	
	void Update () {
		if(minSpeed > 0 && emitters != null && cb){
			// Squared speeds are compared, so minSpeed 2 emits above a squared speed of 4; planar
			// velocity is used on the floor.
			float speed = cb.IsOnFloor ? cb.PlanarVelocity.sqrMagnitude : cb.rigidbody.velocity.sqrMagnitude;
			bool emit = speed > minSpeed*minSpeed;
			foreach(ParticleEmitter e in emitters)
				e.emit = emit;
		}
		if(emitOnHitpointsLost != 0 && hitable){
			float hitpointsDifference = hitable.Hitpoints - lastHitableHitPoints;
			if(hitpointsDifference < 0){
				// With emitOnHitpointsLost 20, losing 10 hit points emits half a random emission
				// count; losing 20 or more clamps to a full count.
				float count = Mathf.Clamp01(Mathf.Abs(hitpointsDifference/emitOnHitpointsLost));
				foreach(ParticleEmitter e in emitters){
					e.Emit(Mathf.RoundToInt(UnityEngine.Random.Range(e.minEmission, e.maxEmission)*count));
				}
			}
			// The previous value starts at 0, so the first frame registers no loss unless hit
			// points are negative.
			lastHitableHitPoints = hitable.Hitpoints;
		}
	}
}
