/*
 * Drives the scene's skybox, fog and sun from whichever SkyboxItem wins a priority contest each
 * frame. Each item's Update proposes itself through SetCurrentSkybox. It uses infinite priority
 * when it is the map item selected in the design properties popup, and in game, while its trigger
 * is on, the priority of its bounds area. StaticUpdate takes the highest proposal, falls back to
 * the rulebook's default skybox, and resets the contest. On a change it clones the winner's
 * material, cross-fading from the previous skybox textures in game; every call also eases tint,
 * sun color, intensity and rotation toward the winner's values.
 */
using System;
using System.Linq;
using UnityEngine;

public class SkyboxItem : AmbientItem
{
	public Material skyboxMaterial;
	[HideOnBPInstance]
	[HintTitled("Skybox Set Enabled", "Enable if you want to set this skybox values.")]
	public bool setSkybox = true;
	[Hint("Skybox Tint Color", "The background color.", "RGB")]
	public Color tintColor = Color.white;
	[HideOnBPInstance]
	[HintTitled("Fog Set Enabled", "Enable if you want to set this fog values.")]
	public bool setFog = true;
	[Hint("Fog Color", "The fog Color", "RGB")]
	public Color fogColor = new Color(0.5f, 0.5f, 0.5f, 1);
	[Hint("Fog Density", "The fog density.", "0.0:0.2:0.005")]
	public float fogDensity = 0.015f;
	[HideOnBPInstance]
	[HintTitled("Sun Set Enabled", "Enable if you want to set this sun values.")]
	public bool setSun = true;
	[Hint("Sun Light Color", "The sun light color.", "RGB")]
	public Color sunColor = new Color(1, 1, 1, 1);
	[Hint("Sun Ambient Color", "The sun ambient color.", "RGB")]
	public Color sunAmbientColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
	[Hint("Sun Intensity", "The intensity of the sun. 0 means darkness.", "0:1:0.1")]
	public float sunIntensity = 0.6f;
	[Hint("Sun Inclination", "How many degrees the sun is inclinated. 0 means the light comes right from the above. 90 it comes from the horizon. 180 it comes from below.", "0:180:1")]
	public float sunInclination = 30;
	[Hint("Sun Rotation", "How many degrees the world is rotated around the Sun. 0 means the light comes from the north.", "0:360:1")]
	public float sunRotation = 40;

	/// <summary>
	/// Scales the frame delta used as the lerp factor in StaticUpdate: at 2.5 and a 0.02 s frame,
	/// each step covers 5% of the remaining distance.
	/// </summary>
	public static float SPEED = 2.5f;
	
	/// <summary>
	/// Adds 90 to the inclination for the X angle, so the default 30 gives 120; in design without
	/// sun preview, fixed values of 30 and 40 replace this item's values.
	/// </summary>
	public Quaternion SunRotation
	{
		get
		{
			bool normalMode = !Design.IsActive || Rulebook.previewSun;
			return Quaternion.Euler(90 + (normalMode ? sunInclination : 30), normalMode ? sunRotation : 40, 0);
		}
	}

	BoundsAreaCondition boundsArea;

	public void Start()
	{
		boundsArea = GetComponentInChildren<BoundsAreaCondition>();	
	}

	protected override void Update()
	{
		base.Update();

		if (Design.IsActive && GridMouse.PropertiesPopup && GridMouse.LastSelectedMapItem == MapItem.FindInParents(gameObject))
		{
			SetCurrentSkybox(this, Mathf.Infinity);
		}
		else if (Ingame.IsActive && activateTrigger.On)
		{
			// In game, an item with no BoundsAreaCondition child proposes itself at priority 1.
			SetCurrentSkybox(this, boundsArea ? boundsArea.Priority : 1);
		}
	}

	/// <summary>
	/// Clone of the winning material, destroyed when it is replaced, so edits go to the clone
	/// rather than to the item's own material.
	/// </summary>
	static Material tempMaterial;
	static SkyboxItem currentSkybox;

	static SkyboxItem nextSkybox;
	/// <summary>
	/// Highest priority proposed since the last StaticUpdate; it is reset to -1 there, so any
	/// proposal, even at priority 0, wins the next frame.
	/// </summary>
	static float nextSkyboxPriority;

	
	private static SkyboxItem DefaultSkybox 
	{ 
		get
		{
			// Takes the first SkyboxItem found under the default skybox object, inactive ones
			// included, and keeps it until StaticRestore clears the cache.
			if (defaultSkyboxCache == null && Rulebook.DefaultSkyboxGO != null)
			{
				foreach (SkyboxItem skybox in Rulebook.DefaultSkyboxGO.GetComponentsInChildren<SkyboxItem>(true))
				{
					defaultSkyboxCache = skybox;
					break;
				}
			}
			return defaultSkyboxCache;
		}
	}
	private static SkyboxItem defaultSkyboxCache = null;

	
	public static void StaticRestore()
	{
		defaultSkyboxCache = null;		// Necessary in cases where the default skybox bpi is changed.
	}
	

	public static void SetCurrentSkybox(SkyboxItem skybox, float priority)
	{
		// The comparison is strict: on equal priority, the first item to propose in the frame
		// keeps the slot.
		if (priority > nextSkyboxPriority)
		{
			nextSkybox = skybox;
			nextSkyboxPriority = priority;
		}
	}

	public static void StaticUpdate() 
	{
		if (nextSkybox == null)
		{
			nextSkybox = DefaultSkybox;
		}

		// Swaps in the winner and clears the proposal, so an item must call SetCurrentSkybox every
		// frame to stay selected.
		SkyboxItem current = currentSkybox;
		currentSkybox = nextSkybox;
		nextSkybox = null;
		nextSkyboxPriority = -1;

		if (currentSkybox != current)
		{
			// When the new winner has setSkybox off, the existing material and any fade in
			// progress are left in place.
			if (currentSkybox && currentSkybox.setSkybox)
			{
				Destroy(tempMaterial);
				tempMaterial = new Material(currentSkybox.skyboxMaterial);
				Skybox skybox = FollowCamera.Skybox;
				if (skybox)
				{
					tempMaterial.SetColor("_Tint", currentSkybox.tintColor);

					if (Ingame.IsActive)		// If in design, it's better to not use the blend shader since it flickers a bit while editing.
					{
						Shader blendShader = Shaders.SkyboxBlend;
						if (blendShader)
						{
							if (current != null)	// If current == null it's mean it'll be the first skybox set, so no need to make the blend shader.
							{
								// The blend shader keeps the new textures from the clone, receives
								// the old textures in its _Previous slots, and starts at _Alpha 0.
								Material previousMaterial = skybox.material;
								tempMaterial.shader = blendShader;
								tempMaterial.SetFloat("_Alpha", 0);
								tempMaterial.SetColor("_PreviousTint", previousMaterial.GetColor("_Tint"));
								tempMaterial.SetTexture("_PreviousFront", previousMaterial.GetTexture("_Front"));
								tempMaterial.SetTexture("_PreviousBack", previousMaterial.GetTexture("_Back"));
								tempMaterial.SetTexture("_PreviousLeft", previousMaterial.GetTexture("_Left"));
								tempMaterial.SetTexture("_PreviousRight", previousMaterial.GetTexture("_Right"));
								tempMaterial.SetTexture("_PreviousUp", previousMaterial.GetTexture("_Up"));
								tempMaterial.SetTexture("_PreviousDown", previousMaterial.GetTexture("_Down"));
							}
							else
							{
								DebugEx.Log("Skipping blending shader because its the first skybox set.");
							}
						}
						else
						{
							DebugEx.LogError("Blend Shader is null");
						}
					}
					skybox.material = tempMaterial;
				}
				else
				{
					DebugEx.LogError("Camera does not have an Skybox");
				}
			}
		}

		float updateTime = TimeEx.UpdateDeltaTime * SPEED;
		if (tempMaterial)
		{
			if (tempMaterial.shader == Shaders.SkyboxBlend)
			{
				float alpha = tempMaterial.GetFloat("_Alpha");
				
				// Alpha eases toward 1 by updateTime each frame; past 0.99 it snaps to 1 and the
				// normal skybox shader takes over, ending the fade.
				if (alpha < 0.99)
				{
					alpha = Mathf.Lerp(alpha, 1, updateTime);
					tempMaterial.SetFloat("_Alpha", alpha);
				}
				else
				{
					tempMaterial.SetFloat("_Alpha", 1);
					tempMaterial.shader = Shaders.SkyboxNormal;
				}
			}
			else
			{
				// Outside a fade, tint edits on the current item ease in instead of jumping.
				if (currentSkybox && currentSkybox.setSkybox)
				{
					Color color = tempMaterial.GetColor("_Tint");
					if (!ColorEx.Equals(color, currentSkybox.tintColor))
					{
						color = Color.Lerp(color, currentSkybox.tintColor, updateTime);
						tempMaterial.SetColor("_Tint", color);
					}
				}
			}
		}

		FollowCamera fc = FollowCamera.Instance;
		if (currentSkybox && currentSkybox.setFog && fc)
		{
			// Fog values are applied directly, with no easing.
			fc.fogColor = currentSkybox.fogColor;
			fc.fogDensity = currentSkybox.fogDensity;
		}

		// Fog is always on in game; in design it is on only with fog preview.
		RenderSettings.fog = !Design.IsActive || Rulebook.previewFog;

		if (currentSkybox && currentSkybox.setSun)
		{
			bool normalMode = !Design.IsActive || Rulebook.previewSun;
			// In design without sun preview, the sun's original values are restored instead of
			// this item's values.
			Color lightColor = normalMode ? currentSkybox.sunColor : Sun.originalLightColor;
			Color ambientColor = normalMode ? currentSkybox.sunAmbientColor : Sun.originalAmbientColor;
			float lightIntensity = normalMode ? currentSkybox.sunIntensity : Sun.originalLightIntensity;
			
			Sun sun = Sun.Instance;
			Light sunLight = sun.light;

			if (!ColorEx.Equals(sunLight.color, lightColor))
			{
				sunLight.color = Color.Lerp(sunLight.color, lightColor, updateTime);
			}

			sunLight.intensity = Mathf.Lerp(sunLight.intensity, lightIntensity, TimeEx.UpdateDeltaTime * SPEED);

			if (fc)
			{
				fc.ambientColor = ambientColor;
			}

			Transform sunTransform = sunLight.transform;
			if (sunTransform.rotation != currentSkybox.SunRotation)
			{
				sunTransform.rotation = Quaternion.Lerp(sunTransform.rotation, currentSkybox.SunRotation, updateTime);
			}
		}

	}
}
