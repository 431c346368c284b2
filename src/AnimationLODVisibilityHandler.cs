/*
 * Switches a renderer on or off from the canAnimate flag of the map item's AnimationLOD. A
 * SkinnedMeshRenderer shows only while animation is allowed, and any other renderer shows only
 * while it is not, so the two kinds swap as the camera crosses that distance. CanBeVisible reports
 * the same choice through RendererVisibilityHandler.
 */
using UnityEngine;

/// <summary>
/// Toggles for skinned for non-skinned mesh renderers depending of the canAnimate flag
/// in AnimationLod component of the objects parent
/// </summary>
public class AnimationLODVisibilityHandler : MonoBehaviour, RendererVisibilityHandler
{
    bool skinnedMeshRenderer;
    MapItem mapItem;
    AnimationLOD aLOD;

    bool show
    {
        get
        {
            // With no AnimationLOD found, every renderer is reported hidden.
            if (aLOD == null)
            {
                DebugEx.Log("AnimationLOD Component is missing");
                return false;
            }

            if (skinnedMeshRenderer)
            {
                return aLOD.canAnimate;
            }
            else
            {
                return !aLOD.canAnimate;
            }
        }
    }

    public bool CanBeVisible() {
        return show;
    }

    void Awake()
    {
        skinnedMeshRenderer = (SkinnedMeshRenderer)GetComponent(typeof(SkinnedMeshRenderer)) != null;

        mapItem = MapItem.FindInParents(gameObject);
        if (mapItem)
        {
            // The AnimationLOD on the map item itself is preferred; its children are searched only
            // if it has none.
            aLOD = (AnimationLOD)mapItem.GetComponent(typeof(AnimationLOD));
            if (aLOD == null)
            {
                aLOD = mapItem.GetComponentInChildren<AnimationLOD>();
                if (aLOD == null)
                {
                    DebugEx.Log("this map item doen't have an AnimationLOD component");
                }
            }
        }
    }

    public void Update()
    {
        // The renderer is driven here only for items that are not in the map; otherwise it is left
        // unchanged.
        if (!mapItem || mapItem.IsInMap) return;

        renderer.enabled = show;
    }
}
