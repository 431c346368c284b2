/// <summary>
/// Selectable networking backends, numbered 0 to 3, with None as the last value.
/// </summary>
public enum NetType
{
    Unity,
    Photon,
    Electroserver,
    None
}
