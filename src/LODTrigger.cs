/*
 * Keeps a trigger sphere ahead of the object and sends LOD messages to colliders: false to those
 * inside it whose bounds the follow camera can see, and true to those leaving it. Each message
 * first copies this trigger's maxLODItems into the shared cap.
 */
using UnityEngine;

public class LODTrigger : MonoBehaviour
{
    public static int MAX_ACTIVATED_LOD_ITEMS = 10;

    private static int lastCalculatedFrustumPlanesFrame = 0;
    private static Plane[] frustumPlanes = null;
    public float LODRadius = 8.0f;
    public int maxLODItems = 50;

    private static Plane[] FrustumPlanes
    {
        get
        {
            if (FollowCamera.Instance)
            {
                // The frustum planes are recomputed at most once per frame and shared by all
                // triggers. Without a camera, the last planes, possibly null, are returned.
                if (frustumPlanes == null || lastCalculatedFrustumPlanesFrame < Time.frameCount)
                {                    
                    frustumPlanes = GeometryUtility.CalculateFrustumPlanes(FollowCamera.Instance.camera);
                    lastCalculatedFrustumPlanesFrame = Time.frameCount;
                }
            }
            return frustumPlanes;
        }
    }

    void Awake()
    {
        this.gameObject.layer = LayerMask.NameToLayer("LODTrigger");
        SphereCollider c = this.gameObject.AddComponent(typeof(SphereCollider)) as SphereCollider;
        if (c)
        {
            c.isTrigger = true;
            c.radius = LODRadius;            
            // The sphere is offset by LODRadius along the forward the object has at Awake, so with
            // radius 8 it reaches about 16 units ahead.
            c.center = transform.forward * LODRadius;                        
        }

        Rigidbody rb = this.gameObject.AddComponent(typeof(Rigidbody)) as Rigidbody;
        if (rb)
        {
            // The rigidbody is nearly massless, with no gravity and no rotation, so it gives the
            // trigger a body without being pushed around.
            rb.constraints = RigidbodyConstraints.FreezeRotation;
            rb.mass = 0.0000001f;
            rb.useGravity = false;
        }
    }

    void OnTriggerStay(Collider other)
    {
        MAX_ACTIVATED_LOD_ITEMS = maxLODItems;        
        if (GeometryUtility.TestPlanesAABB(FrustumPlanes, other.collider.bounds))
            other.SendMessage("LOD", false, SendMessageOptions.DontRequireReceiver);
    }

    void OnTriggerExit(Collider other)
    {
        MAX_ACTIVATED_LOD_ITEMS = maxLODItems;
        other.SendMessage("LOD", true, SendMessageOptions.DontRequireReceiver);
    }
}
