/*
 * Activates either one disruptor or a spread of decoy objects, chosen by the static DISRUPTOR
 * flag, and starts the reload in both cases.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Describes one decoy launch. The angles are Euler degrees applied on top of the character's
/// rotation, distance and velocity act along the resulting forward, and time is added to the world
/// time to give the decoy's timeToDestroy.
/// </summary>
[System.Serializable]   
public class DecoyData
{
    public float angleY = 0;
    public float angleX = 45;
    public float distance = 1;  
    public float velocity = 100;    
    public float time = 5;
}

public class ActivableDecoy : ActivableTimedItem
{
    /// <summary>
    /// Because this is true, only the disruptor branch runs, and the decoys list is read only in
    /// the other branch.
    /// </summary>
    static bool DISRUPTOR = true;

    public List<DecoyData> decoys = new List<DecoyData>();

    static string resourceNameDecoy = "decoy";
    static string resourceNameDisruptor = "disruptor";
    
    protected override bool DoActivationInternal(Customizer c)
    {
        Rigidbody rb = c.rigidbody;

        if (DISRUPTOR)
        {
            GameObject go = Net.Instantiate(resourceNameDisruptor, c.transform.position, c.transform.rotation);
            Disruptor disruptor = go.GetComponent<Disruptor>();
            if (disruptor)
            {
                disruptor.duration = duration;
                disruptor.targetInstance = NetInstance.FindInParents(c.gameObject);
                // The disruptor is registered under "Decoy", which is the key IsActiveOn checks
                // for the character's NetInstance.
                InstanceRegister.Register("Decoy", disruptor);
            }
        }
        else
        {

            foreach (DecoyData d in decoys)
            {
                Quaternion localRotation = c.transform.rotation * Quaternion.Euler(d.angleX, d.angleY, 0);

                Vector3 localPosition = c.transform.position + localRotation * Vector3.forward * d.distance;


                // Get velocities
                Vector3 velocity = Vector3.zero;

                // A decoy inherits the character's velocity plus its launch speed, and starts at
                // rest when the character has no rigidbody.
                if (rb)
                    velocity = rb.velocity + localRotation * Vector3.forward * d.velocity;

                GameObject go = Net.Instantiate(resourceNameDecoy, localPosition, localRotation, velocity);


                Decoy decoy = go.GetComponent<Decoy>();
                if (decoy)
                {
                    decoy.timeToDestroy = Map.WorldTime + d.time;                    
                }
            }
        }

        ActivateTimer();        
        return true;
    }

    public override bool IsActiveOn(GameObject go)
    {
        return InstanceRegister.IsRegistered("Decoy", NetInstance.FindInParents(go));
    }
}
