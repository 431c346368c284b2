using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Process-wide undo and redo stacks, held in static fields so every caller shares one history.
/// Clear empties both.
/// </summary>
public class History {

    const int MAX_HISTORY = 1000;

    #region History List

    private static List<Command> undoList = new List<Command>();
    private static List<Command> redoList = new List<Command>();

    #endregion

    /// <summary>
    /// Counts map changes issued by Restore whose echo will come back through Do. Those echoes are
    /// swallowed so that replaying history is not recorded as a new edit.
    /// </summary>
    private static int pendingResponses = 0;

    #region Public Methods

    public static void Do( Command c, HistoryType historyType)
    {
        // If the map is busy do nothing.
        if( Map.IsBusy){
            return;
        }

        // If the history type is none, return.
        if( historyType == HistoryType.ignore ){
            return;
        }

        // If the history type is invalidate, get this command from
        // the history and remove it.
        if( historyType == HistoryType.invalidate ){
            Invalidate(c);
            return;
        }

        // If we have some response to ignore, do nothing.
        if( pendingResponses > 0 ){
            pendingResponses --;
            return;
        }

        // If we have reached the maximum list size, remove the oldest commands.
        if( undoList.Count >= MAX_HISTORY ){
            int count = 0;
            do{
                if( undoList[0].action == CommandAction.MultiCommand ){
                    count ++;
                }
                undoList.RemoveAt(0);
            }while(undoList.Count > 0 && count % 2 == 1);
        }

        // Add this command to the history and clear the redo list.
        undoList.Add(c);
        // A new edit makes the redone future unreachable.
        redoList.Clear();
    }

    public static void Undo()
    {
        // If the map is busy do nothing.
        if( Map.IsBusy){
            return;
        }

        // If we can undo.
        if( undoList.Count > 0 ){

            int count = 0;

            // Pops until the markers pair up, so a bracketed group is undone in one step. A plain
            // command, with no marker, is popped alone.
            do{

                // Get the command to undo and pop it from the undoList.
                Command c = undoList[undoList.Count - 1];
                undoList.RemoveAt(undoList.Count - 1);

                // Restore it and add it to the redoList.
                redoList.Add(c.Restore(HistoryAction.Undo, ref pendingResponses));

                if(c.action == CommandAction.MultiCommand){
                    count ++;
                }
            }while(undoList.Count > 0 && count % 2 == 1);
        }
    }

    public static void Redo()
    {
        // If the map is busy do nothing.
        if( Map.IsBusy){
            return;
        }

        // If we can redo.
        if( redoList.Count > 0 ){

            int count = 0;

            do{

                // Get the command to redo and pop it from the redoList.
                Command c = redoList[redoList.Count - 1];
                redoList.RemoveAt(redoList.Count - 1);

                // Restore it and add it to the undoList.
                undoList.Add(c.Restore(HistoryAction.Redo, ref pendingResponses));

                if(c.action == CommandAction.MultiCommand){
                    count ++;
                }
            }while(redoList.Count > 0 && count % 2 == 1);
        }
    }

    public static void Update(MapItem mi)
    {
        // If the map is busy do nothing.
        if( Map.IsBusy){
            return;
        }

        if( mi == null ){
            DebugEx.LogWarning ("Trying to update history with a null map item");
            return;
        }

        Update(mi.ResourceName, mi.WorldPosition, mi.Hints);
    }

    public static void Update(string resourceName, Vector3 position, string hints)
    {
        if( undoList.Count > 0 ){
            // Every entry is cast to BrushCommand, and positions must match exactly for hints to
            // be copied.
            foreach (BrushCommand cmd in undoList) {
                foreach (BrushData step in cmd.steps){
                    if(step.resourceName == resourceName && step.position == position){
                        step.hints = hints;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes every command in either list that Equals reports as matching c. For BrushCommand
    /// that means any step with the same position and layer mask.
    /// </summary>
    public static void Invalidate(Command c)
    {
        // Matches are gathered first because removing from a list during foreach throws
        // InvalidOperationException.
        List<Command> toRemove = new List<Command> ();

        foreach (Command command in undoList) {
            if(command.Equals(c)){
                toRemove.Add(command);
            }
        }

        foreach (Command command in toRemove) {
            undoList.Remove (command);
        }

        toRemove.Clear ();

        foreach (Command command in redoList) {
            if(command.Equals(c)){
                toRemove.Add(command);
            }
        }

        foreach (Command command in toRemove) {
            redoList.Remove (command);
        }

        toRemove.Clear ();
    }

    /// <summary>
    /// Clear all the commands.
    /// </summary>
    public static void Clear()
    {
        // Resetting this keeps later local edits from being swallowed as echoes.
        pendingResponses = 0;
        undoList.Clear();
        redoList.Clear();
    }

    #endregion

    #region Auxiliar Methods

    /// <summary>
    /// Edits by the local player are recorded. Anyone else's edit removes overlapping history
    /// instead.
    /// </summary>
    public static HistoryType GetHistoryType(NetworkPlayerEx networkPlayer){
        if(networkPlayer == NetworkEx.player){
            return HistoryType.update;
        }else{
            return HistoryType.invalidate;
        }
    }

    #endregion
}
