/*
 * Base for history entries: each replays itself through Restore and reports matches through
 * Equals.
 */
using UnityEngine;
using Net = NetworkEx;

public abstract class Command {
    public CommandAction action;
    public abstract Command Restore(HistoryAction p_action, ref int pendingResponses);
    public abstract bool Equals(Command p_command);
}
