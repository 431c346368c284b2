/*
 * A flying enemy that plugs its own decision routine into the shared AI component, which calls it
 * in place of default behaviour. When a target is inside the patrol area, it keeps its destination
 * above the target with some random jitter. It also starts a ranged attack animation when roughly
 * overhead. The animation's hit event then spawns a networked projectile carrying this enemy's
 * damage.
 */
using UnityEngine;

public class Crow : Enemy {

    public string projectile;

    float lastProjectileTime;

    bool firstTime = true;

    protected override void Start() {
        base.Start();
        if (ai) {
            ai.customAIHandler = OnAI;
            ai.viewAngle = 180;
            ai.senseDistance = 10;
        }
    }

    /// <summary>
    /// Runs once per AI update; steering, attack timing and the fallback to wandering all happen
    /// here.
    /// </summary>
    void OnAI() {
        if (firstTime) {
            // Fly towards forward
            ai.SetMovePosition(gameObject.Center() + transform.forward * 2);
            firstTime = false;
        }

        // This is the gravity direction, so subtracting it from a position moves that position
        // upward, against gravity.
        Vector3 upDir = ai.UsedGravity.normalized;

        GameObject target = ai.Target;
        bool hasTarget = false;
        if (target) {
            Vector3 targetPos = target.Center();
            if (ai.IsInsidePatrolArea(targetPos)) {
                hasTarget = true;

                // Re-aims when the destination is over 10 units from the target or less than 2
                // units above it.
                if(Vector3.Distance(targetPos, ai.MoveToPosition) > 10 || Vector3.Dot(ai.MoveToPosition - targetPos, -upDir) < 2) {
                    ai.Print("to target head");

                    // Fly towards head of target
                    // random pos +- 0.8 pos from target head
                    Vector3 randomPos = Random.insideUnitSphere * 2f;
                    // Removes 80% of the jitter along gravity, so the offset (radius up to 2) is
                    // mostly sideways.
                    randomPos -= Vector3.Project(randomPos, upDir) * 0.8f;

                    ai.SetMovePosition(targetPos - upDir * 5 + randomPos); // 5f facotr for accuracy to target under us
                }
                // Attack
                if (Time.time - lastProjectileTime > 2) {
                    Vector3 target2Us = ai.Center - targetPos;
                    Vector3 await = target2Us - Vector3.Project(target2Us, upDir);
                    // Fires only when above the target and within 3 units horizontally of it.
                    if (Vector3.Dot(target2Us, upDir) < 0 && await.magnitude < 3) {
                        lastProjectileTime = Time.time;
                        cah.Play(AnimationTag.ranged_attack);
                    }
                }
            }
        }
        // Speed is 0.5 with no target, 1 when chasing, and 0.7 when the target is outside the
        // patrol area.
        MoveResult res = ai.MoveTo(ai.MoveToPosition, target == null ? 0.5f : hasTarget ? 1 : 0.7f, 1f, 10);
        switch (res.state) {
            case MoveState.moving:
            if (Map.IsOutOfBounds(ai.MoveToPosition)) {
                ai.Print("OutOfBounds");
                ai.SetMovePosition(ai.StartPosition);
            } else {
                ai.Print("Moving");
            }
            break;
            case MoveState.stuck:
            case MoveState.pathBlocked:
            case MoveState.arrived:
            case MoveState.passed:
            // After more than 3 blocked paths, the third argument turns true.
            Vector3 randomPosInsidePatrolArea = ai.GetRandomPositionInsidePatrolArea( 8f, 0.8f, ai.PathBlockedCount > 3);
            ai.SetMovePosition(randomPosInsidePatrolArea);
            ai.Print("Random position");
            ai.MoveTo(ai.MoveToPosition, 0.5f, 1f, 10);
            break;
        }
    }

    public override void OnHitTime(AnimationEvent e) {
        // Only the owning instance spawns the projectile, so it is not duplicated across the
        // network.
        if(!isMine) {
            return;
        }
        Vector3 spawnPos = gameObject.Center() - transform.up * 0.8f;
        Vector3 moveVec = rigidbody.velocity;

        GameObject proj = Net.Instantiate(projectile, spawnPos, transform.rotation, moveVec);
        if (proj) {
            Explodable explodable = proj.GetComponent<Explodable>();
            if (explodable) {
                explodable.damage = Damage;
            }
        }
    }
}
