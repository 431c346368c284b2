/*
 * Controls whether a block part may render: the whole-block lids only while the block is intact,
 * the loose pieces only while they have a rigidbody or no lids exist.
 */
using UnityEngine;

public class BreakableBlockPart : MonoBehaviour, RendererVisibilityHandler
{
	public bool isEntire;
	BreakableBlock bb;

	public bool CanBeVisible()
	{
		if (isEntire)
		{
			return bb && !bb.Exploded;
		}

		return rigidbody != null || (bb && !bb.HasLids);
	}


	public void Awake()
	{
		bb = gameObject.FindInParents<BreakableBlock>();
		if (bb == null)
		{
			DebugEx.LogWarning("BreakableBlockPart must have a BreakableBlock parent", this);
		}

		gameObject.layer = 8;
	}
}
