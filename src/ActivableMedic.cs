/*
 * Places a networked "medic_aura" on the ground under the character. It configures the aura's heal
 * total, radius, particles, owner and lifetime from this item, and registers it under "Medic" for
 * IsActiveOn.
 */
using UnityEngine;

public class ActivableMedic : ActivableTimedItem 
{
    public float healHitpointsTotal = 50;
    public float radius = 3;
    public string particles;

    protected override bool DoActivationInternal(Customizer c)
    {
        Vector3 cPosition = c.gameObject.Center();
        Vector3 gPosition = cPosition;

        // Find ground
        RaycastHit hit = new RaycastHit();
        // Casts up to one unit along the character's down axis from its center. On a hit the aura
        // sits 0.05 above the ground point; otherwise it stays at the center.
        if (RaycastHitEx.RaycastVisibility(cPosition, -c.transform.up, out hit, 1.0f, c.collider))
        {
            gPosition = hit.point + c.transform.up * 0.05f;
        }


        GameObject go = Net.Instantiate("medic_aura", gPosition, c.transform.rotation);
        if (go)
        {
            MedicAura ma = go.GetComponent<MedicAura>();
            if (ma)
            {
                ma.healHitpointsTotal = healHitpointsTotal;
                ma.radius = radius;
                ma.particles = particles;
                ma.owner = NetInstance.FindInParents(c.gameObject);
                ma.maxAliveTime = this.duration;
                
                InstanceRegister.Register("Medic", ma);
            }

            ActivateTimer();
            return true;
        }
        return false;
    }

    public override bool IsActiveOn(GameObject go)
    {
        return InstanceRegister.IsRegistered("Medic", NetInstance.FindInParents(go));
    }
}
