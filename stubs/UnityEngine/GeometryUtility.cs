// Stand-in for UnityEngine's GeometryUtility: a perspective camera's frustum planes (left, right, bottom, top, near, far;
// normals inward) and the planes-versus-box test.
namespace UnityEngine
{
	public sealed class GeometryUtility
	{
		public static Plane[] CalculateFrustumPlanes(Camera camera)
		{
			Transform t = camera.transform;
			Vector3 pos = t.position, fwd = t.forward, up = t.up, right = t.right;
			// This stub builds only a perspective frustum, unlike Unity, which also handles
			// orthographic cameras through the camera's projection.
			float halfV = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
			float tanV = Mathf.Tan(halfV), tanH = tanV * camera.aspect;
			Vector3 l = fwd - right * tanH, r = fwd + right * tanH, b = fwd - up * tanV, u = fwd + up * tanV;
			return new Plane[] {
				new Plane(Vector3.Cross(up, l), pos),
				new Plane(Vector3.Cross(r, up), pos),
				new Plane(Vector3.Cross(b, right), pos),
				new Plane(Vector3.Cross(right, u), pos),
				new Plane(fwd, pos + fwd * camera.nearClipPlane),
				new Plane(-fwd, pos + fwd * camera.farClipPlane),
			};
		}

		public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
		{
			Vector3 c = bounds.center, e = bounds.extents;
			foreach (Plane p in planes)
			{
				Vector3 n = p.normal;
				float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
				if (p.GetDistanceToPoint(c) + r < 0f) return false;
			}
			return true;
		}
	}
}
