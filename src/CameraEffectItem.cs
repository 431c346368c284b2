/*
 * Camera effect prop that finds the first CameraEffectHandler component beside it on Start. Each
 * frame it registers itself with FollowCamera while it should show: in design mode while the
 * properties popup is open with the map item containing it selected, or in game while its trigger
 * is on. Rendering is forwarded to the handler only while itemActive is set and a handler was
 * found.
 */
using UnityEngine;

public class CameraEffectItem : AmbientItem
{
	private MonoBehaviour handlerMB = null;
	private CameraEffectHandler handler = null;

	public CameraEffectHandler Handler 
	{
		get { return handler; }
	}

	public bool HandlerEnabled
	{
		get 
		{
			return (handlerMB != null && handlerMB.enabled);
		}
	}

	public void Start()
	{
		Component[] components = GetComponents<Component>();
		foreach (Component co in components) {
			// Takes the first matching component and stops searching.
			if (co is CameraEffectHandler) {
				handler = (CameraEffectHandler) co;
				handlerMB = co as MonoBehaviour;
				break;
			}
		}
		
		if (handler == null) {
			DebugEx.LogError("CameraEffectHanlder not found on: " + name);
		}
	}

	private void OnDisable()
	{
		// Unregisters so a disabled item leaves no effect registered.
		FollowCamera.RegisterEffect(this, false);
	}

	protected override void Update() {
		
		base.Update();

		if (Design.IsActive && GridMouse.PropertiesPopup && 
		    (GridMouse.LastSelectedMapItem == MapItem.FindInParents(gameObject))) {
			FollowCamera.RegisterEffect(this, true);
		}
		else if (Ingame.IsActive && activateTrigger.On) {
			FollowCamera.RegisterEffect(this, true);
		}
		else {
			FollowCamera.RegisterEffect(this, false);
		}
	}

	#region Camera Effect Methods
	private void OnRenderImageEvent(RenderTexture source, RenderTexture destination)
	{
		if (itemActive && handler != null) {
			handler.OnRenderImage(source, destination);
		}
	}
	#endregion

}
