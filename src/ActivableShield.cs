/*
 * Spawns a shield resource at the character and gives its ShieldAura the hitpoints, the total time
 * and the character's NetInstance to protect.
 */
using UnityEngine;

public class ActivableShield : ActivableTimedItem
{
    public float hitpoints = 50;
    public string shieldResourceName = "laser_shield";

    protected override bool DoActivationInternal(Customizer c)
    {
        GameObject go = Net.Instantiate(shieldResourceName, c.transform.position, c.transform.rotation);
        if (go)
        {
            ActivateTimer();
            ShieldAura shieldAura = go.GetComponent<ShieldAura>();
            if (shieldAura)
            {
                shieldAura.hitpointsLeft = hitpoints;
                shieldAura.shieldTotalTime = this.duration;
                shieldAura.protectedInstance = NetInstance.FindInParents(c.gameObject);
                // The registration key is the resource name, so IsActiveOn only matches shields
                // spawned from the same resource.
                InstanceRegister.Register(shieldResourceName, shieldAura);
            }
            else
                DebugEx.LogWarning("ShieldAura not found");
            return true;
        }
        return false;
    }

    public override bool IsActiveOn(GameObject go)
    {
        return InstanceRegister.IsRegistered(shieldResourceName, NetInstance.FindInParents(go));
    }
}
