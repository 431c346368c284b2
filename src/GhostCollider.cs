/*
 * Holds a TransformHistory reference and defines no behaviour of its own.
 */
using UnityEngine;

public class GhostCollider : MonoBehaviour {

	public TransformHistory th;
}
