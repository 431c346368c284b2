/*
 * Marks a renderer's mesh for merging into its bundle's generated geometry; the collideable
 * setting picks which set. GetGeneratedGeometry returns the generated child for the first of its
 * materials that has one, or null.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class Bundleable : MonoBehaviour
{
	public CollideableType collideable;

	public bool IsCollideable => collideable != CollideableType.none;

	public MeshFilter meshFilter => GetComponent<MeshFilter>();

	public GeneratedGeometry GetGeneratedGeometry(Bundle bundle)
	{
		Renderer renderer = base.renderer;
		if (renderer == null || bundle == null)
		{
			return null;
		}
		Material[] sharedMaterials = renderer.sharedMaterials;
		foreach (Material material in sharedMaterials)
		{
			GeneratedGeometry generatedGeometryForMaterial = bundle.GetGeneratedGeometryForMaterial(material, IsCollideable);
			if ((bool)generatedGeometryForMaterial)
			{
				return generatedGeometryForMaterial;
			}
		}
		return null;
	}
}
