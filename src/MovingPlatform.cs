/*
 * Moves a platform once a qualifying object touches it and, when respawnIfLeft is set, returns it
 * to its start after it has been left alone. Physics callbacks pass through HandleCollision into
 * OnCollisionWith. The owning instance stamps collision times itself, while other instances send a
 * throttled "CC" remote message so the owner stamps them instead. Each update the owner turns how
 * recent the last stamp is into the colliding flag. That flag and the collision world time are
 * synced to other instances, which use them to drive blinking.
 */
using UnityEngine;

[AddComponentMenu("AtmoGameplay/MovingPlatform")]
public class MovingPlatform : MovingProp
{
    [Hint("Players Only", "If this check is on, only the players can activate the platform. Otherwise, enemies and interactive items can activate it.", "")]
    public bool activableOnlyByPlayers = false;

    [Hint("Respawn If Left", "Amount of time since the character gets off the moving platform until it respawns. 0 means it will never respawn.", "0:30:0.5")]
    public float respawnIfLeft = 0.0f;

    [Condition("Colliding", "It the moving platform colliding with something that may activate it?")]
    [HideInInspector()]
    public bool colliding = false;
    /// <summary>
    /// Real time of the owner's last contact stamp; 0 means no contact yet, which keeps colliding
    /// false.
    /// </summary>
    float lastCollidingTime = 0.0f;

    [Condition("Respawned", "Has this moving platform returned to its start position?")]
    [HideInInspector()]
    public bool respawned = false;

    public Material blinkMaterial;

    bool blink = false;
    float nextActivateSendTime = 0.0f;
    /// <summary>
    /// World time from which the respawn countdown runs, synced to other instances; -1 means no
    /// countdown.
    /// </summary>
    float lastCollisionTime = -1.0f;
    /// <summary>
    /// Owner's latest stamp, copied into lastCollisionTime only when colliding changes, so the
    /// countdown starts from the last contact.
    /// </summary>
    float lastCollisionTimeMine = -1.0f;

    protected override void Restore()
    {
        base.Restore();

        blink = false;
        colliding = false;
        lastCollidingTime = 0.0f;
        lastCollisionTime = -1.0f;
        lastCollisionTimeMine = -1.0f;
    }

    protected override bool CanUpdate()
    {
        return base.CanUpdate() && collider && rb && !collider.isTrigger;
    }

    protected override void UpdateInternal()
    {
        bool lastColliding = colliding;

        if (isMine)
        {
            // Contact counts as ongoing for 0.1 s after a stamp, bridging frames without a stay
            // callback: a stamp at 10.00 keeps colliding true until 10.10.
            colliding = lastCollidingTime != 0.0f && Time.realtimeSinceStartup < lastCollidingTime + 0.1f;
        }

        if (lastColliding != colliding && isMine)
        {
            lastCollisionTime = lastCollisionTimeMine;

            if (colliding)
            {
                // Contact sets the inherited start condition.
                defaultStartCondition = true;
            }
        }

        blink = false;
        respawned = false;

        if (respawnIfLeft != 0.0f)
        {
            if (!colliding && lastCollisionTime != -1.0f)
            {
                // With respawnIfLeft 3 and the last collision at world time 20, d is 3.5 at time
                // 23.5, so the platform respawns.
                float d = Map.WorldTime - lastCollisionTime;

                if (d > respawnIfLeft && isMine)
                {
                    RestoreTransform restoreTransform = GetComponent<RestoreTransform>();

                    if (restoreTransform)
                    {
                        restoreTransform.Restore();
                    }
                    else
                    {
                        DebugEx.LogWarning("Cant restore the position without a RestoreTransform component: " + gameObject.name, this);
                    }

                    // Resets lastCollisionTime to -1, which stops the countdown until the next
                    // contact.
                    Restore();

                    respawned = true;
                }
                else
                {
                    // Blinks during the second half of each 0.5 s cycle: at d = 1.3 the remainder
                    // is 0.3, so blink is on.
                    blink = Mathf.Repeat(d, 0.5f) > 0.25f;
                }
            }
        }

        base.UpdateInternal();
    }

    public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
    {
        base.OnSerializeNetworkViewEx(stream, info);

        stream.Serialize(ref lastCollisionTime);
        stream.Serialize(ref colliding);
    }

    protected override void OnRenderObject()
    {
        base.OnRenderObject();

        if (blink && mf)
        {
            Mesh mesh = mf.sharedMesh;
            Material mat = blinkMaterial ? blinkMaterial : Materials.BlinkMaterial;

            if (mat)
            {
                for (int i = 0; i < mat.passCount; i++)
                {
                    mat.SetPass(i);

                    // Scaling by 1.02 draws the overlay slightly larger than the mesh so that it
                    // encloses the surface.
                    Matrix4x4 spin = Matrix4x4.TRS(transform.position, transform.rotation, transform.lossyScale * 1.02f);

                    Graphics.DrawMeshNow(mesh, spin);
                }
            }
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        HandleCollision(collision.collider);
    }

    void OnCollisionStay(Collision collision)
    {
        HandleCollision(collision.collider);
    }

    void OnTriggerStay(Collider c)
    {
        HandleCollision(c);
    }

    void HandleCollision(Collider c)
    {
        // Triggers are ignored from then on, so they never activate the platform.
        if (c.isTrigger)
        {
            gameObject.IgnoreCollision(c, true);

            return;
        }

        MapItem mapItem = MapItem.FindInParents(c.gameObject);

        // Objects carrying another moving platform never activate this one.
        if (mapItem && (mapItem.GetComponentInChildren<MovingPlatform>() != null))
        {
            gameObject.IgnoreCollision(c, true);

            return;
        }

        OnCollisionWith(c.gameObject);
    }

    public void OnCollisionWith(GameObject go)
    {
        if (activableOnlyByPlayers)
        {
            if ((go == null) || !go.GetComponentInChildren<Collector>())
            {
                return;
            }
        }

        if (isMine)
        {
            UpdateCollisionTime();
        }
        else if (!IsActivated && (Time.realtimeSinceStartup > nextActivateSendTime) && Net.IsMine(go))
        {
            // Limits activation requests to one every 0.2 s.
            nextActivateSendTime = Time.realtimeSinceStartup + 0.2f;

            MapItem mapItem = MapItem.FindInParents(gameObject);

            Net.BroadcastRemoteMessage(mapItem, "CC", string.Empty, false);
        }
    }

    void CC(Net.RemoteData data)
    {
        UpdateCollisionTime();
    }

    void UpdateCollisionTime()
    {
        if (isMine)
        {
            float t = Map.WorldTime;

            // Accepts only newer world times, so repeated stamps within the same time do not
            // change the stamp.
            if (t > lastCollisionTimeMine)
            {
                lastCollidingTime = Time.realtimeSinceStartup;
                lastCollisionTimeMine = t;
            }
        }
    }
}
