/*
 * Component carrying one public flag, canBeHanged, that defaults to true.
 */
using UnityEngine;

[AddComponentMenu("Atmo/Ladder")]
public class Ladder : MonoBehaviour
{
	public bool canBeHanged = true;
}
