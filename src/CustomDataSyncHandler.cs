/// <summary>
/// Callback that receives a BitStreamEx with its NetworkMessageInfoEx for custom data sync.
/// </summary>
public delegate void CustomDataSyncHandler (BitStreamEx stream, NetworkMessageInfoEx info);
