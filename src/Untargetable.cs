using UnityEngine;

/// <summary>
/// Keeps an object out of the targets of homing abilities (Firestar, DanceFrenzy) for a while, and
/// with affectAutoAim also out of the auto aim. duration is the time left in seconds: it counts down
/// every frame and the component removes itself when it runs out, so setting it again keeps the
/// object untargetable for longer.
/// </summary>
public class Untargetable : MonoBehaviour
{
	public float duration = 0f;
	public bool affectAutoAim = false;

	/// <summary>
	/// The Untargetable of the object, added when it has none.
	/// </summary>
	public static Untargetable EnsureOn(GameObject go)
	{
		Untargetable untargetable = go.GetComponent<Untargetable>();
		if (!untargetable)
		{
			untargetable = go.AddComponent<Untargetable>();
		}
		return untargetable;
	}

	void Update()
	{
		duration -= Time.deltaTime;
		if (duration <= 0f)
		{
			Destroy(this);
		}
	}
}
