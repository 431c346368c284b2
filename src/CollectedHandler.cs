/// <summary>
/// Callback that reports a boolean outcome together with the Collector it concerns.
/// </summary>
public delegate void CollectedHandler (bool value, Collector collector);
