/*
 * An enemy that fires networked projectiles from animation hit events. The parameter "shoot"
 * selects projectile and "shootAlt" selects projectileAlt. Any other parameter, an empty
 * projectile name or a missing AI falls back to the default melee hit. A shot starts at a named
 * bone or at the object's center and follows the AI's shoot direction. It may be re-aimed with
 * prediction at the target's collider, and the last target and predicted position are kept between
 * shots.
 */
using UnityEngine;

public class EnemyShooter : Enemy {
    public string projectile = string.Empty;
    public string projectileAlt = string.Empty;
    Transform shootOrigin;
    public string shootBoneName = string.Empty;
    public string shootParticles = string.Empty;
    public float shootVelocity = 20;
    public float shootSeparation = 0.5f;

    protected override void Start() {
        base.Start();
        ai = GetComponent<CharacterAI>();
        if (!string.IsNullOrEmpty(shootBoneName)) {
            // With no bone name, shootOrigin stays null and shots start from the object's center.
            shootOrigin = transform.FindInChildren(shootBoneName);
        }
    }

    //shoots projectile
    public override void OnHitTime(AnimationEvent e) {
        if (!isMine) {
            return;
        }
        string sparam = e.GetStringParameter();
        string projectileName = sparam == "shoot" ? projectile : sparam == "shootAlt" ? projectileAlt : string.Empty;
        if (ai && !string.IsNullOrEmpty(projectileName)) {
            Vector3 pos = gameObject.Center();
            if (shootOrigin) {
                pos = shootOrigin.position;
            }
            Vector3 dir = ai.ShootDirection;
            // The spawn point moves ahead along the aim, 0.5 units with the defaults.
            pos += dir * shootSeparation;
            // Prediction runs on every shot when predictPosition is set, and otherwise on a random
            // share of shots set by shootPredictionChance.
            if (predictPosition || Random.value <= shootPredictionChance) {
                if (ai.Target) {
                    Collider targetCollider = ai.Target.collider;
                    if (targetCollider) {
                        // The second argument is true when the target changed since the last
                        // predicted shot, and the predicted position carries over between shots by
                        // ref.
                        dir = CharacterUserInput.AimTo(targetCollider, targetCollider != lastTargetCollider, ref lastPredictedPosition, float.PositiveInfinity, pos, shootVelocity, true, Quaternion.identity);
                        lastTargetCollider = targetCollider;
                        DebugEx.DropText(targetCollider.transform.position, "-*-", 2);
                    }
                }

            }

            Quaternion rot = Quaternion.LookRotation(dir, transform.up);
            MathfEx.SanityCheck(ref rot, "EnemyShooter.OnHitTime");
            // The speed is shootVelocity along the final aim, 20 units per second by default.
            Vector3 vel = dir * shootVelocity;
            var instance = Net.Instantiate(projectileName, pos, rot, vel);
            if (instance) {
                Explodable ex = instance.GetComponent<Explodable>();
                // The projectile's explosion takes over this enemy's Damage.
                if (ex) { ex.damage = Damage; }
                if (!string.IsNullOrEmpty(shootParticles)) {
                    MathfEx.SanityCheck(ref rot, "InstantiateShootParticles");
                    Net.Instantiate(shootParticles, pos, rot);
                }
            }
        } else {
            DefaultHitTime(e);
        }
    }

    public float shootPredictionChance = 0f;
    public bool predictPosition = false;
    Vector3 lastPredictedPosition;
    Collider lastTargetCollider;
}
