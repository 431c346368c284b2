/*
 * Spawns particles and, after a delay, pushes nearby Gravitable objects inside a forward cone away
 * from the character. Each push is sent as a broadcast "Push" remote message carrying the impulse
 * vector as text.
 */
using UnityEngine;

public class ActivableImpulse : ActivableTimedItem
{    
    public string particlesName;
    public float impulse = 200;    
    public float distance = 6;
    public float angle = 45;
    public float delay = 0;
    private float hitTime = 0;
    private Customizer customizer;

    protected override bool DoActivationInternal(Customizer c)
    {
        GameObject go = Net.Instantiate(particlesName, c.transform.position, c.transform.rotation);
        if (go)
        {
            ActivateTimer();
            this.hitTime = Map.WorldTime + this.delay;
            this.customizer = c;            
            return true;
        }
        return false;
    }

    protected override void Update()
    {
        base.Update();
        // The push happens once, and only while the reload is still running, that is while
        // readiness is below 1.
        if (customizer && IsReadyForActivation(customizer) != 1)
        {
            if (this.hitTime != 0 && Map.WorldTime > this.hitTime)
            {
                this.hitTime = 0;
                Vector3 origin = customizer.transform.position;
                Vector3 forward = customizer.transform.forward;

                Collider[] nearObjects = Physics.OverlapSphere(customizer.transform.position, this.distance);                
                for (int i = 0; i < nearObjects.Length; i++)
                {
                    Collider col = nearObjects[i];
                    Gravitable g = col.GetComponent<Gravitable>();
                    if (g == null || g.parent != null)
                        continue;

                    Vector3 diff = g.transform.position - origin;
                    float a = Vector3.Angle(forward, diff);
                    if (a > this.angle)
                        continue;

                    float m = diff.magnitude;
                    if (m < 0.02f)
                        continue;

                    float kd = this.distance * 0.5f;
                    // Distance falloff gives full strength up to half of distance, then drops
                    // linearly to zero at distance. With distance 6, an object 4.5 away gets 1 -
                    // (4.5-3)/3 = 0.5.
                    float d = 1 - Mathf.Clamp01((m - kd) / (this.distance - kd));

                    float ka = this.angle * 0.5f;
                    // Angular falloff works the same way across the cone, with full strength up to
                    // half the angle. With angle 45, an object at 33.75 degrees gets 1 -
                    // 11.25/22.5 = 0.5.
                    float angularStrength = 1 - Mathf.Clamp01((a - ka) / (this.angle - ka));

                    float kad = this.distance * 0.25f;
                    float kadr= Mathf.Clamp01((m - kad) / (this.distance - kad));
                    // The angular term is faded in with distance. Below a quarter of distance it
                    // is ignored (ka2 = 1), and at full distance it applies fully. At 3 of 6, kadr
                    // = (3-1.5)/4.5 = 1/3.
                    float ka2 = angularStrength * kadr + 1 * (1 - kadr);


                    float k = d * ka2;
                    Vector3 realImpulse = diff.normalized * (impulse * k);

                    string impulseText = FieldBase.ToStringVector3(realImpulse);
                    Net.BroadcastRemoteMessage(g.gameObject, "Push", impulseText, false);
                    DebugEx.DropText(g.gameObject, string.Format("Push\nk: {0:0.00}\nkd: {1:0.00}\nka: {2:0.00}\nkad: {3:0.00}\nka2: {4:0.00}", k, d, angularStrength, kadr, ka2));
                }
            }
        }        
    }
}
