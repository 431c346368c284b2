/*
 * Steers particles, and optionally transforms, toward a networked target so they arrive in about
 * arriveTime seconds. Start collects the affected emitters, ComplexParticles and transforms once,
 * from the children or from this object alone, and turns animator autodestruct off. Each Update
 * recomputes the target point and passes every particle or transform velocity through
 * ProcessParticle. ProcessParticle adds constant acceleration toward the target and blends toward
 * the velocity that would cover the remaining distance in the time left. Only the target is
 * synchronized, through OnSerializeNetworkViewEx.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Effects/FollowParticles")]
public class FollowParticles : MonoBehaviourEx {

	[HideInInspector]
	public NetInstance target;
	private Vector3 targetPosition;
	
	public bool affectChildren = true;
	public bool affectTransforms;
	public float acceleration;
	public float arriveTime = 1.0f;
	private float timeLeft;
	
	/// <summary>
	/// Update reads this with the indexer, so every Transform in affectedComponents needs an entry;
	/// Start adds both together.
	/// </summary>
	private Dictionary<Transform, Vector3> transformData = new Dictionary<Transform, Vector3>();
	private List<Component> affectedComponents = new List<Component>();
	
	void Awake(){
		Net.EnsureObserverdByReliable(this);
	}
	
	// Use this for initialization
	void Start () {
		if(affectChildren){
			foreach(var e in GetComponentsInChildren<ParticleEmitter>(true))
				affectedComponents.Add(e);
			foreach(var e in GetComponentsInChildren<ComplexParticles>(true))
				affectedComponents.Add(e);			
			foreach(var animator in GetComponentsInChildren<ParticleAnimator>(true))
				animator.autodestruct = false;
			if(affectTransforms){
				foreach(var e in GetComponentsInChildren<Transform>(true)){
					affectedComponents.Add(e);
					// Each followed transform keeps its own per-second velocity, starting at
					// rest.
					transformData[e] = Vector3.zero;
				}
			}
		}else{
			var particleSystem = GetComponent<ParticleEmitter>();
			if(particleSystem)
				affectedComponents.Add(particleSystem);
			var complexParticleSystem = GetComponent<ComplexParticles>();
			if(complexParticleSystem)
				affectedComponents.Add(complexParticleSystem);
				
			var animator = GetComponent<ParticleAnimator>();
			if(animator)			
				animator.autodestruct = false;
			if(affectTransforms){
				affectedComponents.Add(transform);
				transformData[transform] = Vector3.zero;
			}
		}
		// The countdown is set once here and is never reset.
		timeLeft = arriveTime;
	}
	
	// Update is called once per frame
	void Update () {
		if(target == null)
			return;
		
		targetPosition = target.gameObject.Center() + target.transform.up * 0.3f;
		// Clamped so timeLeft stays at zero and never goes negative.
		timeLeft = Mathf.Max(timeLeft - Time.deltaTime, 0.0f);

		foreach(var component in affectedComponents){
			ParticleEmitter particleSystem = component as ParticleEmitter;
			ComplexParticles complexParticleSystem = component as ComplexParticles;
			// A local-space emitter is neither a ComplexParticles nor a Transform, so it falls
			// through every branch and is left unchanged.
			if(particleSystem && particleSystem.useWorldSpace){
				// Particle is a struct, so each edited copy is stored back into the array and the
				// array is assigned back to the emitter.
				var particles = particleSystem.particles;
				for(int i=0;i<particles.Length;i++){
					var particle = particles[i];
					var velocity = particle.velocity;
					float energy = particle.energy;
					ProcessParticle(particle.position, ref velocity, ref energy);
					particle.velocity = velocity;
					particle.energy = energy;
					particles[i] = particle;
				}
				particleSystem.particles = particles;
			}else if(complexParticleSystem){
				// Taking ref of fields on the foreach variable compiles only because these
				// particles are class instances, so the edits land on the live particles.
				foreach(var particle in complexParticleSystem.ParticlesList){
					ProcessParticle(particle.Position, ref particle.velocity, ref particle.energy);
				}
			}else{
				var transform = component as Transform;
				if(transform){
					var data = transformData[transform];
					// Transforms have no energy; this local only satisfies the signature and its
					// result is discarded.
					float energy = 1;
					ProcessParticle(transform.position, ref data, ref energy);
					// The stored vector is a per-second velocity and is scaled by deltaTime.
					transform.position += data * Time.deltaTime;
					transformData[transform] = data;
				}
			}
		}
	}
	
	/// <summary>
	/// Within 0.1 units nothing changes. Otherwise, with arriveTime 1, timeLeft 0.25 and the target
	/// 2 units away, desired speed is 8 units/s and the blend factor is 0.75, so a resting particle
	/// moves to 6 units/s toward the target.
	/// </summary>
	private void ProcessParticle(Vector3 position, ref Vector3 velocity, ref float energy){
		Vector3 diff = targetPosition - position;
		float magnitude = diff.magnitude;
		if(magnitude < 0.1f)
			return;
		Vector3 normalized = diff / magnitude;
		if(acceleration != 0){
			velocity += normalized*acceleration*Time.deltaTime;
		}
		// An arriveTime of zero turns off both the arrival blend and the energy cutoff, leaving
		// only acceleration.
		if(arriveTime != 0){
			if(timeLeft < 0.01f){
				// Zero energy ends the particle once the arrival time has run out.
				energy = 0;
			}else{
				Vector3 desiredVelocity = diff / timeLeft;
				velocity = velocity + (desiredVelocity - velocity) * Mathf.Clamp01(1 - timeLeft / arriveTime);
			}
		}
	}

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info) {
		stream.Serialize(ref target);
	}
}
