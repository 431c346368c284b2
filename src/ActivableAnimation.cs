/*
 * Plays a random character animation as an activable item. Readiness is the progress of whichever
 * of its animations the character's handler is playing, or 1 when none of them is playing.
 */
using UnityEngine;

public class ActivableAnimation : ActivableItem
{
    CharAnimation CharAnim {get{return GetComponent<CharAnimation>();}}

    public override bool Activate(Customizer customizer)
    {
        // Activation fails when this object has no CharAnimation or when the customizer's
        // character is being grabbed.
        if (CharAnim == null || !CanActivateInternal(customizer))
            return false;

        return CharAnim.ActivaterRandomAnimation(customizer);
    }

    public override float IsReadyForActivation(Customizer c)
    {
        if (c == null)
            return 1;

        if (CharAnim == null)
            return 1;


        CharacterAnimationHandler cah = c.GetComponent<CharacterAnimationHandler>();
        AnimationEventHandler anim = cah? cah.Anim:null;
        if (anim)
        {
            foreach (string animName in CharAnim.animationNames)
            {
                if (anim.IsPlaying(animName))
                {
                    return anim.PlayingTime01(animName);
                }
            }
        }

        return 1;
    }


}
