/// <summary>
/// Callback signature that receives an array of NetHit.Result entries and returns nothing.
/// </summary>
public delegate void NetHitHandler(NetHit.Result[] viewIDs);
