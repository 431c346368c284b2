/*
 * Swaps the ear mesh to suit the customizer's current hair type whenever OnPreCustomized or
 * Refresh runs, falling back to the normal hair type without a customizer or hair.
 */
using UnityEngine;

[AddComponentMenu("Char/Ear")]
public class Ear : MonoBehaviour
{
	public Mesh normal;
	public Mesh none;
	public Mesh closed;
	public Mesh open;

	void OnPreCustomized(Customizer c)
	{
		Refresh(c);
	}

	public void Refresh(Customizer customizer)
	{
		HairType hairType = HairType.normal;

		if (customizer)
		{
			Hair h = customizer.Hair;
			if (h)
			{
				hairType = h.type;
			}
		}

		Mesh m = normal;
		int index = 0;
		// Counts only Mesh fields, in GetFields order; the one whose position equals the HairType
		// integer wins, so value 2 picks the third, and an out-of-range value keeps normal.
		foreach (System.Reflection.FieldInfo fld in GetType().GetFields())
		{
			if (fld.FieldType == typeof(Mesh))
			{
				if (index == (int)hairType)
				{
					m = (Mesh)fld.GetValue (this);
				}
				++index;
			}
		}

		MeshFilter mf = (MeshFilter)GetComponent(typeof(MeshFilter));
		if (mf)
		{
			mf.sharedMesh = m;
		}

		SkinnedMeshRenderer smr = (SkinnedMeshRenderer)GetComponent(typeof(SkinnedMeshRenderer));
		if (smr)
		{
			smr.sharedMesh = m;
		}
	}
}
