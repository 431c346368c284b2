using UnityEngine;

/// <summary>
/// Materials that an item's slots put on renderers elsewhere on the character (the skin colour on
/// the bare arms of a shirt, for instance). Customizer.Refresh applies them after the slots are
/// settled; each target is a renderer's object name anywhere under the character.
/// </summary>
[AddComponentMenu("Char/Material Data")]
public class MaterialData : MonoBehaviour
{
	public string[] targetNames = new string[0];
	public Material[] materials = new Material[0];

	public void Apply(Transform character)
	{
		foreach (Renderer r in character.GetComponentsInChildren<Renderer>(true))
		{
			for (int i = 0; i < targetNames.Length && i < materials.Length; i++)
			{
				if (r.name == targetNames[i] && materials[i] != null)
				{
					r.sharedMaterial = materials[i];
				}
			}
		}
	}
}
