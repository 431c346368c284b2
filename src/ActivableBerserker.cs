/*
 * Spawns a networked "berserk" object at the activating character and copies the multipliers,
 * duration and combo cap onto its Berserk component. The component is registered under "Berserk"
 * so IsActiveOn can find it through the character's NetInstance.
 */
using UnityEngine;

public class ActivableBerserker : ActivableTimedItem
{            
    public float sentDamageMultiplier = 2;
    public float sentImpulseMultiplier = 2;
    public float receivedDamageMultiplier = 2;
    public int maxCombo = 10;

    protected override bool DoActivationInternal(Customizer c)
    {
        GameObject go = Net.Instantiate("berserk", c.transform.position, c.transform.rotation);
        if (go)
        {
            // The reload starts as soon as the object exists. Activation still counts as
            // successful when the Berserk component is missing, but then nothing is registered.
            ActivateTimer();            
            Berserk berserk = go.GetComponent<Berserk>();
            if (berserk)
            {
                berserk.sentDamageMultiplier = sentDamageMultiplier;
                berserk.sentImpulseMultiplier = sentImpulseMultiplier;
                berserk.receivedDamageMultiplier = receivedDamageMultiplier;
                berserk.duration = this.duration;
                berserk.maxCombo = maxCombo;
                berserk.targetInstance = NetInstance.FindInParents(c.gameObject);

                InstanceRegister.Register("Berserk", berserk);
            }
            return true;
        }
        return false;
    }

    public override bool IsActiveOn(GameObject go)
    {
        return InstanceRegister.IsRegistered("Berserk", NetInstance.FindInParents(go));
    }
}
