/// <summary>
/// Equippable vehicle item with all behaviour inherited from CItem unchanged.
/// </summary>
public class VehicleItem : CItem {
}
