/*
 * Chooses which hair variant shows for the customizer's current hat type when OnPreCustomized
 * runs. Three setups are tried in turn: children named after the HatType value, then the fields
 * ending in GO, then the Mesh fields swapped into the MeshFilter or SkinnedMeshRenderer. The first
 * two return early and disable the skinned renderer, leaving only the chosen child's renderer
 * visible. Awake logs an error when no CharItem sits on the same object.
 */
using UnityEngine;

[AddComponentMenu("Char/Hair")]
public class Hair : MonoBehaviour
{
	public HairType type;

	#region Old, deprecated Hair Setup

	public Mesh normal;
	public Mesh cap;
	public Mesh hat;
	public Mesh hood;
	public Mesh turban;
	public Mesh full;
	public Mesh viking;
	public Mesh football;

	#endregion

	#region Hair GameObjects instead of Hair Meshes

	public GameObject normalGO;
	public GameObject capGO;
	public GameObject hatGO;
	public GameObject hoodGO;
	public GameObject turbanGO;
	public GameObject fullGO;
	public GameObject vikingGO;
	public GameObject footballGO;

	#endregion

	void Awake ()
	{
		if (GetComponent<CharItem>() == null)
			DebugEx.LogError ("Hairs must have a CharItem: " + name, this);
	}

	void OnPreCustomized(Customizer c)
	{
		Refresh(c);
	}
	
	private void Refresh(Customizer customizer)
	{
		var skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();
		if (skinnedMeshRenderer)
			skinnedMeshRenderer.updateWhenOffscreen = true;

		HatType hatType = HatType.normal;
		
		if (customizer)
		{
			Hat h = customizer.Hat;
			if (h)
			{
				hatType = h.type;
			}
		}

		#region Hair GameObjects code

		if (transform.childCount != 0)
		{
			// A hat type with no child of that name leaves selected null, which hides every child
			// renderer.
			var selected = transform.FindChild(hatType.ToString());
			foreach (Transform tr in transform)
			{
				var r = tr.renderer;
				if (r)
				{
					r.enabled = (tr == selected);
				}
			}

			if (skinnedMeshRenderer)
				skinnedMeshRenderer.enabled = false;
			return;
		}

		// Detect if GameObjects are used
		bool useGameObjects = false;
		foreach (System.Reflection.FieldInfo fld in GetType().GetFields())
		{
			// Any non-null GameObject field whose name ends in GO switches to this setup.
			if (fld.Name.EndsWith("GO") && fld.FieldType == typeof(GameObject) && (fld.GetValue (this) as GameObject) != null)
			{
				useGameObjects = true;
				break;
			}
		}

		if (useGameObjects)
		{
			// The field name is the enum name plus GO, so cap looks up capGO; an unknown name
			// skips the renderer loop but the skinned renderer is still disabled.
			System.Reflection.FieldInfo goField = GetType().GetField(hatType.ToString() + "GO");
			if (goField != null)
			{
				GameObject go = (GameObject)goField.GetValue (this);
				foreach (Transform s in transform)
				{
					var r = s.renderer;
					if (r)
					{
						r.enabled = (s.gameObject == go);
					}
				}
			}

			if (skinnedMeshRenderer)
				skinnedMeshRenderer.enabled = false;
			return;
		}

		#endregion

		#region Old, deprecated code using meshes

		Mesh m = normal;
		int index = 0;
		// The Mesh field whose position equals the HatType integer is used, normal when none
		// matches; value 1 picks cap.
		foreach (System.Reflection.FieldInfo fld in GetType().GetFields())
		{
			if (fld.FieldType == typeof(Mesh))
			{
				if (index == (int)hatType)
				{
					m = (Mesh)fld.GetValue (this);
				}

				++index;
			}
		}

		var mf = (MeshFilter)GetComponent(typeof(MeshFilter));
		if (mf)
		{
			mf.sharedMesh = m;
		}

		if (skinnedMeshRenderer)
		{
			skinnedMeshRenderer.sharedMesh = m;
		}

		#endregion
	}
}
