/*
 * Records map edits as lists of BrushData snapshots (resource name, hints, world transform, scale,
 * layer mask) so they can be undone and redone. A command's action decides how Restore replays the
 * steps. Set and Erase treat every step the same way, in opposite directions. Replace holds
 * exactly two steps, the old item and then the new one, and swaps between them. Each Map.Set or
 * Map.Erase that Restore issues raises the caller's pendingResponses, and History then ignores
 * that many later Do calls.
 */
using UnityEngine;
using System.Collections.Generic;
using Net = NetworkEx;

public class BrushData
{
    public string resourceName;
    public string hints;
    public Vector3 position;
    public Quaternion rotation;
    public float scale;
    public int layerMask;

    public BrushData(string p_resourceName, string p_hints, Vector3 p_position, Quaternion p_rotation, float p_scale, int p_layerMask)
    {
        // Removes Unity's "(Clone)" suffix so the stored name can be passed to AtmoResources.Get
        // on restore; for example "Tree(Clone)" becomes "Tree".
        resourceName = p_resourceName.Replace ("(Clone)", string.Empty);
        hints = p_hints;
        position = p_position;
        rotation = p_rotation;
        scale = p_scale;
        layerMask = p_layerMask;
    }
}

public class BrushCommand : Command {

    public List<BrushData> steps = new List<BrushData>();

    public BrushCommand(CommandAction p_action){
        this.action = p_action;
    }

    public BrushCommand(Component[] items, CommandAction p_action){

        this.action = p_action;

        // The typed foreach casts each element to MapItem, so every component passed in must be
        // one; this path stores the GameObject name rather than ResourceName.
        foreach (MapItem mi in items) {
            steps.Add (new BrushData (mi.name, mi.gameObject.GetHintsData (true), mi.WorldPosition, mi.WorldRotation, mi.Scale, mi.LayerMask));
        }
    }

    public BrushCommand(MapItem item, CommandAction p_action)
    {
        this.action = p_action;

        steps.Add (new BrushData (item.ResourceName, item.Hints, item.WorldPosition, item.WorldRotation, item.Scale, item.LayerMask));
    }

    public BrushCommand(BrushData[] items, CommandAction p_action)
    {
        this.action = p_action;

        steps.AddRange (items);
    }

    public BrushCommand(BrushData item, CommandAction p_action)
    {
        this.action = p_action;

        steps.Add (item);
    }

    /// <summary>
    /// Without an old item this is a plain Set of the new item. With one it becomes Replace, and
    /// the order matters: index 0 is the old item and index 1 the new, which Restore relies on.
    /// </summary>
    public BrushCommand(MapItem oldItem, MapItem newItem){

        this.action = CommandAction.Set;

        if (oldItem) {
            action = CommandAction.Replace;
            steps.Add (new BrushData (oldItem.ResourceName, oldItem.Hints, oldItem.WorldPosition, oldItem.WorldRotation, oldItem.Scale, oldItem.LayerMask));
        }

        steps.Add (new BrushData (newItem.ResourceName, newItem.Hints, newItem.WorldPosition, newItem.WorldRotation, newItem.Scale, newItem.LayerMask));
    }

    #region implemented abstract members of Command

    /// <summary>
    /// A match needs any pair of steps with equal position and layer mask; resource, rotation and
    /// scale are ignored. The argument is cast to BrushCommand, and empty step lists never match.
    /// </summary>
    public override bool Equals(Command a)
    {
        BrushCommand c = (BrushCommand)a;

        foreach (BrushData stepC in c.steps) {
            foreach (BrushData stepT in steps) {
                if(stepT.position == stepC.position && stepT.layerMask == stepC.layerMask){
                    return true;
                }
            }
        }

        return false;
    }

    public override Command Restore(HistoryAction p_action, ref int pendingResponses){
    
        if (action == CommandAction.Set || action == CommandAction.Erase) {
            foreach (BrushData step in steps) {
                // For Set, Redo re-places every step and Undo erases it; Erase does the reverse.
                // The counter rises before the resource lookup, so a missing resource still
                // counts.
                if ((action == CommandAction.Set && p_action == HistoryAction.Redo) || (action == CommandAction.Erase && p_action == HistoryAction.Undo)) {
                    pendingResponses ++;
                    GameObject go = AtmoResources.Get (step.resourceName);
                    if (go) {
                        Map.Set (go, step.position, step.rotation, step.scale, step.hints);
                    } else {
                        DebugEx.LogWarning ("History: Trying to set a null GameObject");
                    }
                } else if ((action == CommandAction.Erase && p_action == HistoryAction.Redo) || (action == CommandAction.Set && p_action == HistoryAction.Undo)) {
                    pendingResponses ++;
                    Map.Erase (step.position, step.rotation, step.layerMask);
                }
            }
        } else if (action == CommandAction.Replace) {

            // Undo erases the new item (index 1) and sets back the old one (index 0); Redo does
            // the opposite.
            int eraseIndex = (p_action == HistoryAction.Undo) ? 1 : 0;
            int setIndex = (p_action == HistoryAction.Undo) ? 0 : 1;

            pendingResponses ++;
            Map.Erase (steps [eraseIndex].position, steps [eraseIndex].rotation, steps [eraseIndex].layerMask);

            pendingResponses ++;
            GameObject go = AtmoResources.Get (steps [setIndex].resourceName);
            if (go) {
                Map.Set (go, steps [setIndex].position, steps [setIndex].rotation, steps [setIndex].scale, steps [setIndex].hints);
            } else {
                DebugEx.LogWarning ("History: Trying to set a null GameObject");
            }
        }

        // Returns itself so History can push the same command onto the opposite list.
        return this;
    }

    #endregion
}
