/*
 * Exposes inspector-assigned shaders through static properties backed by the first instance to
 * wake; later instances log a warning and are ignored, and the getters need that instance to exist
 * before use.
 */
using UnityEngine;

public class Shaders : MonoBehaviour
{
	static Shaders instance = null;

	void Awake ()
	{
		if (instance)
		{
			DebugEx.LogWarning ("Shaders: There's already another instance of Shaders");
			return;
		}
		instance = this;
	}
	
	public static Shader SkyboxNormal { get { return instance.skyboxNormal; } }
	public static Shader SkyboxBlend { get { return instance.skyboxBlend; } }
	public static Shader DiffuseBumpColorSpecular { get { return instance.diffuseBumpColorSpecular; } }
	public static Shader LineShader { get { return instance.lineShader; } }

	public Shader skyboxNormal;
	public Shader skyboxBlend;
	public Shader diffuseBumpColorSpecular;
	public Shader lineShader;
}
