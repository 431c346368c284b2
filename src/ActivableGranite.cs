/*
 * Spawns a networked "granite" object at the character and makes the character's NetInstance its
 * protected instance. Activation fails when there is no NetInstance.
 */
using UnityEngine;

public class ActivableGranite : ActivableTimedItem {
    protected override bool DoActivationInternal(Customizer c)
    {
        NetInstance netInstance = NetInstance.FindInParents(c.gameObject);
        if (!netInstance)
        {          
            DebugEx.LogError("NetInstance not found on " + this.name, this);
            return false;
        }

        GameObject go = Net.Instantiate("granite", c.transform.position, c.transform.rotation);
        if (go)
        {
            Granite granite = go.GetComponent<Granite>();
            if (granite)
            {
                granite.protectedInstance = netInstance;
            }
            else
                DebugEx.LogError("Granite not found on " + go.name, go);

            // The reload still starts when the Granite component is missing, with only an error
            // logged.
            ActivateTimer();            
            return true;
        }
        return false;
    }
}
