/*
 * A melee enemy that picks its strike from the playing clip's name. Clips with left or right give
 * angled swings and stun gives a heavier straight strike, each playing its assigned sound when
 * set. Any other clip gets the default hit.
 */
using UnityEngine;

public class MukaAxeWarrior : Muka {
	//all these values may be changed in inspector
    public AudioClip audioLeftOrRight;
    public AudioClip audioBothHands;
	
    public override void OnHitTime(AnimationEvent e) {
        // An event with no playing clip does nothing, not even the default hit.
        if (e != null && e.animationState != null && e.animationState.clip) {
            string name = e.animationState.clip.name;
            // The checks run in order, so a clip whose name has both "left" and "stun" takes the
            // left swing.
            if (name.Contains("left")) {
                ai.MeleeHit(Damage, 400f, 0.4f, new Vector3(-0.2f, 0f, 1f));
                if (audioLeftOrRight && audio) {
					AudioEx.PlayOneShot(audio, audioLeftOrRight);
                }
            } else if (name.Contains("right")) {
                ai.MeleeHit(Damage, 400f, 0.4f, new Vector3(0.2f, 0f, 1f));
                if (audioLeftOrRight && audio) {
					AudioEx.PlayOneShot(audio, audioLeftOrRight);
                }
            } else if (name.Contains("stun")) {
                ai.MeleeHit(Damage, 800f, 0.5f, new Vector3(0f, 0f, 1f));
                if (audioBothHands && audio) {
					AudioEx.PlayOneShot(audio, audioBothHands);
                }
            } else {
                DefaultHitTime(e);
            }
        }
    }
}
