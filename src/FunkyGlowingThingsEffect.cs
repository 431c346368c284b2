using UnityEngine;

/// <summary>
/// Camera effect of the level editor that makes the items glow while the designer picks an object
/// for a property (GridMouse's pickObject brush switches it on and off). It starts off. Instance is
/// the one woken last.
/// </summary>
public class FunkyGlowingThingsEffect : MonoBehaviour
{
	private static FunkyGlowingThingsEffect instance;

	public static FunkyGlowingThingsEffect Instance { get { return instance; } }

	void Awake()
	{
		instance = this;
		enabled = false;
	}
}
