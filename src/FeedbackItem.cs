/*
 * Floating feedback label that moves at constant velocity toward a target, with visibility and
 * removal flags for its owner; Restore resets it for reuse.
 */
using UnityEngine;

public class FeedbackItem
{
    public GUIStyle style;
	public Vector2 currentPos, targetPos, velocity;
	public bool isMoving, isVisible, isRemoved;
	
	public FeedbackItem()
	{
		style = Skins.AtmoSkin.Label36Center;
	}
	
	public FeedbackItem(GUIStyle style)
	{
		this.style = style;
	}
	
	public virtual void Restore()
	{
		isMoving = isVisible = isRemoved = false;
		currentPos = targetPos = velocity = Vector2.zero;
	}
	
	public virtual void Update()
	{
		// Each axis advances by velocity times TimeEx.UpdateDeltaTime until the next step would
		// reach or pass the target, then snaps to it and zeroes that axis. isMoving clears once
		// both velocities are zero. For example, x from 0 toward 10 at velocity 40 with a 0.1
		// delta steps to 4, then 8, then snaps to 10.
		if(isMoving)
		{
			if(velocity.x > 0)
			{
				if(currentPos.x + velocity.x * TimeEx.UpdateDeltaTime < targetPos.x)
					currentPos.x += velocity.x * TimeEx.UpdateDeltaTime;
				else
				{
					currentPos.x = targetPos.x;
					velocity.x = 0;
					if(velocity.y == 0) isMoving = false;
				}
			}
			else if(velocity.x < 0)
			{
				if(currentPos.x + velocity.x * TimeEx.UpdateDeltaTime > targetPos.x)
					currentPos.x += velocity.x * TimeEx.UpdateDeltaTime;
				else
				{
					currentPos.x = targetPos.x;
					velocity.x = 0;
					if(velocity.y == 0) isMoving = false;
				}
			}
			
			if(velocity.y > 0)
			{
				if(currentPos.y + velocity.y * TimeEx.UpdateDeltaTime < targetPos.y)
					currentPos.y += velocity.y * TimeEx.UpdateDeltaTime;
				else
				{
					currentPos.y = targetPos.y;
					velocity.y = 0;
					if(velocity.x == 0) isMoving = false;
				}
			}
			else if(velocity.y < 0)
			{
				if(currentPos.y + velocity.y * TimeEx.UpdateDeltaTime > targetPos.y)
					currentPos.y += velocity.y * TimeEx.UpdateDeltaTime;
				else
				{
					currentPos.y = targetPos.y;
					velocity.y = 0;
					if(velocity.x == 0) isMoving = false;
				}
			}
		}
	}
}
