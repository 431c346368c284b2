/*
 * Gives an Informer a visible flag. When the flag is off, during play it draws the collider bounds
 * as a cube gizmo colored by the message trigger, if its item is selected or gizmos are shown.
 */
using UnityEngine;

public class InfoSticker : Informer, VisibilityHandler
{
	private MapItem mi;

	[Hint("Visible", "Is the info sticker visible by the player?", "0:1:1")]
	public bool visible = true;

	public bool CanBeVisible()
	{
		// In design mode a sticker always counts as visible, whatever the flag says.
		return Design.IsActive || visible;
	}

	public void OnRenderObject()
	{
		if (!Ingame.IsActive || Camera.current != Camera.main || !Rulebook.CanShowGizmos(true) || visible)
		{
			return;
		}

		Vector3[] cube = MathfEx.Cube(collider.bounds, -0.05f);
		if (cube == null)
		{
			return;
		}

		if (GridMouse.LastSelectedMapItem == MapItem.FindInParents(gameObject) || Rulebook.showGizmos)
		{
			AreaCondition.DrawCube(showMessageTrigger.On, cube);
		}
	}

	public System.Collections.Generic.List<Renderer> renderers = new System.Collections.Generic.List<Renderer>();
}
