/*
 * Spawns the named resource at startPosition in the character's local space and starts the reload.
 * When the spawned object has a Lightning component, it makes the character's NetInstance that
 * component's owner.
 */
using UnityEngine;

public class ActivableRay : ActivableTimedItem
{
    public string resourceName;
    public Vector3 startPosition = Vector3.zero;

    protected override bool DoActivationInternal(Customizer c)
    {
        GameObject go = Net.Instantiate(resourceName, c.transform.TransformPoint(startPosition), c.transform.rotation);
        if (go)
        {
            ActivateTimer();
            Lightning li = go.GetComponent<Lightning>();
            if (li)
            {
                li.SetOwner(NetInstance.FindInParents(c.gameObject));
            }
            return true;
        }
        return false;
    }
}
