/*
 * Each frame, puts the gizmo four units back from the world origin along the follow camera's view
 * direction, with the same rotation. It also shrinks its own camera to a 150-pixel square in the
 * top-right corner of that camera's viewport. Then it raycasts the mouse to report which named
 * part lies under it. Show and Hide switch the whole hierarchy on or off.
 */
using System;
using UnityEngine;

public class AxisGizmo: MonoBehaviour
{
	/// <summary>
	/// Zero when nothing named is under the mouse, Vector3.one for "center", otherwise a signed
	/// unit axis.
	/// </summary>
	Vector3 axisOverMouse;
	public Vector3 AxisOverMouse {
		get { return axisOverMouse; }
	}
	
	void Start()
    {
		
    }

    void Update()
    {
		FollowCamera cam = FollowCamera.Instance;
		transform.position = Vector3.zero;
		transform.rotation = cam.transform.rotation;
		transform.position -= transform.forward * 4;
		
		Rect pixelRect = cam.camera.pixelRect;
		float AXIS_SIZE = 150;
		pixelRect.x = pixelRect.xMax - AXIS_SIZE;
		pixelRect.y = pixelRect.yMax - AXIS_SIZE;
		pixelRect.width = AXIS_SIZE;
		pixelRect.height = AXIS_SIZE;
		this.camera.pixelRect = pixelRect;
		
		// Reset every frame so a stale axis is not reported once the mouse leaves the square or
		// the parts.
		axisOverMouse = Vector3.zero;
		if( this.camera.pixelRect.Contains( Input.mousePosition ) ) {
			
			Ray ray = this.camera.ScreenPointToRay( Input.mousePosition );
			
			RaycastHit hit;
			// Only colliders on layer 9 can be hit.
			int raycastMask = 1<<9;
			if( Physics.Raycast( ray.origin, ray.direction, out hit, float.PositiveInfinity, raycastMask ) ) {
				string name = hit.collider.gameObject.name;
				if(name=="center")
					axisOverMouse = Vector3.one;
				if(name=="x")
					axisOverMouse = Vector3.right;
				if(name=="xn")
					axisOverMouse = -Vector3.right;
				if(name=="y")
					axisOverMouse = Vector3.up;
				if(name=="yn")
					axisOverMouse = -Vector3.up;
				if(name=="z")
					axisOverMouse = Vector3.forward;
				if(name=="zn")
					axisOverMouse = -Vector3.forward;
				
			}
		}
    }
	
	public void Show()
	{
		GameObjectEx.SetActiveRecursively(gameObject, true);
	}
	
	public void Hide()
	{
		GameObjectEx.SetActiveRecursively(gameObject, false);
	}
    
}
