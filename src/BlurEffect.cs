using UnityEngine;

/// <summary>
/// Blurs the whole picture of its camera. FollowCamera switches it on while the camera is under
/// water; only that enabled state is kept here, as nothing in this build draws the picture.
/// </summary>
[RequireComponent(typeof(Camera))]
[AddComponentMenu("Image Effects/Blur")]
public class BlurEffect : MonoBehaviour
{
}
