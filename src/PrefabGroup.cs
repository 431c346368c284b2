/*
 * Holds a list of prefabs and finds one by exact name with a linear scan, returning the first
 * match or null.
 */
using UnityEngine;

public class PrefabGroup : MonoBehaviour
{
	public string containing = string.Empty;
	public System.Collections.Generic.List<GameObject> prefabs = new System.Collections.Generic.List<GameObject>();
	
	public GameObject Get( string name )
	{
		foreach( GameObject go in prefabs )
			if ( go.name == name )
				return go;
		
		return null;
	}
}
