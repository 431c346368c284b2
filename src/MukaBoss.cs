/*
 * A boss that picks its melee strike from the playing clip's name: club, horn, shield or stun,
 * each also playing the attack sound. Stun also plays audioStun and spawns ground-hit particles at
 * a point relative to the boss. Any other clip gets the default hit, and an event with no playing
 * clip does nothing.
 */
using UnityEngine;

public class MukaBoss : Muka {
	//all these values may be changed in inspector
    public AudioClip audioStun;
    public GameObject hitGroundParticles;
    public Vector3 hitGroundPosition;
    public override void OnHitTime(AnimationEvent e) {
        if (e != null && e.animationState != null && e.animationState.clip) {
            string name = e.animationState.clip.name;
            // The checks run in order, so a name holding both "club" and "stun" takes the club
            // strike.
            if (name.Contains("club")) {
                ai.MeleeHit(Damage, 1000f, 1f, Vector3.forward, new Vector3(0f, 1f, 1f));
                ai.PlayAttackSound();
            } else if (name.Contains("horn")) {
                ai.MeleeHit(Damage, 2800f, 0.8f, Vector3.forward, new Vector3(0f, 1f, 0.5f));
                ai.PlayAttackSound();
            } else if (name.Contains("shield")) {
                ai.MeleeHit(Damage, 1000f, 0.8f, Vector3.forward, new Vector3(0f, 1f, 0.5f));
                ai.PlayAttackSound();
            } else if (name.Contains("stun")) {
                ai.MeleeHit(Damage, 800f, 1f, Vector3.forward, new Vector3(0f, 1f, 1f));
                ai.PlayAttackSound();
                if (audioStun && audio) {
					AudioEx.PlayOneShot(audio, audioStun);
                }
                // hitGroundPosition is local: it is turned, scaled and moved by this transform.
                // hitGroundParticles must be assigned whenever a stun clip plays.
                GameObject go = (GameObject)Object.Instantiate(hitGroundParticles, transform.TransformPoint(hitGroundPosition), transform.rotation);
                Particles.Add(go);
            } else {
                DefaultHitTime(e);
            }
        }
    }
}
