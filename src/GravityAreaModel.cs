/*
 * Walks up from its object to the first parent that has a GravityArea, keeping the child just
 * below it. The model shows only when gizmos are on, no picture is being taken and that area
 * accepts that child.
 */
using UnityEngine;

public class GravityAreaModel : MonoBehaviour, RendererVisibilityHandler
{
	public GravityArea ga;

	public GameObject parentMost;

	void Awake()
	{
		parentMost = gameObject;
		while(true)
		{
			ga = parentMost.transform.parent.GetComponent<GravityArea>();
			if(ga)
				break;
			parentMost = parentMost.transform.parent.gameObject;
		}
	}
	
	public bool CanBeVisible()
	{
		return Rulebook.CanShowGizmos(true) && ga && ga.CanBeActive(parentMost) && !Design.TakingPicture;
	}
}
