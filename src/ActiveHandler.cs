using UnityEngine;

[AddComponentMenu("Atmo/ActiveHandler")]
public class ActiveHandler : MonoBehaviour
{
	public MonoBehaviour optionalHandler; // Intended to be a Scriptable or a Statable one :)
	public virtual bool CanBeActive (GameObject go)
	{
		// optionalHandler must implement ActiveHandlerInterface or the cast throws. Without a
		// handler the answer is always true.
		if (optionalHandler != null)
			return ((ActiveHandlerInterface)(object)optionalHandler).CanBeActive (go);
		return true;
	}
}
