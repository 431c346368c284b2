/*
 * Holds a synced owner reference; the copy that isMine destroys the object through Net as soon as
 * that owner is null.
 */
using UnityEngine;

public class RopeEndPoint : MonoBehaviourEx
{
    // CONFIG
	public NetInstance owner;
    
	public void Awake()
    {
        Net.EnsureObserverdByReliable(this);
    }
    
    public override void OnSerializeNetworkViewEx (BitStreamEx stream, NetworkMessageInfoEx info)
    {
        stream.Serialize(ref owner);
    }
    
    void Update()
    {
        if(owner == null && isMine)
        {
            Net.Destroy(gameObject);
            return;
        }
    }
}
