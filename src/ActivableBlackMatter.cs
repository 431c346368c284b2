/*
 * Spawns a named networked object at an offset in front of the character, pulled back to the first
 * wall in the way. Every Explodable in the spawned object, including inactive ones, gets the
 * character's NetInstance as owner.
 */
using UnityEngine;

public class ActivableBlackMatter : ActivableTimedItem
{    
    public string resourceName;
    public Vector3 startPosition = new Vector3(0,1,5);
    
    protected override bool DoActivationInternal(Customizer c)
    {        
        // With the default offset (0,1,5) the start is one unit up and five forward in the
        // character's local space, so the ray length is about 5.1.
        Vector3 start = c.transform.TransformPoint(startPosition);          
        Vector3 d = start - c.transform.position;
        float magnitude = d.magnitude;
        // An offset shorter than 0.1 units gives no usable direction, so activation is cancelled.
        if (magnitude < 0.1f)
            return false;
        
        Vector3 direction = d / magnitude;

        // Avoid facing a wall
        RaycastHit hit;
        if (RaycastHitEx.RaycastNonTrigger(c.transform.position, direction, out hit, magnitude, c.collider))
        {
            start = hit.point;
        }

        GameObject go = Net.Instantiate(resourceName, start, c.transform.rotation);
        if (go)
        {
            NetInstance owner = NetInstance.FindInParents(c.gameObject);
            if (owner)
            {
                foreach (Explodable e in go.GetComponentsInChildren<Explodable>(true))
                    e.owner = owner;
            }
            else
                DebugEx.LogError("NetInstance not found while trying to set owner of the black matter");

            ActivateTimer();
            return true;
        }
        return false;
    }
}
