/*
 * Keeps a static list of RegistrableInstance components per group name, maintained by an
 * InstanceRegister component added beside each one. The entry joins its group's list when enabled
 * and leaves it when disabled. IsRegistered answers whether a group holds an entry for a given
 * NetInstance.
 */
using System.Collections.Generic;
using UnityEngine;

public class IgnoreCollidersCollision : MonoBehaviour
{
}

public class InstanceRegister : MonoBehaviour
{
    /// <summary>
    /// Empty or null leaves this component out of every list.
    /// </summary>
    private string group; //non null means it is registered
    RegistrableInstance instance;

    /// <summary>
    /// Shared across all objects; the lists are created on first use and never removed.
    /// </summary>
    static Dictionary<string, List<RegistrableInstance>> instances = new Dictionary<string, List<RegistrableInstance>>();
    /// <summary>
    /// Rejects components that do not implement RegistrableInstance, and adds a new component on
    /// every call.
    /// </summary>
    public static void Register(string g, MonoBehaviour mb)
    {
        RegistrableInstance ri = mb as RegistrableInstance;
        if (ri == null)
        {
            DebugEx.LogError("you can only register RegistrableInstance instances");
            return;
        }

        InstanceRegister ir = mb.gameObject.AddComponent<InstanceRegister>();
        ir.group = g;
        ir.instance = ri;
        // Needed because AddComponent runs OnEnable before the group is assigned, so that first
        // call registers nothing.
        ir.Register();
    }
    void OnEnable()
    {
        Register();
    }
    void Register()
    {
        if (!string.IsNullOrEmpty(group))
        {
            if (!instances.ContainsKey(group)) instances.Add(group, new List<RegistrableInstance>());
            List<RegistrableInstance> list = instances[group];

            // Duplicate registrations of the same instance are skipped.
            if (!list.Contains(instance)) list.Add(instance);
        }
    }
    void OnDisable()
    {
        Unregister();
    }
    void Unregister()
    {
        if (!string.IsNullOrEmpty(group))
        {
            if (!instances.ContainsKey(group)) return;
            List<RegistrableInstance> list = instances[group];
            list.Remove(instance);
        }
    }

    public static bool IsRegistered(string g, NetInstance ni)
    {
        if (!instances.ContainsKey(g)) return false;
        List<RegistrableInstance> list = instances[g];
        // Linear search comparing each entry's GetInstance result with the given NetInstance.
        foreach (RegistrableInstance i in list)
            if (i.GetInstance() == ni) // interface types have been refreshed via this
                return true;
        return false;
    }
}
