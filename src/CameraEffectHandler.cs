/*
 * Contract for processing a rendered source texture into a destination, matching Unity's
 * OnRenderImage signature.
 */
using UnityEngine;


public interface CameraEffectHandler
{
	void OnRenderImage(RenderTexture source, RenderTexture destination);
}
