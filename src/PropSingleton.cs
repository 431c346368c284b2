/*
 * On instantiation, erases every other map item that carries a PropSingleton and has the same
 * resource name, leaving only the newly instantiated one.
 */
using UnityEngine;

public class PropSingleton : MonoBehaviour 
{
	void OnInstantiate(bool mine)
	{
		MapItem mi = MapItem.FindInParents(gameObject);
		
		Component[] cs = Map.GetComponentsInItems(typeof(PropSingleton));
		foreach(PropSingleton ps in cs)
		{
			MapItem mi2 = MapItem.FindInParents(ps.gameObject);
			if(mi != mi2 && mi.ResourceName == mi2.ResourceName)
				mi2.Erase();
		}
	}
}
