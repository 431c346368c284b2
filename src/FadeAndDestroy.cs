/*
 * Empty component listed under the Effects menu; it adds no behavior.
 */
using UnityEngine;
[AddComponentMenu("Effects/Fade And Destroy")]
public class FadeAndDestroy : MonoBehaviour{}
