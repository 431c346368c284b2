/*
 * Holds a reference to a GhostCollider and defines no behaviour itself.
 */
using UnityEngine;

public class GhostDetector : MonoBehaviour {

	public GhostCollider ghostCollider;
}
