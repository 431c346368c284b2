/*
 * Spawns a networked "smoke" object at the character, copies duration, particles and radius to its
 * Smoke component when present, and starts the reload.
 */
using UnityEngine;

public class ActivableSmoke : ActivableTimedItem
{
    public string particles;
    public float radius;
        
    protected override bool DoActivationInternal(Customizer c)
    {
        GameObject go = Net.Instantiate("smoke", c.transform.position, c.transform.rotation);
        if (go)
        {
            Smoke s = go.GetComponent<Smoke>();
            if (s)
            {
                s.duration = this.duration;
                s.particles = this.particles;
                s.radius = this.radius;
            }
            ActivateTimer();
            return true;
        }
        return false;
    }
}
