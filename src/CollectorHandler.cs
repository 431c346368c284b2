/// <summary>
/// Callback that takes a string array rather than CollectDataHandler's List.
/// </summary>
public delegate void CollectorHandler (string[] stringValues);
