/*
 * Switches the particle emitters under its parent on or off when a LODTrigger sends it LOD
 * messages. A static count of active items is kept, capped at LODTrigger.MAX_ACTIVATED_LOD_ITEMS.
 */
using UnityEngine;

public class LODItem : MonoBehaviour
{
    public static int ACTIVATED_LOD_ITEMS;
    public bool isActive = true;
       
    void Awake()
    {
        // The item goes on the LODTrigger layer with a trigger sphere so a LODTrigger's trigger
        // callbacks can reach it.
        gameObject.layer = LayerMask.NameToLayer("LODTrigger");  
        SphereCollider c = gameObject.AddComponent(typeof(SphereCollider)) as SphereCollider;
        if (c) c.isTrigger = true;
    }

    void Restore()
    {
        // Forces the item off even if it is already inactive, decrementing the count, which is
        // floored at 0.
        LOD(true, true);
    }
    
    public void LOD(bool lod)
    {
        LOD(lod, false);
    }

    public void LOD(bool lod, bool forceLOD)
    {
        if (lod || forceLOD)
        {
            if (isActive || forceLOD)
            {                
                ACTIVATED_LOD_ITEMS = Mathf.Max(ACTIVATED_LOD_ITEMS - 1, 0);
                SetActiveLODComponents(false);
                isActive = false;
            }
        }
        else
        {            
            // Turning on is refused once the cap is reached, so further items stay off until
            // others switch off.
            if (!isActive && ACTIVATED_LOD_ITEMS < LODTrigger.MAX_ACTIVATED_LOD_ITEMS)
            {
                ACTIVATED_LOD_ITEMS = Mathf.Min(ACTIVATED_LOD_ITEMS + 1, LODTrigger.MAX_ACTIVATED_LOD_ITEMS);
                SetActiveLODComponents(true);                
                isActive = true;
            }
        }
    }

    void SetActiveLODComponents(bool active)
    {
        // disable particle emitters
        Transform t = transform.parent;
        foreach (ParticleEmitter pe in t.GetComponentsInChildren<ParticleEmitter>(false))
            pe.emit = active;
    }

    
}
