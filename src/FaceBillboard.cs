/*
 * Turns a transform toward the main camera each LateUpdate, using the opposite of
 * FollowCamera.UsedGravity as up. Apply is static, so other code can billboard any transform. It
 * does nothing without a main camera. copyCameraRotation matches the camera's rotation,
 * lookRotation points forward at the camera, and lookRotationInverse points forward away from it.
 */
using UnityEngine;

[AddComponentMenu("Effects/Billboard")]
public class FaceBillboard : MonoBehaviour 
{
	public BillboardType type;
	
	void LateUpdate () 
	{
		Refresh();
	}

	// Refresh immediately. Call this after changing the transform's parent
	public void Refresh() 
	{
		Apply(transform, type);
	}

	public static void Apply(Transform transform, BillboardType type)
    {
        // For example, gravity (0,-9.81,0) normalizes to (0,-1,0), giving up (0,1,0).
        Vector3 gravity = FollowCamera.UsedGravity.normalized;
        if (Camera.main)
        {
            var cam = Camera.main.transform;
            switch (type)
            {
                case BillboardType.copyCameraRotation:
  	                transform.rotation = cam.rotation;
                    break;

                case BillboardType.lookRotation:
                    Vector3 diff1 = cam.transform.position - transform.position;
                    // Within 0.01 units of the camera no rotation is applied and the previous one
                    // stays, which keeps a zero vector out of LookRotation.
                    if (diff1.sqrMagnitude > 0.0001f)
                    {
                        Quaternion bbrot = Quaternion.LookRotation(diff1.normalized, -gravity);
                        MathfEx.SanityCheck(ref bbrot, "FaceBillboard1");
                        transform.rotation = bbrot;
                    }
                    break;
                case BillboardType.lookRotationInverse:
                    // The reversed difference points forward along the camera's line of sight.
                    Vector3 diff2 = transform.position-cam.transform.position;
                    if (diff2.sqrMagnitude > 0.0001f)
                    {
                        Quaternion bbrot = Quaternion.LookRotation(diff2.normalized, -gravity);
                        MathfEx.SanityCheck(ref bbrot, "FaceBillboard2");
                        transform.rotation = bbrot;
                    }
                    break;
            }
        }
    }
}
