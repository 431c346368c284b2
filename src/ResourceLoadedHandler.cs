/// <summary>
/// Parameterless void callback signature for a resource-loaded notification.
/// </summary>
public delegate void ResourceLoadedHandler();
