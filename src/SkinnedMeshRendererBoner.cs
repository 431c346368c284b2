using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An item's skinned mesh is bound to bones by name: ApplyBonesNames finds those names under the
/// character's BoneRoot, so the mesh follows the character's skeleton. Without stored names the
/// names of the bones the mesh came with are kept, the first time.
/// </summary>
[AddComponentMenu("Char/Skinned Mesh Renderer Boner")]
public class SkinnedMeshRendererBoner : MonoBehaviour
{
	public string[] bonesNames = new string[0];

	public void ApplyBonesNames(Transform boneRoot)
	{
		SkinnedMeshRenderer smr = GetComponent<SkinnedMeshRenderer>();
		if (smr == null)
		{
			DebugEx.LogWarning("SkinnedMeshRendererBoner without a SkinnedMeshRenderer", this);
			return;
		}

		if (bonesNames == null || bonesNames.Length == 0)
		{
			bonesNames = new string[smr.bones.Length];
			for (int i = 0; i < bonesNames.Length; i++)
			{
				bonesNames[i] = smr.bones[i] ? smr.bones[i].name : string.Empty;
			}
		}

		Dictionary<string, Transform> bonesByName = new Dictionary<string, Transform>();
		foreach (Transform t in boneRoot.GetComponentsInChildren<Transform>(true))
		{
			if (!bonesByName.ContainsKey(t.name))
			{
				bonesByName.Add(t.name, t);
			}
		}

		Transform[] bones = new Transform[bonesNames.Length];
		for (int i = 0; i < bonesNames.Length; i++)
		{
			if (!bonesByName.TryGetValue(bonesNames[i], out bones[i]))
			{
				DebugEx.LogWarning("Bone not found: " + bonesNames[i] + " under " + boneRoot.name, this);
			}
		}
		smr.bones = bones;
	}
}
