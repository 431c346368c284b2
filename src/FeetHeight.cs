/*
 * Stores a single height value, editable in the inspector, on a character.
 */
using UnityEngine;

[AddComponentMenu("Char/Feet Height")]
public class FeetHeight : MonoBehaviour
{
	public float height;
}
