/*
 * Keeps one scene object as the shared parent of spawned particle objects so they can be reset
 * together. Awake records the instance, Add moves objects under it, and Restore broadcasts a
 * Restore message through its hierarchy and then destroys each child through Net.Destroy.
 */
using System.Collections.Generic;
using UnityEngine;

public class Particles : MonoBehaviour
{
    private static Particles instance;
    public static Particles Instance
    {
        get { return instance; }
    }
    
    void Awake()
    {
        instance = this;
    }
    
    public static void Restore()
    {
        if (instance == null)
        {
            DebugEx.LogWarning("Trying to restore particles, but it was not awakened yet.");
            return;
        }
        instance.BroadcastMessage("Restore", SendMessageOptions.DontRequireReceiver);
        
        // Children are gathered into a list first, so the destroying loop does not run while the
        // transform's children are being enumerated.
        List<GameObject> toDestroy = new List<GameObject>();
        foreach(Transform child in instance.transform)
        {
            toDestroy.Add(child.gameObject);
        }
        foreach (GameObject go in toDestroy)
        {
            Net.Destroy(go);
        }
    }
    
    public static void Add(GameObject go)
    {
        if (instance == null)
        {
            DebugEx.LogError("Cannot add to particles root because it was not awakened yet: " + go.name);
            return;
        }
        // A destroyed or null object is skipped without an error.
        if (go)
        {
            go.transform.parent = instance.transform;
        }
    }
}
