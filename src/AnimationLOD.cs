/*
 * Enables the Animation on this object only while the follow camera is within half of
 * Options.Visibility, exposing the result as canAnimate and asking the owning map item to refresh
 * its visibility whenever the flag changes.
 */
using UnityEngine;

public class AnimationLOD : MonoBehaviour {

    [HideInInspector]
    public bool canAnimate;

    bool lastCanAnimate;
    MapItem mapItem;
    public Animation anim;

    void Awake()
    {
        mapItem = MapItem.FindInParents(gameObject);
        if (mapItem) {
            anim = animation;
            if (anim == null ) {
                anim = mapItem.GetComponentInChildren<Animation>();
                if (anim == null) {
                    DebugEx.LogError("AnimationLOD: this map item doesn't have animation");
                }
            }
        }
        else {
            DebugEx.LogError("AnimationLOD: There is no mapitem. " + gameObject.name);
        }
    }

    void Update()
    {

        // Objects with no map item in their parents always count as animatable, and no visibility
        // refresh is requested.
        if (mapItem == null) {
            canAnimate = true;
            return;
        }

        // For example, with a visibility of 100 the object animates while the camera is closer
        // than 50 units.
        canAnimate =  Vector3.Distance(FollowCamera.Instance.camera.transform.position, transform.position) < Options.Visibility * 0.5f; 
        if (lastCanAnimate != canAnimate) {
            mapItem.RequestUpdateVisibility();
        }

        if (animation)
        {
            animation.enabled = canAnimate;
        }

        lastCanAnimate = canAnimate;
        
    }
}
