/*
 * Bundleable whose own mesh, when set, replaces the MeshFilter's; UsesSameMesh tells whether it
 * does not.
 */
using UnityEngine;

[AddComponentMenu("Atmo/BundleableMesh")]
public class BundleableMesh : Bundleable
{
	public Mesh mesh;

	public Mesh Mesh
	{
		get
		{
			if ((bool)mesh)
			{
				return mesh;
			}
			return meshFilter.sharedMesh;
		}
	}

	public bool UsesSameMesh => Mesh == meshFilter.sharedMesh;
}
