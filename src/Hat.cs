/*
 * Holds a hat's HatType and logs an error without a CharItem.
 */
using UnityEngine;

[AddComponentMenu("Char/Hat")]
public class Hat : MonoBehaviour
{
	public HatType type;

	void Awake ()
	{
		if (GetComponent<CharItem>() == null)
			DebugEx.LogError ("Hairs must have a CharItem: " + name, this);
	}
}
