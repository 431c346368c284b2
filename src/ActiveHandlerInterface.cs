/*
 * Contract with a single query, CanBeActive, that implementers answer for a given GameObject.
 */
using UnityEngine;


public interface ActiveHandlerInterface
{
	bool CanBeActive (GameObject go);
}
