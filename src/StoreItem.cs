/*
 * A store resource that is locked when the base says so, or when it has a positive Duration while
 * any store item is unexpired. AllStoreItemsExpired is true when no store items exist.
 */
using UnityEngine;

[AddComponentMenu ("Store/StoreItem")]
public class StoreItem : CResource
{
	public StoreCategory category;
	
	public static bool AllStoreItemsExpired {
		get {
			foreach( StoreItem storeItem in AtmoResources.GetStoreItems() ) {
				if( !storeItem.IsExpired )
					return false;
			}
			return true;
		}
	}
	
	public override bool IsLocked {
		get {
			return base.IsLocked || ((Duration>0) && !AllStoreItemsExpired);
		}
	}
    
}
