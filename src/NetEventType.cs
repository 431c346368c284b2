/// <summary>
/// Names of networked game events covering flags, lead changes, match outcomes and goals.
/// </summary>
public enum NetEventType
{
    flag_captured,
    flag_recovered,
    flag_taken,
    lead_taken,
    multiplayer_lost,
    multiplayer_win,
    multiplayer_end,
    goal_scored,
    own_goal_scored,
}
