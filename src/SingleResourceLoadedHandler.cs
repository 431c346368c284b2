/// <summary>
/// Void callback signature that takes the name of one loaded resource as a string.
/// </summary>
public delegate void SingleResourceLoadedHandler(string resourceName);
