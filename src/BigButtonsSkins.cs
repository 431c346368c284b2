/*
 * Holds GUIStyle references for large menu, session and mode buttons and shares them through a
 * static Instance. The first BigButtonsSkins to run Awake is kept, and any later one logs an error
 * and is never returned. Instance is null until that first Awake has run.
 */
using UnityEngine;


public class BigButtonsSkins : Skin
{
    public GUIStyle AllSessions;
    public GUIStyle Back;
    public GUIStyle BigRedCarpet;
    public GUIStyle Character;
    public GUIStyle CharacterGray;
    public GUIStyle Checkpoint;
    public GUIStyle CheckpointGray;
    public GUIStyle CheckOut;
    public GUIStyle CreateSession;
    public GUIStyle Design;
    public GUIStyle Download;
    public GUIStyle Exit;
    public GUIStyle FacebookConnect;
    public GUIStyle FriendPlay;
    public GUIStyle Fullscreen;
    public GUIStyle HostMenu;
    public GUIStyle Join;
    public GUIStyle Leave;
    public GUIStyle MakeLotd;
    public GUIStyle Market;
    public GUIStyle Options;
    public GUIStyle Play;
    public GUIStyle PlayComp;
    public GUIStyle PlayCoop;
    public GUIStyle PlaySolo;
    public GUIStyle QuickPlay;
    public GUIStyle Restart;
    public GUIStyle RewardXP;
    public GUIStyle Snapshot;
    public GUIStyle SnapshotGray;
    public GUIStyle Spectate;
    public GUIStyle Store;
    public GUIStyle SwitchTeams;
    public GUIStyle Tutorial;
    public GUIStyle Windowed;

    //Singleton
    private static BigButtonsSkins instance;
    public static BigButtonsSkins Instance { get { return instance; } }

    private void Awake()
    {
        if (instance != null)
        {
            DebugEx.LogError("instance of BigButtonsSkins already exists");
            // Returning here leaves the first instance in place. The duplicate component itself is
            // not removed.
            return;
        }
        instance = this;
    }
}
