/*
 * Holds one animation name for the character and has no behaviour of its own.
 */
using UnityEngine;

[AddComponentMenu("Char/AditiveMorpher")]
public class AditiveMorpher : MonoBehaviour
{
	public string animName = string.Empty;
}
