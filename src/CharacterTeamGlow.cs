/*
 * Keeps a glow renderer placed at a character's head bone, lifted along the bone and pulled toward
 * the main camera. Update looks for the head through a BoneRoot under this object's parent, at
 * most once per real-time second, and caches its transform; until one is found the glow stays
 * hidden. LateUpdate then positions the glow each frame. Visible and Color act only when a
 * renderer was found.
 */
using UnityEngine;

public class CharacterTeamGlow : MonoBehaviour
{
	private float   lastCheckTime;
    Renderer glowRenderer;
    Transform targetTransform;

    public float upOffset = .1f;
    public float backOffset = .1f;


        void Awake()
        {
            // The loop includes inactive children and leaves glowRenderer as the last renderer
            // found.
            foreach (Renderer r in gameObject.GetComponentsInChildren<Renderer>(true))
            {
                glowRenderer = r;
            }
        }

    public bool Visible
    {
        get
        {
            return glowRenderer && glowRenderer.enabled;
        }

        set
        {
            // Enabling takes effect only with a target whose local scale is non-zero, so a
            // zero-scaled head keeps the glow hidden.
            if (glowRenderer)
                glowRenderer.enabled = value && targetTransform && targetTransform.localScale != Vector3.zero;
        }
    }

	public Color Color
    {
        get
        {
            // The getter reads the material's main color, while the setter writes _TintColor and
            // does nothing when the shader lacks it.
            if (glowRenderer)
                return glowRenderer.material.color;
            else
                return Color.clear;
        }

        set
        {
            if (glowRenderer && glowRenderer.material.HasProperty("_TintColor"))
                glowRenderer.material.SetColor("_TintColor", value);

        }
    }




	void Update ()
    {
        if (targetTransform == null)
        {
            Visible = false;    // find the target again
            // Real time keeps the one-second throttle independent of Time.timeScale; lastCheckTime
            // starts at zero.
            if (Time.realtimeSinceStartup - lastCheckTime > 1)
            {
                if (transform.parent)
                {
                    BoneRoot r = transform.parent.GetComponentInChildren<BoneRoot>();
                    if (r && r.head != null)
                        targetTransform = r.head.transform;
                }
                // The timestamp is set even without a parent or head, so failed searches also wait
                // a second.
                lastCheckTime = Time.realtimeSinceStartup;
            }
        }
	}

    void  LateUpdate  ()
    {
            if (Camera.main && targetTransform)
            {
                // Up is taken from the parent bone toward the head; both this and the camera
                // direction are skipped when nearly zero, so normalizing never meets a zero
                // vector.
                Vector3 dirUp = targetTransform.position - targetTransform.parent.position;
                if (dirUp.sqrMagnitude > .001f)
                {
                    // lift 
                    Vector3 dirBack = Camera.main.transform.position - targetTransform.position;
                    if (dirBack.sqrMagnitude > .001f)
                    {
                        // With both offsets at 0.1, the glow sits 0.1 units up the bone and 0.1
                        // units toward the camera.
                        transform.position = targetTransform.position + dirUp.normalized * upOffset + dirBack.normalized * backOffset;
                    }
                }
            }
    }
}
