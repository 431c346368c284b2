using System;

/// <summary>
/// Type of CameraItem's "Camera Waypoints" property. It holds nothing: the waypoints are map items
/// placed with the waypoint brush, and the property only shows the button that starts that brush
/// (BaseProp.DOGUICameraWaypoints). A map gives it no value back (FieldBase.LoadObject).
/// </summary>
[Serializable]
public class CameraWaypoint
{
}
