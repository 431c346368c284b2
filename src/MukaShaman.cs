/*
 * A ranged Muka. In Start it adds a hit filter to its Hitable that returns true only on the owning
 * instance and only when the hit data contains "magic". An animation event with the parameter
 * "shoot" fires the networked projectile along the AI's shoot direction at 8 units per second. The
 * projectile's ShamanProjectile gets a target point, and its Explodable gets this enemy's Damage.
 * Any other event, or an empty projectile name, gets the default hit.
 */
using UnityEngine;

public class MukaShaman : Muka {
    public string projectile = string.Empty;
    float shootVelocity = 8f;
    protected override void Start() {
        base.Start();
        ai = GetComponent<CharacterAI>();
        Hitable hitable = GetComponent<Hitable>();
        if (hitable) {
            hitable.Filters.Add(HitFilter);
        }
    }

    bool HitFilter(ref HitSourceInfo info, ref bool shouldBlock, ref bool doDamageEffects) {
        if (!isMine) {
            return false;
        }
        if (!info.data.Contains("magic"))
            return false;
        return true;
    }

    //shoots projectile
    public override void OnHitTime(AnimationEvent e) {
        if (!isMine) {
            return;
        }
        if (!string.IsNullOrEmpty(projectile) && e.GetStringParameter() == "shoot") {
            CharacterAI ai = GetComponent<CharacterAI>();
            // The spawn point is 0.8 units in front of the center and 0.5 above it.
            Vector3 pos = gameObject.Center() + transform.forward * 0.8f + transform.up * 0.5f;
            Quaternion rot = Quaternion.LookRotation(ai.ShootDirection, transform.up);
            MathfEx.SanityCheck(ref rot, "MukaShaman.OnHitTime");
            Vector3 vel = MathfEx.QuaternionForward(rot) * shootVelocity;
            var instance = Net.Instantiate(projectile, pos, rot, vel);
            if (instance) {
                ShamanProjectile sp = instance.GetComponent<ShamanProjectile>();
                if (sp) {
                    // The target is the AI target's center, or else a point 20 units straight
                    // ahead.
                    if (ai && sp && ai.Target) {
                        sp.target = ai.Target.Center();
                    } else {
                        sp.target = gameObject.Center() + transform.forward * 20f;
                    }
                    // The Explodable damage is set only when the projectile also has a
                    // ShamanProjectile.
                    Explodable ex = instance.GetComponent<Explodable>();
                    if (ex) { ex.damage = Damage; }
                }
            }
        } else {
            DefaultHitTime(e);
        }
    }
}
