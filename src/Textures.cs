/*
 * Lazy singleton: first access loads the "textures" resource and takes its Textures component; if
 * that fails, instance stays null and the next access tries again.
 */
using UnityEngine;

using LitJson;

public class Textures : MonoBehaviour
{
	private static Textures instance;

	//Atmognome interactive textures
	public Texture2D falling;
	public Texture2D interactive;
	public Texture2D moving;
	public Texture2D breakable;

	public static Textures Instance
	{
		get
		{
			if(instance == null)
			{
				GameObject prefab = AtmoResources.Get("textures");
				if(prefab)
					instance = prefab.GetComponent<Textures>();
			}
			return instance;
		}
	}
}
