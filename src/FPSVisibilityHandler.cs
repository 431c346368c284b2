using System.Collections;
using UnityEngine;

public class FPSVisibilityHandler : MonoBehaviour
    {
        private Customizer customizer;

		/// <summary>
		/// Stores the customizer so it is not searched for every frame; nothing happens until this
		/// is called.
		/// </summary>
		void OnCustomized(Customizer c)
		{
			// Save the customizer here, so we don't have to search for it every frame!
			customizer = c;
		}

		private void Update()
		{
			if(customizer)
			{
	            // Enable renderer only if not in first person mode
				bool visible = !FollowCamera.UsingFirstPersonOn(customizer.transform);
				// Writes only on a change, so the skinned mesh workaround starts once per switch
				// back to visible.
				if(renderer.enabled != visible)
				{
					renderer.enabled = visible;
					if(renderer.enabled && renderer is SkinnedMeshRenderer)
					{
			            StartCoroutine(this.FixSkinnedMeshRendererRoutine(renderer as SkinnedMeshRenderer));
					}
				}
			}
		}

        private IEnumerator FixSkinnedMeshRendererRoutine(SkinnedMeshRenderer smr)
        {
			// bizarre fix for skinned mesh renderer not re-rendering fully when disabled and then re-enabled
			// Workaround: Enable full rendering for one frame!
            // Hack is explained here: http://forum.unity3d.com/threads/116025-Switching-skinned-mesh-visibility-on-off
            yield return new WaitForEndOfFrame();
            // The renderer may be destroyed between frames, hence the checks after each wait.
            if (smr)
            {
                smr.updateWhenOffscreen = true;
            }
            yield return new WaitForEndOfFrame();
            if (smr)
            {
                smr.updateWhenOffscreen = false;
            }
        }
    }
