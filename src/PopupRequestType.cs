/// <summary>
/// Popup kinds that may be requested, with none as the zero default.
/// </summary>
public enum PopupRequestType
{
	none,
	characterCustomization,
	marketPlace,
}
