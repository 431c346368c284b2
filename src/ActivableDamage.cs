/*
 * Spawns a particle effect and, after a delay, deals one radial "fire" sphere damage around the
 * character's current position, credited to its NetInstance.
 */
using UnityEngine;

public class ActivableDamage : ActivableTimedItem {    
    public string particlesName;
    public float damage = 50;
    public float impulse = 200;
    public float radius = 3;
    public float delay = 0;    
    private float hitTime = 0;
    private Customizer customizer;

    protected override bool DoActivationInternal(Customizer c)
    {
        GameObject go = Net.Instantiate(particlesName, c.transform.position, c.transform.rotation);            
        if (go)
        {
            ActivateTimer(); 
            // hitTime holds the world time when the damage lands, and zero means no hit is
            // pending.
            this.hitTime = Map.WorldTime + this.delay;
            this.customizer = c;
            return true;
        }
        return false;
    }

    protected override void Update()
    {
        base.Update();
        // The hit is only applied while the reload is still running, because IsReadyForActivation
        // stays below 1 until ReloadDuration has passed since ActivateTimer.
        if (customizer && IsReadyForActivation(customizer) != 1)
        {
            if (this.hitTime != 0 && Map.WorldTime > this.hitTime)
            {
                // hitTime is cleared first so the damage lands once per activation.
                this.hitTime = 0;
                Vector3 origin = customizer.transform.position;                                
                NetInstance owner = NetInstance.FindInParents(this.customizer.gameObject);
                NetHit.SphereDamage(origin, damage, "fire", origin, impulse, radius, SphereDamageType.allRadialDamage, owner);
            }
        }
        
    }
}
