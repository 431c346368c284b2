/*
 * Holds the single scene sun light and applies a static shadow setting to it. At Start it records
 * the light's colour and intensity and the camera's ambient colour as originals.
 */
using UnityEngine;

public class Sun : MonoBehaviour
{
	private static bool shadows = false;
	public static Color originalLightColor;
	public static Color originalAmbientColor;
	public static float originalLightIntensity;

	private static Sun instance = null;

	public static bool Shadows
	{
		get
		{
			return shadows;
		}
		set
		{
			// The light is touched only when the value changes; OnEnable applies the stored value,
			// so a setting made while no Sun exists takes effect later.
			if(shadows != value)
			{
				shadows = value;
				SetShadowsInternal(shadows);
			}
		}
	}

	private static void SetShadowsInternal(bool value)
	{
		if(instance)
		{
			Light myLight = instance.light;

			if(myLight)
			{
				instance.light.shadows = value ? LightShadows.Soft : LightShadows.None;
			}
		}
	}
	
    public static Sun Instance
    {
		get { return instance; }
	}

	private void OnEnable()
	{
		SetShadowsInternal(shadows);
	}

	private void Awake()
	{
		if(instance != null)
		{
			DebugEx.LogError("There can be only one Sun instance", this);
		}

		// A second Sun logs an error but still replaces the static reference.
		instance = this;
	}
	
	private void Start()
	{
		if(light)
		{
			originalLightColor = light.color;
			originalLightIntensity = light.intensity;
		}

		if(FollowCamera.Instance)
		{
			originalAmbientColor = FollowCamera.Instance.ambientColor;
		}
	}
}
