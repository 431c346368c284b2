/*
 * Estimates a per-object cost as CapacityData and finds the nearest such component up the
 * transform hierarchy. The cost is recomputed from the sibling MeshFilter, MeshCollider and
 * MeshRenderer on each read.
 */
using UnityEngine;

[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshFilter))]
public class GeneratedGeometry : MonoBehaviour
{
    public bool onlyVisibleAtDesign = false;
    public bool lids = false;
    public bool needsRebuild = false;

    public MeshFilter meshFilter { get { return GetComponent(typeof(MeshFilter)) as MeshFilter; } }
    public bool IsCollideable { get { return GetComponent<Collider>() != null; } }

	public static GeneratedGeometry FindInParents(GameObject go)
	{
		Transform tr = go.transform;
		// The object itself is checked first, then each ancestor; the loop ends once tr passes the
		// root and becomes null.
		while (tr)
		{
			GeneratedGeometry gp = tr.GetComponent(typeof(GeneratedGeometry)) as GeneratedGeometry;
			if (gp != null) return gp;
			else tr = tr.parent;
		}

		return null;
	}

	public CapacityData CapacityPoints {
		get {
			var cap = new CapacityData(0,0,0);
			var mf = GetComponent<MeshFilter>();
			if (mf) {
				var mesh = mf.sharedMesh;
				if (mesh) {
					// Only cpu is raised, by one point per vertex: a 24-vertex cube adds 24, while
					// bandwidth and physics stay 0.
					cap.cpu += mesh.vertexCount*1;
				}
			}
			var mc = GetComponent<MeshCollider>();
			if (mc) {
				cap.cpu += 10;
			}
			var mr = GetComponent<MeshRenderer>();
			if (mr) {
				foreach (var m in mr.sharedMaterials) {
					// This counts each material slot, so two transparent-shader materials add
					// 1200.
					if (m.shader.name.StartsWith("Transparent")) {
						cap.cpu += 600;
					}
				}
			}
			return cap;
		}
	}
}

public struct CapacityData
{
	public float cpu;
	public float bandwidth;
	public float physics;
	public CapacityData(float cpu, float bandwidth, float physics) {
		this.cpu = cpu;
		this.bandwidth = bandwidth;
		this.physics = physics;
	}
	static public CapacityData operator+(CapacityData a, CapacityData b) {
		return new CapacityData(a.cpu+b.cpu, a.bandwidth+b.bandwidth, a.physics+b.physics);
	}
	static public CapacityData operator/(CapacityData a, CapacityData b) {
		// This is a per-field ratio; float division by a zero field gives infinity or NaN instead
		// of throwing.
		return new CapacityData(a.cpu/b.cpu, a.bandwidth/b.bandwidth, a.physics/b.physics);
	}
}
