/*
 * Starts a dance frenzy around the character. It needs a NetInstance and at least one owned dance
 * animation. It then spawns a networked "danceFrenzy" object, passes it the radius, duration and
 * target, and registers it under "Dance" for IsActiveOn.
 */
using UnityEngine;
using System.Collections.Generic;

public class ActivableDanceFrenzy : ActivableTimedItem {
    
    public float affectRadius = 5;
        
    protected override bool DoActivationInternal(Customizer c)
    {
        NetInstance netInstance = NetInstance.FindInParents(c.gameObject);
        if (!netInstance)
        {                        
            DebugEx.LogError("NetInstance not found on " + name, this);
            return false;
        }

        List<AnimationData> danceAnimations = c.OwnedDanceAnimations;
        // A character with no dance animations gets on-screen feedback instead, and the reload
        // does not start.
        if (danceAnimations == null || danceAnimations.Count == 0)
        {            
            GameHUD.StartVisualFeedback("You don't know how to dance");
            return false;
        }

        GameObject go = Net.Instantiate("danceFrenzy", c.transform.position, c.transform.rotation);
        if (go)
        {   
            DanceFrenzy df = go.GetComponent<DanceFrenzy>();
            if (df)
            {
                df.affectRadius = this.affectRadius;
                df.duration = this.duration;
                df.targetInstance = netInstance;
                InstanceRegister.Register("Dance", df);                
            }
            else
                DebugEx.LogError("DanceFrenzy not found on " + go.name, go);

            // The reload starts even when the spawned object lacks a DanceFrenzy, so the ability
            // is spent but never registered as active.
            ActivateTimer();                        
            return true;
        }
        return false;
    }

    public override bool IsActiveOn(GameObject go)
    {
        return InstanceRegister.IsRegistered("Dance", NetInstance.FindInParents(go));
    }    
}
