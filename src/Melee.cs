/*
 * A melee weapon that works in two phases. While the owner waits to land a hit, UpdateTrigger
 * finds the best target within 3 units and bends the owner's input vector toward it. When the
 * animation's hit-time event fires, OnHitTimeInternal parses hit data from the event string,
 * builds a tag string and asks NetHit for sphere and/or ray damage, with OnMeleeHit as the
 * callback. The playImpact flag is shared between these steps: it is set when the hit is sent and
 * cleared when the first qualifying result plays the impact sound.
 */
using UnityEngine;

[AddComponentMenu("Weapon/Melee")]
public class Melee : Weapon {
	private bool playImpact = false;
	public string data = "melee";
	public float radius = 0.5f;
	public float startDistance = 0.0f;
	public float distance = 0.0f;
	public bool unblockable = false;

	public override void UpdateTrigger(){
		if (DebugEx.Instance.debugSkipInitializations) {
			return;
		}
		// This is cleared on every call past the debug check, so it stays true only on frames
		// where the aim assist below finds a target.
		useFastMoveAttack = false;
		base.UpdateTrigger();

		if(!isMine)
			return;

		//if waiting for hit
		if(IsWaitingToHit)
		{
			//update input vector
			if(cb != null && cui != null)
			{
				if(cui.IsBeingGrabbed())
				{
					cui.DoGrabbedStun();
				}
				else
				{
					Vector3 center = cb.gameObject.Center();
					// An input shorter than 0.1 counts as no input, and the search then uses the
					// character's facing direction.
					Vector3 inputDir = (cui.inputVector.magnitude < 0.1f) 
						? cb.transform.forward 
						: cui.inputVector.normalized;
					Collider[] cols = Physics.OverlapSphere(center, 3f);
					Collider col = cols.GetBestCBInColliders(
					cb, center, 
					inputDir, 
					180f, 0.9f, null, 0f);
					if(col != null)
					{
						Vector3 target = col.gameObject.Center();
						Vector3 d = target - center;
						float m = d.magnitude;
						// Skips targets whose centre almost coincides with ours, which avoids
						// dividing by a near-zero distance.
						if(m > 0.01f)
						{
							Vector3 dir = d / m;
							// The speed is the part of the player's input that points at the
							// target, with a floor of 0.01 so that pushing away still gives a tiny
							// move toward it. For example, input (1,0,0) and dir (0.6,0,0.8) give
							// a dot of 0.6, so cb.inputVector becomes (0.36,0,0.48).
							float magnitude = Mathf.Max(Vector3.Dot(cui.inputVector, dir), 0.01f);
							cb.inputVector = dir * magnitude;
							useFastMoveAttack = true;
						}
					}
				}
			}
		}
	}
	protected override void Start() {
		base.Start();
	}
	protected override void OnHitTimeInternal(AnimationEvent ae){
		if(!isMine)
			return;

		// The weapon's own values are the defaults, and ParseHitTime overwrites them through ref.
		// Parsed positions and directions are in the customizer's local space and are only turned
		// into world space when a customizer exists.
		StringUtils.HitTimeData hitTimeData = new StringUtils.HitTimeData();
		hitTimeData.damage = this.damage;
		hitTimeData.impulse = this.impulse;
		hitTimeData.radius = this.radius;
		hitTimeData.position = Vector3.zero;
		hitTimeData.direction = Vector3.zero;
		bool shove = cah && cah.Anim && cah.Anim.IsTagged(ae.animationState.name, AnimationTag.melee_shove);
		StringUtils.ParseHitTime(ae.GetStringParameter(), ref hitTimeData);
		if(customizer != null){
			if(hitTimeData.positionParsed)
				hitTimeData.position = customizer.transform.TransformPoint(hitTimeData.position);
			if(hitTimeData.directionParsed)
				hitTimeData.direction = customizer.transform.TransformDirection(hitTimeData.direction);
		}

		// Set before the damage requests go out, so that the OnMeleeHit callback can play the
		// impact sound once.
		playImpact = true;

		// Tags are appended in a fixed order. With data "melee", an unblockable swing and a shove
		// animation, the result is "melee" + HitGroup + "unblockable" + "shove".
		string finalData = data + HitGroup;

		if(hitTimeData.unblockable || unblockable || (customizer && customizer.IsBerserk))
			finalData += "unblockable";

		if(shove){
			finalData += "shove";
		}

		// The gate uses the radius field, but the sphere itself uses the parsed radius, which the
		// modifier may have changed.
		if(radius > 0 && hitTimeData.positionParsed){
			Vector3 currentHandsPosition = this.BaseTransformPosition;
			if(cui){
				// diff is the sideways part of the input relative to the owner's forward. With
				// forward along z and input (1,0,1), diff is (1,0,0), so the hands origin moves
				// 0.3 along -x.
				Vector3 diff = cui.inputVector - Vector3.Project(cui.inputVector, cui.transform.forward);

				currentHandsPosition -= diff * 0.3f;
			}
			// Only the sphere damage goes through the modifier; the ray below uses the parsed
			// values directly.
			HitModifierData imd;
			imd.damage = hitTimeData.damage;
			imd.impulse = hitTimeData.impulse;
			imd.radius = hitTimeData.radius;
			if(modifier)
				modifier.Apply(ref imd);

			NetHit.SphereDamage(
				hitTimeData.position,
				imd.damage,
				finalData,
				currentHandsPosition,
				imd.impulse,
				imd.radius,
				SphereDamageType.allConstantDamage,
				this.NetInstance,
				"OnMeleeHit"
			);
		}
		// The ray needs both a parsed position and a parsed direction. One event can send both a
		// sphere and a ray.
		if(distance > 0 && hitTimeData.positionParsed && hitTimeData.directionParsed){
			NetHit.RayDamage(
				hitTimeData.position,
				hitTimeData.direction,
				this.distance,
				1.0f,
				hitTimeData.damage,
				finalData,
				hitTimeData.impulse,
				this.NetInstance,
				"OnMeleeHit"
				);
		}
		
		PlayShootSound();
	}
	/// <summary>
	/// Results count only if at least one entry hits something with no Hitable or something under a
	/// different NetInstance than this weapon's. Hits that land only on our own object play no
	/// impact. Clearing playImpact limits the sound to one per swing, even when both the sphere and
	/// the ray call back.
	/// </summary>
	private void OnMeleeHit(NetHit.Result[] hr){
		if(hr.Length == 0)
			return;
		
		NetInstance parent = NetInstance.FindInParents(gameObject);
		
		bool allMyParents = true;
		foreach(var h in hr){
			Hitable hitted = h.Hitted;
			if(hitted){
				NetInstance hittedInstance = NetInstance.FindInParents(hitted.gameObject);
				if(hittedInstance != parent){
					allMyParents = false;
					break;
				}
			}
			else{
				allMyParents = false;
				break;
			}
		}
		
		if(allMyParents)
			return;
		
		if(playImpact)
		{
			playImpact = false;
			AudioClip clip = WeaponSounds.GetImpact(soundTag);
			if(clip)
			{
				var src = gameObject.FindInParents(typeof(AudioSource)) as AudioSource;
				if(src)
				Net.PlaySound(src, clip, true);
			}
		}
		
	}
}
