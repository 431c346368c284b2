/*
 * Spawns count networked firestars at a named bone of the character, or at the character itself
 * when the bone is missing, and plays a sound. Each star gets the character's NetInstance as both
 * owner and target and is registered under "Firestar" for IsActiveOn.
 */
using UnityEngine;

public class ActivableFirestarter : ActivableTimedItem
{   
    public int count;
    public float damage;
    public float impulse;
    public string spawnBoneName = string.Empty;
    
    [System.Serializable]
    public class FirestarData
    {
        public float damage;
        public float impulse;
        public float duration;
    }

    protected override bool DoActivationInternal(Customizer c)
    {
        NetInstance netInstance = NetInstance.FindInParents(c.gameObject);
        if (netInstance == null)
        {            
            DebugEx.LogError("Firestarter cannot find my NetInstance: " + this.name, this);
            return false;
        }

        // A zero or negative count cancels activation before any sound plays or anything spawns.
        if (count <= 0)
        {
            DebugEx.LogError("No fires to spawn. " + this.name, this);
            return false;
        }

        Vector3 pos = c.transform.position;
        Quaternion rot = c.transform.rotation;

        // If the bone is not found, the spawn falls back to the character's own position and
        // rotation and an error is logged.
        Transform b = c.transform.FindInChildren(spawnBoneName);
        if (b)
        {
            pos = b.position;
            rot = b.rotation;
        }else
            DebugEx.LogError("ActivableFirestarter: bone not found: " + this.spawnBoneName);


        Net.PlaySound(c.audio, Sounds.Ingame.sfx.firestar, true);

        for (int i = 0; i < count; i++)
        {
            GameObject go = Net.Instantiate("firestar", pos, rot);
            if (go)
            {
                Firestar firestar = go.GetComponent<Firestar>();
                if (firestar)
                {
                    firestar.owner = netInstance;
                    firestar.target = netInstance;
                    firestar.damage = this.damage;
                    firestar.impulse = this.impulse;
                    // Star durations are staggered by one each, so duration 5 with count 3 gives
                    // the stars 5, 6 and 7.
                    firestar.duration = this.duration + i;                    

                    InstanceRegister.Register("Firestar", firestar);
                }
                else
                {                   
                    DebugEx.LogError("firestar without Firestar: " + go.name, go);
                }
            }
        }

        // The reload starts even if some spawns failed, because only a missing NetInstance or an
        // empty count cancels activation.
        ActivateTimer(); 
        return true;
    }

    public override bool IsActiveOn(GameObject go)
    {
        return InstanceRegister.IsRegistered("Firestar", NetInstance.FindInParents(go));
    }
}
