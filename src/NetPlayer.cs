/*
 * NetPlayer is the networked record of one connected player: it keeps their lives, score, ammo,
 * keys, kill and flag counts, and spawns and tracks the character they control. Each peer holds a
 * copy of every player, but only the owning copy (IsMine) may change stats; other copies get them
 * through OnSerializeNetworkViewEx in a fixed field order. The local copy is created by CreateMe,
 * stored in the static me and reset by Restore. Its Update then loads lives, tracks UI state and
 * respawns the character through Spawn once the timeout passes. Score and flag captures travel as
 * remote messages, so any peer can award them and the owner applies them. Static helpers find
 * players, sort them, balance teams and cycle the spectator camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class NetPlayer : MonoBehaviourEx
{
    /// <summary>
    /// When true, the next Spawn costs no life and HasLivesLeft stays true. Spawn clears it once
    /// the game state is past NotReady. Restore sets it again, and so does Update when map loading
    /// removes the character. RemoveKill ignores calls while it is set.
    /// </summary>
    [HideInInspector]
    public bool hasFreeSpawn = true;

    /// <summary>
    /// Starts true. When a client is hot and the game mode does not allow hot join, CanSpawn
    /// refuses and INeedToCoolDown reports true. The owner's Update clears it whenever the game
    /// state is NotReady.
    /// </summary>
    private bool isHot = true;

    /// <summary>
    /// Fallback item list that LoadCharItems equips when no saved equipment string is available.
    /// </summary>
    public string[] charItems;
    private string customCharItems;

    public string[] bag;

    /// <summary>
    /// The networked character this player currently controls. Null means no character, which lets
    /// Update spawn a new one after the respawn timeout.
    /// </summary>
    private GameObject lastSpawn;
    private float lastSpawnTime;
    /// <summary>
    /// Created with a plain local Instantiate rather than Net.Instantiate, so it exists only on
    /// this peer; its attachedTo points at lastSpawn.
    /// </summary>
    private Soul lastSoul;

    /// <summary>
    /// The single locally owned NetPlayer. CreateMe sets it and DestroyMe clears it; SaveCharItems
    /// writes through it as well.
    /// </summary>
    private static NetPlayer me;

    /// <summary>
    /// Owner copy sets it to lastSpawn != null at the end of each Update. It is serialized so
    /// remote copies know whether this player has a character.
    /// </summary>
    private bool hasSpawned;

    private string nick;
    private string uid;
    private int lives;
    private int score;
    /// <summary>
    /// Indexed by (int)AmmoType and sized in Awake to Ammunition.Datas.Length. Every peer must
    /// agree on that length, because serialization writes one int per slot.
    /// </summary>
    private int[] ammo;
    private int keys;
    
    private int kills;
    private int flagsCaptured;
    
    private bool foundFinishFlag;
    
    private int defeatedEnemies;
    private int defeatedBosses;

    /// <summary>
    /// Collected bonuses that raise jump and run speed at spawn; the properties clamp them to
    /// 0..99. Unlike most stats they are not serialized.
    /// </summary>
    private float jumpCollected;
    private float runCollected;
    private int jumpCountCollected;
    
    private bool isCarryingFlag;

    /// <summary>
    /// Score gathered toward the next extra life or extra time. AddScoreMessage subtracts whole
    /// multiples of the threshold and keeps the remainder.
    /// </summary>
    private int extraLifeAccum;
    private int extraTimeAccum;
    /// <summary>
    /// stateTime holds the Time.time of the last state change. previousState lets UpdateStateTime
    /// detect that change on both the owner and remote copies.
    /// </summary>
    private NetPlayerState state;
    private NetPlayerState previousState;
    private float stateTime;

    /// <summary>
    /// Map.WorldTime of the last frame a character existed. Respawn waits until WorldTime passes
    /// this by the timeout; 0 means no character yet, which allows an immediate spawn.
    /// </summary>
    private float lastSpawnAliveTime;

    private string debugString;
    
    /// <summary>
    /// Average ping to the first connection, refreshed about every 1.5 s by the owner; the server
    /// copy reports 0.
    /// </summary>
    public int pingTime = 110;

    /// <summary>
    /// -1 when the loading screen is hidden, otherwise LoadingScreen.CurrentProgress. Anything
    /// &gt;= 0 counts as loading for IsLoading and NickOnHUD.
    /// </summary>
    private float loadingProgress;
    
    /// <summary>
    /// Used only while the player has no team; with a team, SpawnFlag reads the team's flag
    /// instead.
    /// </summary>
    private Flag spawnFlag;

    private bool isReady;
    private bool isHost;

    /// <summary>
    /// Set by Restore so the first spawn after a reset skips the respawn timeout; Update clears it
    /// after calling Spawn.
    /// </summary>
    private bool immediateSpawn;

    /// <summary>
    /// False until Rulebook is synchronized and Update has loaded InitialLives. Until then
    /// HasLivesLeft is true and HasLostAllLives is false.
    /// </summary>
    private bool livesInitialized;

    private float nextStreamUpdateTime;

    /// <summary>
    /// Static, so shared by every NetPlayer on the server: automatic team assignment handles at
    /// most one unassigned player per two seconds, across all players.
    /// </summary>
    private static float nextAutoAssignTime;
    private static NetPlayer lastAutoAssignedPlayer;
    /// <summary>
    /// Spawning is blocked while this is above zero; StaticUpdate counts it down and
    /// DisableSpawningForSomeFrames sets it.
    /// </summary>
    private static int disableSpawnFramesLeft;

	private static string playerResourceName = "player";

    /// <summary>
    /// Resource that Spawn uses instead of the requested one when dev mode is on and N is held.
    /// </summary>
    public string debugSpawn = "e_muka_boss";

    public GameObject LastSpawn
    {
        get
        {
            return lastSpawn;
        }
    }

    public GameObject LastSoul
    {
        get
        {
            return lastSoul ? lastSoul.gameObject : null;
        }
    }

    public GameObject LastFollowable
    {
        get
        {
            // Prefers the live character, then the soul, then null. Unity's bool conversion treats
            // destroyed objects as false, so a destroyed character falls through to the soul.
            return LastSpawn ? LastSpawn : LastSoul ? LastSoul : null;
        }
    }

    public bool IsCarryingFlag
    {
        get
        {
            return isCarryingFlag;
        }
    }

    public string DebugString
    {
        get
        {
            return debugString;
        }
    }
    
    public bool IsLoading
    {
        get
        {
            return loadingProgress >= 0;
        }
    }

    /// <summary>
    /// A team-wide spawn flag takes precedence over the player's own; the setter writes both, so
    /// the value survives with or without a team.
    /// </summary>
    public Flag SpawnFlag
    {
        get
        {
            Team team = Team;
            return team != null ? team.SpawnFlag : spawnFlag;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set the spawn flag of a non owned player: "+nick, this);
                return;
            }

            spawnFlag = value;
            Team team = Team;
            if (team)
            {
                team.SpawnFlag = value;
            }
        }
    }

    public bool IsReady
    {
        get
        {
            return isReady;
        }
    }

    public bool IsHost
    {
        get
        {
            return isHost;
        }
    }

    public static bool INeedToCoolDown
    {
        get
        {
            // Same hot-join condition that makes CanSpawn refuse, read from the local player.
            return NetworkEx.isClient && Me && Me.IsHot && !Rulebook.GameModeAllowsHotJoin;
        }
    }

    public bool IsHot
    {
        get
        {
            return isHot;
        }

        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set the player hot of a player that's not mine: "+nick, this);
                return;
            }

            isHot = value;
        }
    }

    public NetPlayerState State
    {
        get
        {
            return state;
        }
    }

    public float StateTime
    {
        get
        {
            return stateTime;
        }
    }

    public bool HasSpawned
    {
        get
        {
            return hasSpawned;
        }
    }

    public static NetPlayer Me
    {
        get
        {
            return me;
        }
    }

    void Awake()
	{
        // Sized here, before any serialization runs, so OnSerializeNetworkViewEx can always loop
        // over the array.
        ammo = new int[Ammunition.Datas.Length];

        // Registers this component with a reliable network view, which is what makes
        // OnSerializeNetworkViewEx get called.
        NetworkViewEx networkView = Net.EnsureObserverdByReliable(this);
        networkView.group = 5;
	}

    void Start()
    {
        // Only the owner fills nick and uid from its login; remote copies receive them through
        // serialization.
        if (!IsMine)
        {
            return;
        }

        nick = Net.LoginName;
        uid = Net.LoginId.ToString();
    }

    /// <summary>
    /// Returns true if the local player already exists. Returns false if the player resource is
    /// unavailable, the instantiation fails, or the prefab has no NetPlayer in its children. On
    /// success it resets all stats through Restore.
    /// </summary>
    public static bool CreateMe()
    {
        if (me)
        {
            DebugEx.LogWarning("Player already created");
            return true;
        }

        if (AtmoResources.Get(playerResourceName, 200, "CreateMe") == null)
        {
            return false;
        }

		GameObject playerFamilyInstance = Net.Instantiate(playerResourceName);
        if (!playerFamilyInstance)
        {
            DebugEx.LogError("Player could not be initialized");
            return false;
        }

		me = playerFamilyInstance.GetComponentInChildren<NetPlayer>();
        if (!me)
        {
            DebugEx.LogError("Player prefab does not have a NetPlayer component");
            return false;
        }

        me.Restore();

        return true;
    }

    /// <summary>
    /// Checked in order: guest or offline mode gives the Customizer guest set, live login gives the
    /// live equipped items, and otherwise the "customCharItems" preference written by SaveCharItems
    /// (empty string if never saved).
    /// </summary>
    public static string CurrentlyEquippedItems
    {
        get
        {
            if (Game.GuestMode || Game.OfflineMode)
            {
                return Customizer.GetGuestItems(true);
            }
            if (Game.LiveLogin)
            {
                return RENSADEXItems.EquippedItems;
            }
            return UnityEngine.PlayerPrefs.GetString("customCharItems", string.Empty);
        }
    }

    /// <summary>
    /// The preference fallback reads the same "customCharItems" key as CurrentlyEquippedItems.
    /// </summary>
    public static string CurrentlyEquippedItemsWithoutWeapons
    {
        get
        {
            if (Game.GuestMode || Game.OfflineMode)
            {
                return Customizer.GetGuestItems(true, true);
            }

            if (Game.LiveLogin)
            {
                return RENSADEXItems.EquippedItemsWithoutWeapons;
            }

            return PlayerPrefs.GetString("customCharItems", string.Empty);
        }
    }

    /// <summary>
    /// Applies the current equipment string to the Customizer on where, or charItems when that
    /// string is empty. If the equipped weapon's name is not in QuickBar.Items, the hands are
    /// emptied, a melee weapon is equipped from the quick bar and the customizer is refreshed.
    /// </summary>
    public void LoadCharItems(GameObject where)
    {
        DebugEx.Log("LOAD CHAR ITEMS!!");
        if (where == null)
        {
            DebugEx.LogWarning("Cannot load char items on null GO", this);
            return;
        }

        customCharItems = CurrentlyEquippedItems;
        Customizer customizer = where.GetComponent<Customizer>();
        if ((bool)customizer)
        {
            if (customCharItems != string.Empty)
            {
                DebugEx.Log("SetResources: " + customCharItems);
                customizer.SetResources(customCharItems);
            }
            else
            {
                customizer.Equip(charItems);
            }
            
            if ((bool)customizer.CurrentWeapon && Array.IndexOf(QuickBar.Items, customizer.CurrentWeapon.name) < 0)
            {
                customizer.UnequipHands();
                QuickBar.Equip(customizer, true, true, false, true, CharCategory.meleeWeapon);
                customizer.Refresh(true);
            }
        }
    }
    
    /// <summary>
    /// Reads the resource string from the character's Customizer and stores it on me. With live
    /// login it uploads only when items were added or removed, and sets
    /// Customization.uploadingItems until a callback answers. Otherwise it saves to PlayerPrefs,
    /// where CurrentlyEquippedItems reads it back.
    /// </summary>
    public void SaveCharItems()
    {
        DebugEx.Log("SAVE CHAR ITEMS");
        
        if (lastSpawn == null)
        {
            DebugEx.LogWarning("Cannot save char items if last spawn is null", this);
            return;
        }
        Customizer customizer = lastSpawn.GetComponent<Customizer>();
        if (customizer == null)
        {
            DebugEx.LogWarning("Last spawn does not have a Customizer", this);
            return;
        }

        me.customCharItems = customizer.GetResources(false);

        if (Game.LiveLogin)
        {
            RENSADEXItems.ComputeCurrentItems(customizer.GetResourcesList(false));
            if (RENSADEXItems.AddedItems.Length > 0 || RENSADEXItems.RemovedItems.Length > 0)
            {
                Customization.uploadingItems = true;
                Request.UpdatePlayerItems(User.LocalPlayerInfo, OnCharItemsSaved, OnCharItemsSaveError);
            }
        }
        else
        {
            PlayerPrefs.SetString("customCharItems", me.customCharItems);
        }
    }

    /// <summary>
    /// Upload callback; clears Game.playerItemsRequested only on success.
    /// </summary>
    public void OnCharItemsSaved()
    {
        Customization.OnItemsUploadSucceed();
        Game.playerItemsRequested = false;
    }

    public void OnCharItemsSaveError()
    {
        Customization.OnItemsUploadFailed();
    }
    
    /// <summary>
    /// Destroys the character before the player object, then clears me so CreateMe can build a new
    /// player.
    /// </summary>
    public static void DestroyMe()
    {
        if (me)
        {
            if (me.lastSpawn)
            {
                Net.Destroy(me.lastSpawn);
                me.lastSpawn = null;
            }
            Net.Destroy(me.gameObject);
            me = null;
        }
    }

    public static GameObject MyLastSpawn
    {
        get
        {
            if (me)
            {
                return me.LastSpawn;
            }
            return null;
        }
    }

    public static GameObject MyLastSoul
    {
        get
        {
            if (me)
            {
                return me.LastSoul;
            }
            return null;
        }
    }

    public static GameObject MyLastFollowable
    {
        get
        {
            if (me)
            {
                return me.LastFollowable;
            }
            return null;
        }
    }

    /// <summary>
    /// Setting warns and does nothing when no local player exists.
    /// </summary>
    public static Team MyTeam
    {
        get
        {
            return me != null ? me.Team : null;
        }
        set
        {
            if (me)
            {
                me.Team = value;
            }
            else
            {
                DebugEx.LogWarning("Trying to set my team, but i am null");
            }
        }
    }

    /// <summary>
    /// The team is not stored here; it is read from the Afiliable on the same object. If that
    /// component is missing, the getter logs an error and returns null.
    /// </summary>
    public Team Team
    {
        get
        {
            Afiliable afiliable = GetComponent<Afiliable>();
            if (afiliable)
            {
                return afiliable.Team;
            }
            DebugEx.LogError("NetPlayer doesn't have afiliable!");
            return null;
        }
        // A null value writes NetworkViewIDEx.unassigned. If the team really changed and a
        // character exists, the character is destroyed, so Update respawns it at the new team's
        // spawn points.
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set the team of a NetPlayer that is not mine.", this);
            }
            else
            {
                // find first if the various afiliables need to be reassigned to another team
                Team prevTeam = Team;

                NetworkViewIDEx viewId = value != null ? value.ViewId : NetworkViewIDEx.unassigned;
                Afiliable afiliable = GetComponent<Afiliable>();
                if (afiliable)
                {
                    afiliable.TeamId = viewId;
                }

                if (Team != prevTeam && lastSpawn)
                {
                    Net.Destroy(lastSpawn);
                }
            }
        }
    }

    public bool IsMine
    {
        get
        {
            return isMine;
        }
    }

    public string Nick
    {
        get
        {
            return nick;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set Nick of a NetPlayer that is not mine");
                return;
            }

            nick = value;
        }
    }

    /// <summary>
    /// Appends markers to the nick: a host with loadingProgress 0.427 shows as nick + " (host)
    /// (loading 42%)", because the int cast truncates.
    /// </summary>
    public string NickOnHUD
    {
        get
        {
            string nickOnHud = nick;
            if (isHost)
            {
                nickOnHud += " (host)";
            }
            if (loadingProgress >= 0)
            {
                nickOnHud += " (loading " + (int)(loadingProgress*100) + "%)";
            }
            return nickOnHud;
        }
    }

    public string UID
    {
        get
        {
            return uid;
        }
    }

    /// <summary>
    /// On the owner, reads pass through Watcher.Check and writes through Watcher.Update, keyed by
    /// the stat name and instance id. Each counter below keeps the same pairing, so a new counter
    /// should too.
    /// </summary>
    public int Lives
    {
        get
        {
            if (IsMine)
            {
                Watcher.Check("lives", lives, GetInstanceID());
            }
            return lives;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set Lives of a NetPlayer that is not mine");
                return;
            }

            Watcher.Update("lives", value, GetInstanceID());
            lives = value;
        }
    }

    /// <summary>
    /// Raw sum over all ammo slots, without mutation conversion.
    /// </summary>
    public int Ammo
    {
        get
        {
            int total = 0;
            for (int i = 0; i < ammo.Length; i++)
            {
                total += ammo[i];
            }
            return total;
        }
    }

    public bool HasLostAllLives
    {
        get
        {
            // True only once lives are loaded, no character exists and no lives remain.
            return livesInitialized && !hasSpawned && !HasLivesLeft;
        }
    }

    int ExtraLifeAccum
    {
        get
        {
            if (IsMine)
            {
                Watcher.Check("extraLifeAccum", extraLifeAccum, GetInstanceID());
            }
            return extraLifeAccum;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set ExtraLifeAccum of a NetPlayer that is not mine");
                return;
            }

            Watcher.Update("extraLifeAccum", value, GetInstanceID());
            extraLifeAccum = value;
        }
    }

    int ExtraTimeAccum
    {
        get
        {
            if (IsMine)
            {
                Watcher.Check("extraTimeAccum", extraTimeAccum, GetInstanceID());
            }
            return extraTimeAccum;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set ExtraLifeAccum of a NetPlayer that is not mine");
                return;
            }

            Watcher.Update("extraTimeAccum", value, GetInstanceID());
            extraTimeAccum = value;
        }
    }

    public bool FoundFinishFlag
    {
        get
        {
            return foundFinishFlag;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set FoundFinishFlag of a NetPlayer that is not mine");
                return;
            }

            foundFinishFlag = value;
            if (Team)
            {
                Team.FoundFinishFlag = value;
            }
        }
    }

    /// <summary>
    /// Never goes below zero; returns false without change when lives are already zero.
    /// </summary>
    public bool ConsumeLive()
    {
        if (!IsMine)
        {
            DebugEx.LogError("Trying to consume a live of a NetPlayer that is not mine", this);
            return false;
        }

        if (Lives > 0)
        {
            Lives--;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true for any positive number, even if the value did not change. The HUD text is the
    /// count plus "up", e.g. 2 gives "2up". Zero or negative numbers are refused.
    /// </summary>
    public bool AddLives(int number)
    {
        if (!IsMine)
        {
            DebugEx.LogError("Trying to add a live on a NetPlayer that is not mine", this);
            return false;
        }

        if (number > 0)
        {
            int oldValue = Lives;
            Lives += number;

            if (oldValue != Lives)
            {
                GameHUD.StartVisualFeedback(number+"up", 1, FeedbackType.lives);
            }
            return true;
        }
        return false;
    }

    public int Score
    {
        get
        {
            if (IsMine)
            {
                Watcher.Check("score", score, GetInstanceID());
            }
            return score;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set Score of a NetPlayer that is not mine");
                return;
            }

            Watcher.Update("score", value, GetInstanceID());
            score = value;
        }
    }

    /// <summary>
    /// Any peer may award score. The value is sent as a remote message, and AddScoreMessage applies
    /// it on the owning copy.
    /// </summary>
    public void AddScore(int value)
    {
        Net.BroadcastRemoteMessage(gameObject, "AddScoreMessage", FieldBase.ToStringInt(value), false);
    }

    /// <summary>
    /// Non-owners log an error and stop. Unparsable data is rejected, and score earned outside the
    /// Playing state is dropped.
    /// </summary>
    private void AddScoreMessage(Net.RemoteData data)
    {
        if (!IsMine)
        {
            DebugEx.LogError("Trying to AddScore on a NetPlayer that is not mine", this);
            return;
        }

        int iValue = 0;
        if (!FieldBase.TryParseInt(data.data, out iValue))
        {
            DebugEx.LogError("Could not parse data on AddScoreMessage: " + data.data);
            return;
        }

        if (Rulebook.GameState != GameState.Playing)
        {
            return;
        }

        Score += iValue;
        ExtraLifeAccum += iValue;
        ExtraTimeAccum += iValue;
        bool hudSet = false;
        // Extra lives and extra time are granted only in Solo, Coop and Test. A threshold of zero
        // turns that reward off and also avoids dividing by zero.
        if (Rulebook.GameMode == GameMode.Solo || Rulebook.GameMode == GameMode.Coop || Rulebook.GameMode == GameMode.Test)
        {
            if (ExtraLifeAccum >= Rulebook.ExtraLifeScore && Rulebook.ExtraLifeScore != 0)
            {
                // Example: ExtraLifeScore 1000 and accumulator 2350 give 2 lives, and the
                // accumulator keeps 350.
                int number = ExtraLifeAccum / Rulebook.ExtraLifeScore;
                AddLives(number);
                ExtraLifeAccum -= Rulebook.ExtraLifeScore * number;

                if (lastSpawn)
                {
                    CharacterBehaviour characterBehaviour = lastSpawn.GetComponent<CharacterBehaviour>();
                    if (characterBehaviour)
                    {
                        characterBehaviour.PlayExtraLife();
                    }

                    hudSet = true;
                    GameHUD.StartVisualFeedback("Extra Life");
                }
            }

            if (ExtraTimeAccum >= Rulebook.ExtraTimeScore && Rulebook.ExtraTimeScore != 0 && Rulebook.InitialTimer > 0)
            {
                int number = ExtraTimeAccum / Rulebook.ExtraTimeScore;
                // Each whole threshold adds 30 units of map time; this applies only when the map
                // has an initial timer.
                Map.AddExtraTime(number * 30);
                ExtraTimeAccum -= Rulebook.ExtraTimeScore * number;

                // hudSet keeps the HUD to one message when life and time trigger on the same
                // award; the extra-life message wins.
                if (lastSpawn && !hudSet)
                {
                    CharacterBehaviour characterBehaviour = lastSpawn.GetComponent<CharacterBehaviour>();
                    if (characterBehaviour)
                    {
                        characterBehaviour.PlayExtraTime();
                    }

                    GameHUD.StartVisualFeedback("Extra Time");
                }
            }
        }

        // Team score grows in every mode, including those without extra rewards.
        if (Team)
        {
            Team.Score += iValue;
        }
    }

    /// <summary>
    /// All or nothing: score is deducted only when it covers the full value.
    /// </summary>
    public bool ConsumeScore(int value)
    {
        if (!IsMine)
        {
            DebugEx.LogError("Trying to ConsumeScore on a NetPlayer that is not mine", this);
            return false;
        }

        if (Score >= value)
        {
            Score -= value;
            return true;
        }
        return false;
    }

    /// <summary>
    /// None and out-of-range types give 0. With includeMutation, mutation ammo converted to this
    /// type is added; the recursive call passes false, so conversion never chains, and mutation
    /// ammo is never converted into itself.
    /// </summary>
    public int GetAmmo(AmmoType ammoType, bool includeMutation = false)
    {
        if (ammoType == AmmoType.none)
        {
            return 0;
        }

        int ammoIndex = (int)ammoType;
        if (ammoIndex < 0 || ammoIndex >= ammo.Length)
        {
            DebugEx.LogWarning("Trying to GetAmmo, but the ammo array is not big enough: " + ammoType, this);
            return 0;
        }

        if (IsMine)
        {
            Watcher.Check("ammo:" + ammoIndex, ammo[ammoIndex], GetInstanceID());
        }
        int total = ammo[ammoIndex];
        if (includeMutation && ammoType != AmmoType.mutation)
        {
            total += MutationTable.ConvertMutationAmmoTo(ammoType, GetAmmo(AmmoType.mutation, false));
        }

        return total;
    }

    /// <summary>
    /// Non-positive values are ignored. The total is capped at Ammunition.GetMaxAmmo, so "Ammo
    /// found!" appears only when the count really rose, not when it was already full.
    /// </summary>
    public void AddAmmo(AmmoType ammoType, int value)
    {
        if (!IsMine)
        {
            DebugEx.LogError("Trying to AddAmmo on a NetPlayer that is not mine", this);
            return;
        }

        if (ammoType == AmmoType.none)
        {
            DebugEx.LogError("Trying to add ammo to none AmmoType", this);
            return;
        }

        int ammoIndex = (int)ammoType;
        if (ammoIndex < 0 || ammoIndex >= ammo.Length)
        {
            DebugEx.LogError("Trying to AddAmmo, but the ammo array is not big enough: " + ammoType, this);
            return;
        }

        if (value > 0)
        {
            int oldValue = GetAmmo(ammoType, false);
            int newValue = oldValue + value;
            newValue = Mathf.Min(newValue, Ammunition.GetMaxAmmo(ammoType));
            Watcher.Update("ammo:" + ammoIndex, newValue, GetInstanceID());
            ammo[ammoIndex] = newValue;

            if (oldValue != newValue)
            {
                GameHUD.StartVisualFeedback("Ammo found!");
            }
        }
    }

    /// <summary>
    /// Example: holding 3 and spending 5 leaves -2. With consumeMutation, the mutation cost of the
    /// missing 2 is spent through a non-converting recursive call, and this type drops to 0.
    /// Without enough mutation, or without consumeMutation, nothing changes and false is returned.
    /// </summary>
    public bool ConsumeAmmo(AmmoType ammoType, int amount, bool consumeMutation)
    {
        if (!IsMine)
        {
            DebugEx.LogError("Trying to ConsumeAmmo on a NetPlayer that is not mine", this);
            return false;
        }

        int ammoIndex = (int)ammoType;
        if (ammoIndex < 0 || ammoIndex >= ammo.Length)
        {
            DebugEx.LogError("Trying to ConsumeAmmo, but the ammo array is not big enough: " + ammoType, this);
            return false;
        }

        int newValue = GetAmmo(ammoType, false) - amount;
        if (newValue < 0 && consumeMutation && ammoType != AmmoType.mutation)
        {
            int mutationNeeded = MutationTable.GetRequiredMutationAmmoFor(ammoType, -newValue);
            if (!ConsumeAmmo(AmmoType.mutation, mutationNeeded, false))
            {
                DebugEx.LogWarning("There is no mutation ammo left for that conversion");
                return false;
            }

            newValue = 0;
        }

        if (newValue >= 0)
        {
            Watcher.Update("ammo:" + ammoIndex, newValue, GetInstanceID());
            ammo[ammoIndex] = newValue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Counts only this type's own ammo, not what mutation ammo could cover.
    /// </summary>
    public bool HasAmmo(AmmoType ammoType)
    {
        if (ammoType == AmmoType.none)
        {
            return false;
        }

        int ammoIndex = (int)ammoType;
        if (ammoIndex < 0 || ammoIndex >= ammo.Length)
        {
            DebugEx.LogWarning("Trying to HasAmmo, but the ammo array is not big enough: " + ammoType, this);
            return false;
        }

        return GetAmmo(ammoType, false) > 0;
    }

    public int Keys
    {
        get
        {
            if (IsMine)
            {
                Watcher.Check("keys", keys, GetInstanceID());
            }
            return keys;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set Keys on a NetPlayer that is not mine", this);
                return;
            }

            // Keys are capped at 100, so AddKey at the cap shows no feedback.
            value = Mathf.Min(value, 100);

            Watcher.Update("keys", value, GetInstanceID());
            keys = value;
        }
    }

    public void AddKey()
    {
        if (!IsMine)
        {
            DebugEx.LogError("Trying to modify a NetPlayer that is not mine", this);
            return;
        }

        int oldValue = Keys;
        Keys++;
        if (oldValue != Keys)
        {
            GameHUD.StartVisualFeedback("Key found!");
        }
    }

    public bool ConsumeKey()
    {
        if (!IsMine)
        {
            DebugEx.LogError("Trying to ConsumeKey on a NetPlayer that is not mine", this);
            return false;
        }

        if (Keys > 0)
        {
            Keys--;
            return true;
        }
        return false;
    }

    public int Kills
    {
        get
        {
            if (IsMine)
            {
                Watcher.Check("kills", kills, GetInstanceID());
            }
            return kills;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set Kills on a NetPlayer that is not mine", this);
                return;
            }

            Watcher.Update("kills", value, GetInstanceID());
            kills = value;
        }
    }

    /// <summary>
    /// Kills minus boss and enemy kills. A boss kill adds to both DefeatedBosses and
    /// DefeatedEnemies, so subtracting DefeatedEnemies already covers boss kills.
    /// </summary>
    public int Frags
    {
        get
        {
            return Kills - DefeatedEnemies;
        }
    }

    public int FlagsCaptured
    {
        get
        {
            if (IsMine)
            {
                Watcher.Check("flagsCaptured", flagsCaptured, GetInstanceID());
            }
            return flagsCaptured;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set FlagsCaptured on a NetPlayer that is not mine", this);
                return;
            }

            Watcher.Update("flagsCaptured", value, GetInstanceID());
            flagsCaptured = value;
        }
    }

    public int DefeatedEnemies
    {
        get
        {
            if (IsMine)
            {
                Watcher.Check("defeatedEnemies", defeatedEnemies, GetInstanceID());
            }
            return defeatedEnemies;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set DefeatedEnemies on a NetPlayer that is not mine", this);
                return;
            }

            Watcher.Update("defeatedEnemies", value, GetInstanceID());
            defeatedEnemies = value;
        }
    }

    public int DefeatedBosses
    {
        get
        {
            if (IsMine)
            {
                Watcher.Check("defeatedBosses", defeatedBosses, GetInstanceID());
            }
            return defeatedBosses;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set DefeatedBosses of a NetPlayer that is not mine");
                return;
            }

            Watcher.Update("defeatedBosses", value, GetInstanceID());
            defeatedBosses = value;
        }
    }

    /// <summary>
    /// Only kills of objects with a CharacterBehaviour during Playing count. A victim with
    /// CharacterUserInput is treated as human and gets an OnTokenStolen message. A boss adds to
    /// both boss and enemy tallies, for the player and for the team.
    /// </summary>
    public void AddKill(GameObject go)
    {
        if (!IsMine)
        {
            DebugEx.LogError("Trying to AddKill on a NetPlayer that is not mine", this);
            return;
        }

        if (go == null || go.GetComponent<CharacterBehaviour>() == null)
        {
            return;
        }

        if (Rulebook.GameState != GameState.Playing)
        {
            return;
        }

        Kills++;
        if (Team)
        {
            Team.Kills++;
        }

        bool isHuman = go.GetComponent<CharacterUserInput>() != null;
        if (isHuman)
        {
            Net.BroadcastRemoteMessage(go, "OnTokenStolen", string.Empty, true);
        }

        Enemy enemy = go.GetComponent<Enemy>();
        if (enemy)
        {
            if (enemy.isBoss)
            {
                DefeatedBosses++;
                if (Team)
                {
                    Team.DefeatedBosses++;
                }
            }
            DefeatedEnemies++;
            if (Team)
            {
                Team.DefeatedEnemies++;
            }
        }
    }

    /// <summary>
    /// Skipped outside Playing or while hasFreeSpawn is still set. There is no lower bound, so
    /// Kills can drop below zero.
    /// </summary>
    public void RemoveKill()
    {
        if (!IsMine)
        {
            DebugEx.LogError("Trying to RemoveKill on a NetPlayer that is not mine", this);
            return;
        }

        if (Rulebook.GameState != GameState.Playing || hasFreeSpawn)
        {
            return;
        }
        DebugEx.Log("Removing kill");
        Kills--;
        if (Team)
        {
            Team.Kills--;
        }
    }

    /// <summary>
    /// Goes through a remote message like AddScore, so any peer can credit a capture and the owner
    /// applies it.
    /// </summary>
    public void AddFlagCaptured(int value)
    {
        Net.BroadcastRemoteMessage(gameObject, "AddFlagCapturedMessage", FieldBase.ToStringInt(value), false);
    }

    private void AddFlagCapturedMessage(Net.RemoteData data)
    {
        if (!IsMine)
        {
            DebugEx.LogError("Trying to AddFlagCaptured on a NetPlayer that is not mine", this);
            return;
        }

        int iValue = 0;
        if (!FieldBase.TryParseInt(data.data, out iValue))
        {
            DebugEx.LogError("Could not parse data on AddFlagCapturedMessage: " + data.data);
            return;
        }

        if (Rulebook.GameState != GameState.Playing)
        {
            return;
        }

        // In CTF the team tally also rises and flagCapturedScore is awarded through AddScore,
        // which sends a second message.
        FlagsCaptured += iValue;
        if (Rulebook.GameMode == GameMode.CTF)
        {
            if (Team)
            {
                Team.FlagsCaptured += iValue;
            }

            AddScore(Rulebook.flagCapturedScore);
        }
    }

    public float JumpCollected
    {
        get
        {
            if (IsMine)
            {
                Watcher.Check("jumpCollected", jumpCollected, GetInstanceID());
            }
            // Clamped on read as well as on write, so values out of range never leak out.
            return Mathf.Clamp(jumpCollected, 0, 99);
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set JumpCollected on a NetPlayer that is not mine", this);
                return;
            }
            jumpCollected = Mathf.Clamp(value, 0, 99);
            Watcher.Update("jumpCollected", jumpCollected, GetInstanceID());
        }
    }

    public float JumpStartValue
    {
        get
        {
            // Example: JumpSpeed 10 and 3 collected give 13 when collected bonuses are enabled,
            // otherwise just 10.
            return Rulebook.UseCollectedRunAndJump ? JumpCollected + Rulebook.JumpSpeed : Rulebook.JumpSpeed;
        }
    }

    public int JumpCountCollected
    {
        get
        {
            if (IsMine)
            {
                Watcher.Check("jumpCountCollected", jumpCountCollected, GetInstanceID());
            }
            return jumpCountCollected;
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set JumpCountCollected on a NetPlayer that is not mine", this);
                return;
            }

            // Floored at zero with no upper cap, unlike jump and run speed.
            jumpCountCollected = Mathf.Max(value, 0);
            Watcher.Update("jumpCountCollected", jumpCountCollected, GetInstanceID());
        }
    }

    public int JumpCountStartValue
    {
        get
        {
            return Rulebook.UseCollectedRunAndJump ? JumpCountCollected : 0;
        }
    }

    public float RunCollected
    {
        get
        {
            if (IsMine)
            {
                Watcher.Check("runCollected", runCollected, GetInstanceID());
            }
            return Mathf.Clamp(runCollected, 0, 99);
        }
        set
        {
            if (!IsMine)
            {
                DebugEx.LogError("Trying to set RunCollected on a NetPlayer that is not mine", this);
                return;
            }
            runCollected = Mathf.Clamp(value, 0, 99);
            Watcher.Update("runCollected", runCollected, GetInstanceID());
        }
    }

    public float RunStartValue
    {
        get
        {
            return Rulebook.UseCollectedRunAndJump ? RunCollected + Rulebook.WalkSpeed : Rulebook.WalkSpeed;
        }
    }

    /// <summary>
    /// Resets the owner for a fresh round. The character is destroyed first. Lives go to 0 with
    /// livesInitialized false, so Update reloads InitialLives; immediateSpawn lets the next spawn
    /// skip the timeout. Ammo is emptied through ConsumeAmmo so each slot passes through
    /// Watcher.Update. User variables are cleared too.
    /// </summary>
    public void Restore()
    {
        if (!IsMine)
        {
            return;
        }

        DestroyLastSpawn();
        hasSpawned = false;
        immediateSpawn = true;
        livesInitialized = false;
        Lives = 0;
        DefeatedBosses = 0;
        DefeatedEnemies = 0;
        Score = 0;
        Keys = 0;
        Kills = 0;
        FlagsCaptured = 0;
        lastSpawnAliveTime = 0;
        hasFreeSpawn = true;
        foundFinishFlag = false;
        spawnFlag = null;
        JumpCollected = 0;
        JumpCountCollected = 0;
        RunCollected = 0;

        foreach (AmmoData ammoData in Ammunition.Datas)
        {
            ConsumeAmmo(ammoData.ammoType, GetAmmo(ammoData.ammoType, false), false);
        }

        state = NetPlayerState.other;
        previousState = state;
        stateTime = Time.time;

        ExtraLifeAccum = 0;
        ExtraTimeAccum = 0;

        isReady = false;

        userVariables.Clear();
    }

    /// <summary>
    /// BitStreamEx writes these fields on the owner and reads them back on other peers in this
    /// exact order, so any change to the list or its order has to match on every peer. Ammo goes
    /// first, one int per slot.
    /// </summary>
    public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
    {
        for (int i = 0; i < ammo.Length; i++)
        {
            int ammoValue = ammo[i];
            stream.Serialize(ref ammoValue);
            ammo[i] = ammoValue;
        }

        stream.Serialize(ref isHost);
        stream.Serialize(ref isReady);
        stream.Serialize(ref hasSpawned);
        stream.Serialize(ref isHot);
        stream.Serialize(ref livesInitialized);

        stream.Serialize(ref nick);
        stream.Serialize(ref uid);
        stream.Serialize(ref hasFreeSpawn);
        stream.Serialize(ref foundFinishFlag);
        stream.Serialize(ref lives);
        stream.Serialize(ref score);
        stream.Serialize(ref defeatedBosses);
        stream.Serialize(ref defeatedEnemies);
        stream.Serialize(ref kills);
        stream.Serialize(ref flagsCaptured);
        stream.Serialize(ref pingTime);
        stream.Serialize(ref isCarryingFlag);
        
        // The enum travels as an int; UpdateStateTime then restamps stateTime on readers whenever
        // the received state differs.
        int stateInt = (int)state;
        stream.Serialize(ref stateInt);
        state = (NetPlayerState)stateInt;

        UpdateStateTime();
        stream.Serialize(ref loadingProgress);

        // Remote copies request the profile for the received uid. long.Parse throws on text that
        // is not a number; the owner writes uid from Net.LoginId.ToString().
        if (stream.isReading && !string.IsNullOrEmpty(uid))
        {
            User.GetProfile(long.Parse(uid));
        }
    }

    void Update()
    {
        // Team handling runs on the owner or when not a client, i.e. on the server for every
        // player.
        if (IsMine || !NetworkEx.isClient)
        {
            if (Rulebook.IsTeamMode && NetworkEx.isClientOrServer)
            {
                if (Rulebook.IsCompetitiveTeamMode)
                {
                    // Only the server auto-assigns. It picks the smaller of Red and Blue and tells
                    // the player's copies through a SetTeam message, because only the owner may
                    // set Team.
                    if (!NetworkEx.isClient)
                    {
                        if (Team == null)
                        {
                            if (Time.realtimeSinceStartup > nextAutoAssignTime && IsReady)
                            {
                                nextAutoAssignTime = Time.realtimeSinceStartup + 2f; // two seconds between each auto assign (in case the assigned player is away)
                                lastAutoAssignedPlayer = this;

                                Team team = FindTeamWithAvailableSlots();
                                if (team)
                                {
                                    Net.BroadcastRemoteMessage(gameObject, "SetTeam", team.teamName, false);
                                }
                            }
                        }
                        else
                        {
                            // Once the throttled player has a team, the timer resets so the next
                            // unassigned player is handled without waiting.
                            if (lastAutoAssignedPlayer == this)
                            {
                                nextAutoAssignTime = 0;
                                lastAutoAssignedPlayer = null;
                            }
                        }
                    }
                }
                else if (Rulebook.GameMode == GameMode.Coop)
                {
                    // In Coop every owner puts itself on the team named "Coop".
                    if (IsMine)
                    {
                        if (Team == null || Team.teamName != "Coop")
                        {
                            Team = global::Team.GetTeamByName("Coop");
                        }
                    }
                }
            }
        }

        if (IsMine)
        {
            isHost = NetworkEx.isServer;
            isReady = Map.IsReady && !LoadingScreen.IsShown;

            // Lives load once, after Rulebook synchronizes; a negative InitialLives stores 0 here,
            // but HasLivesLeft treats negative InitialLives as unlimited.
            if (!livesInitialized && Rulebook.IsSynchronized)
            {
                livesInitialized = true;
                Lives = Mathf.Max(Rulebook.InitialLives, 0);
            }

            if (Rulebook.GameState == GameState.NotReady)
            {
                IsHot = false;
            }

            debugString = "";
            debugString += Net.LastAllocatedViewID + " " + Net.AllocatedIDs + "/" + Net.UnusedIDs;

            // Refreshes after 1.5 s, or at once when the loading screen appears or disappears, so
            // the loading marker follows it without lag.
            if (Time.realtimeSinceStartup > nextStreamUpdateTime || loadingProgress >= 0 != LoadingScreen.IsShown)
            {
                if (NetworkEx.isClient)
                {
                    pingTime = NetworkEx.GetAveragePing(NetworkEx.connections[0]);
                }
                else
                {
                    pingTime = 0;
                }

                nextStreamUpdateTime = Time.realtimeSinceStartup + 1.5f;

                loadingProgress = LoadingScreen.IsShown ? LoadingScreen.CurrentProgress : -1;
            }

            if (Map.IsLoading && lastSpawn)
            {
                // Occurs when the server is destroying the last player spawn that is in another map, the engine does not call the OnNetworkDestroy properly on the client so we manually force this
                hasFreeSpawn = true;
                DestroyLastSpawn();
            }

            // While a character exists, its alive time keeps moving forward; the respawn timeout
            // counts from the last such frame.
            if (lastSpawn)
            {
                lastSpawnAliveTime = Map.WorldTime;
            }
            else if (lastSpawnTime == 0)
            {
                lastSpawnTime = Time.time;
            }

            // Respawning and state tracking run only while WebCC is active or the in-game view
            // updated recently.
            if (WebCC.IsActive || (Ingame.IsActive && Ingame.RecentlyUpdated))
            {
                float respawnTimeout = Rulebook.IsCompetitiveMode ? 2.0f : 1.0f;
                if (Map.IsReady && !lastSpawn)
                {
                    // Example: in competitive mode, with the last alive time at WorldTime 50, a
                    // new spawn is tried once WorldTime passes 52; Spawn still checks CanSpawn and
                    // lives.
                    if (immediateSpawn || lastSpawnAliveTime == 0 || Map.WorldTime - lastSpawnAliveTime > respawnTimeout)
                    {
                        Spawn(string.Empty);
                        immediateSpawn = false;
                    }
                }

                if (lastSpawn)
                {
                    Customizer customizer = lastSpawn.GetComponent<Customizer>();
                    if (customizer)
                    {
                        // The player counts as carrying a flag when either team flag item is
                        // equipped on the character.
                        isCarryingFlag = customizer.IsEquipped("ci_flag_team_red") || customizer.IsEquipped("ci_flag_team_blue");
                    }
                }
                else
                {
                    isCarryingFlag = false;
                }

                // Priority: chatting, then customizing, then playing when the cursor is locked,
                // otherwise other.
                if (Chat.IsWritting)
                {
                    state = NetPlayerState.chatting;
                }
                else if (Ingame.CCInUse)
                {
                    state = NetPlayerState.customizing;
                }
                else
                {
                    state = Cursor.Lock ? NetPlayerState.playing : NetPlayerState.other;
                }
            }
            else if (Design.IsActive)
            {
                state = NetPlayerState.designing;
            }
            else
            {
                state = NetPlayerState.other;
            }

            hasSpawned = lastSpawn != null;
        }

        // Runs on every copy, so remote players' stateTime also changes when their state does.
        UpdateStateTime();
    }

    /// <summary>
    /// Counts players on Red and Blue, ignoring those without a team, and returns the smaller team.
    /// Example: 3 red and 2 blue gives Blue; a tie picks either at random.
    /// </summary>
    public static Team FindTeamWithAvailableSlots()
    {
        Team team = null;
        int redPlayers = 0;
        int bluePlayers = 0;

        Component[] netPlayers = Net.Players.GetComponentsInChildren(
            typeof(NetPlayer), true);
        foreach (NetPlayer player in netPlayers)
        {
            if (player.Team && player.Team.teamName == "Red")
            {
                redPlayers++;
            }

            if (player.Team && player.Team.teamName == "Blue")
            {
                bluePlayers++;
            }
        }

        if (redPlayers > bluePlayers)
        {
            team = global::Team.GetTeamByName("Blue");
        }
        else if (redPlayers < bluePlayers)
        {
            team = global::Team.GetTeamByName("Red");
        }
        else
        {
            team = (UnityEngine.Random.value < 0.5f) ? global::Team.GetTeamByName("Red") : global::Team.GetTeamByName("Blue");
        }
        
        return team;
    }

    /// <summary>
    /// Handler for the SetTeam remote message. An empty name clears the team; an unknown name is
    /// logged and the team stays as it was. The Team setter itself refuses on non-owners.
    /// </summary>
    public void SetTeam(Net.RemoteData data)
    {
        string teamName = data.data;

        DebugEx.Log("Setting my new team: " + teamName);

        if (string.IsNullOrEmpty(teamName))
        {
            Team = null;
        }
        else
        {
            Team team = global::Team.GetTeamByName(teamName);
            if (team == null)
            {
                DebugEx.LogError("Team not found: " + teamName);
            }
            else
            {
                Team = team;
            }
        }
    }

    /// <summary>
    /// Each call removes one frame of the block set by DisableSpawningForSomeFrames, so spawning
    /// stays off for 20 calls after it.
    /// </summary>
    public static void StaticUpdate()
    {
        if (disableSpawnFramesLeft > 0)
        {
            disableSpawnFramesLeft--;
        }
    }

    public static void DisableSpawningForSomeFrames()
    {
        disableSpawnFramesLeft = 20;
    }

    private void UpdateStateTime()
    {
        if (previousState != state)
        {
            stateTime = Time.time;
        }
        previousState = state;
    }

    public bool HasLivesLeft
    {
        get
        {
            // True while lives are not yet loaded, when InitialLives is negative (unlimited),
            // while a free spawn is pending, or while lives remain.
            return !livesInitialized || Rulebook.InitialLives < 0 || hasFreeSpawn || Lives > 0;
        }
    }

    /// <summary>
    /// Checks run in order. With WebCC active, the sync, resource and map-ready checks are skipped.
    /// Hot joining is refused when the mode disallows it. In team modes the player must have a
    /// team.
    /// </summary>
    public bool CanSpawn()
    {
        if (!IsMine)
        {
            DebugEx.LogError("Cant use CanSpawn on a player that is not mine");
            return false;
        }

        if (disableSpawnFramesLeft > 0)
        {
            return false;
        }
        if (!WebCC.IsActive)
        {
            if (!Rulebook.IsSynchronized)
            {
                return false;
            }
            if (!Game.GuestMode && !Game.OfflineMode && !Ingame.AreRequiredCCResourcesLoaded)
            {
                return false;
            }
            if (!Map.IsReady)
            {
                return false;
            }
        }
        if (NetworkEx.isClient && IsHot && !Rulebook.GameModeAllowsHotJoin)
        {
            return false;
        }

        bool hasTeam = !Rulebook.IsTeamMode || Team != null;
        bool hasLives = HasLivesLeft;

        return hasTeam && hasLives;
    }

    /// <summary>
    /// Competitive modes use FlagTeamStart items of the player's team, plus team-less ones in FC.
    /// Otherwise the spawn flag is used if set, else every FlagStart. Test mode with none of those
    /// falls back to any Flag that is not a FlagFinish.
    /// </summary>
    public List<Transform> GetSpawnPositions()
    {
        List<Transform> result = new List<Transform>();

        if (Rulebook.IsCompetitiveMode)
        {
            foreach (FlagTeamStart flagTeamStart in Map.GetComponentsInItems(typeof(FlagTeamStart)))
            {
                if ((Team && flagTeamStart.team == Team.teamName) || (Rulebook.GameMode == GameMode.FC && flagTeamStart.team == string.Empty))
                {
                    result.Add(MapItem.FindInParents(flagTeamStart.gameObject).transform);
                }
            }
        }
        else
        {
            Flag spawnFlag = SpawnFlag;
            if (spawnFlag)
            {
                result.Add(MapItem.FindInParents(spawnFlag.gameObject).transform);
            }
            else
            {
                foreach (FlagStart flagStart in Map.GetComponentsInItems(typeof(FlagStart)))
                {
                    result.Add(MapItem.FindInParents(flagStart.gameObject).transform);
                }

                if (Rulebook.GameMode == GameMode.Test && result.Count == 0)
                {
                    foreach (Flag flag in Map.GetComponentsInItems(typeof(Flag)))
                    {
                        if (flag as FlagFinish == null)
                        {
                            result.Add(MapItem.FindInParents(flag.gameObject).transform);
                        }
                    }
                }
            }
        }

        // RandomComparison shuffles the order, so GetSpawnPosition's first-free choice varies
        // between spawns.
        result.Sort(RandomComparison);

        return result;
    }

    /// <summary>
    /// Takes the first spawn point with no CharacterBehaviour within radius 1, else the first
    /// point. With no points at all it returns Map.center with no rotation.
    /// </summary>
    private void GetSpawnPosition(out Vector3 position, out Quaternion rotation)
    {
        position = Map.center;
        rotation = Quaternion.identity;

        List<Transform> spawnTransforms = GetSpawnPositions();
        Transform spawnTransform = null;
        foreach (Transform spawn in spawnTransforms)
        {
            bool free = true;
            foreach (Collider col in Physics.OverlapSphere(spawn.position, 1))
            {
                if (col.GetComponentInChildren<CharacterBehaviour>())
                {
                    free = false;
                    break;
                }
            }
            if (free)
            {
                spawnTransform = spawn;
                break;
            }
        }
        if (spawnTransform == null && spawnTransforms.Count > 0)
        {
            spawnTransform = spawnTransforms[0];
        }

        if (spawnTransform != null)
        {
            // Align in the horizontal plane determined by gravity
            position = spawnTransform.position + spawnTransform.up * Map.CellSize * 0.5f;
            Vector3 gravityDir = Physics.gravity.normalized;
            rotation = Quaternion.LookRotation(spawnTransform.forward, -gravityDir);
            MathfEx.SanityCheck(ref rotation, "NetPlayer.GetSpawnPosition");
        }
    }

    /// <summary>
    /// Returns 1 or -1 at random, never 0.
    /// </summary>
    private static int RandomComparison(Transform t1, Transform t2)
    {
        return UnityEngine.Random.value < 0.5f ? 1 : -1;
    }

    public void Spawn(string spawnThing)
    {
        Vector3 position = Map.center;
        Quaternion rotation = Quaternion.identity;

        GetSpawnPosition(out position, out rotation);
        // A random offset of length 0.2 with its component along the spawn's up removed. That
        // leaves a small sideways shift, so repeated spawns at one point do not overlap exactly.
        Vector3 relativePos = UnityEngine.Random.onUnitSphere * 0.2f;

        relativePos -= Vector3.Project(relativePos, MathfEx.QuaternionUp(rotation));
        position += relativePos;
        Spawn(spawnThing, position, rotation);
    }

    /// <summary>
    /// Guards: the debug switch, ownership, CanSpawn, and a paused map unless the CC menu is
    /// requested. The old character is destroyed before any life is checked, so at most one exists.
    /// </summary>
    public void Spawn(string spawnThing, Vector3 spawnPosition, Quaternion spawnRotation)
    {
        if (!DebugEx.Instance.debugAllowCharacterSpawn)
        {
            return;
        }
        if (!IsMine)
        {
            DebugEx.LogWarning("Trying to spawn from a NetPlayer that is not mine", this);
            return;
        }

        if (!CanSpawn() || (Map.IsPaused && !Ingame.RequestCCMenu))
        {
            return;
        }

        DebugEx.Log("Spawning at "+Time.time);
        DestroyLastSpawn();

        // No life is spent while Rulebook is not ready, lives are unlimited, or a free spawn is
        // pending; otherwise ConsumeLive must succeed, and with no lives nothing is spawned.
        if (!Rulebook.IsReady || Rulebook.InitialLives < 0 || hasFreeSpawn || ConsumeLive())
        {
            // Spawns made while the game is NotReady stay free, so lobby spawns do not use up the
            // free spawn.
            if (Rulebook.GameState != GameState.NotReady)
            {
                hasFreeSpawn = false;
            }

            if (Game.DevMode && Input.GetKey(KeyCode.V))
            {
                spawnThing = "playerCar";
            }
            
            if (string.IsNullOrEmpty(spawnThing))
            {
                spawnThing = "character";
            }

            string spawnResourceName = spawnThing;
            if (Game.DevMode && Input.GetKey(KeyCode.N) && !string.IsNullOrEmpty(debugSpawn))
            {
                spawnResourceName = debugSpawn;
            }
            lastSpawn = Net.Instantiate(spawnResourceName, spawnPosition, spawnRotation);
            if (lastSpawn)
            {
                GameObject soulPrefab = AtmoResources.Get("soul");
                if (soulPrefab)
                {
                    GameObject soulInstance = Instantiate(soulPrefab, lastSpawn.transform.position, lastSpawn.transform.rotation) as GameObject;
                    if (soulInstance)
                    {
                        lastSoul = soulInstance.GetComponentInChildren<Soul>();
                        if (lastSoul)
                        {
                            lastSoul.attachedTo = lastSpawn;
                        }
                    }
                }
                else
                {
                    DebugEx.LogError("Soul prefab not found");
                }
            }

            // LoadCharItems warns and returns on a null object, so it can run before the null
            // check.
            if (DebugEx.Instance.debugLoadCharItemsAtSpawn)
            {
                LoadCharItems(lastSpawn);
            }

            // If Net.Instantiate returned null, there is no character to set up.
            if (lastSpawn == null)
            {
                return;
            }
            CharacterBehaviour characterBehaviour = lastSpawn.GetComponent<CharacterBehaviour>();
            if (characterBehaviour)
            {
                // Collected bonuses are applied here, and they are reset when the rules do not
                // carry them over between lives.
                characterBehaviour.jumpSpeed = JumpStartValue;
                characterBehaviour.runSpeed = RunStartValue;
                characterBehaviour.jumpCountMax = JumpCountStartValue;

                if (!Rulebook.UseCollectedRunAndJump)
                {
                    JumpCollected = 0;
                    JumpCountCollected = 0;
                    RunCollected = 0;
                } 

                if (Rulebook.GameMode != GameMode.CC)
                {
                    characterBehaviour.PlayRespawn();
                }
            }

            // The character takes the player's team and is marked as human-controlled.
            Afiliable afiliable = lastSpawn.GetComponent<Afiliable>();
            if (afiliable)
            {
                afiliable.TeamId = Team ? Team.ViewId : NetworkViewIDEx.unassigned;
                afiliable.isControlledByHuman = true;
            }

            FoundFinishFlag = false;

            Net.ApplyLoginName();

            // A character without CharacterUserInput gets one added, and the vehicle input is
            // enabled too. The AI components are then switched off so that only the local player
            // drives the spawn.
            CharacterUserInput characterUserInput = lastSpawn.GetComponentInChildren<CharacterUserInput>();
            if (characterUserInput == null && characterBehaviour)
            {
                characterUserInput = characterBehaviour.gameObject.AddComponent<CharacterUserInput>();
                characterUserInput.triggerMeleeAnimations = true;
            }
            if (characterUserInput)
            {
                characterUserInput.handleInput = true;
            }

            VehicleUserInput vehicleUserInput = lastSpawn.GetComponentInChildren<VehicleUserInput>();
            if (vehicleUserInput)
            {
                vehicleUserInput.handleInput = true;
            }

            Hitable hitable = lastSpawn.GetComponent<Hitable>();
            if (Rulebook.GameMode != GameMode.CC && hitable)
            {
                hitable.InvincibilityAllowed = true;
            }

            CharacterAI characterAI = lastSpawn.GetComponentInChildren<CharacterAI>();
            if (characterAI)
            {
                characterAI.enabled = false;
            }

            VehicleAI vehicleAI = lastSpawn.GetComponentInChildren<VehicleAI>();
            if (vehicleAI)
            {
                vehicleAI.enabled = false;
            }
        }
    }

    public  void DestroyLastSpawn()
    {
        if (lastSpawn)
        {
            Net.Destroy(lastSpawn);
            lastSpawn = null;
        }
    }

    /// <summary>
    /// Kills the character through its Hitable rather than destroying it; does nothing without a
    /// character or Hitable.
    /// </summary>
    public void KillLastSpawn()
    {
        if (lastSpawn)
        {
            Hitable hitable = lastSpawn.GetComponentInChildren<Hitable>();
            if (hitable)
            {
                hitable.AutoKill();
            }
        }
    }

    public static void Spectate(int switchDirection)
    {
        if (me)
        {
            me.SpectateInternal(switchDirection);
        }
    }

    /// <summary>
    /// Picks a target only when the camera has none.
    /// </summary>
    public static void EnsureSpectate()
    {
        DebugEx.Log("EnsureSpectate");
        if (FollowCamera.Instance.target == null)
        {
            Spectate(1);
        }
    }

    /// <summary>
    /// Candidates are characters on the player's team. When there is at most one and the game is
    /// not Playing, every character is added. An empty list leaves the camera with no target.
    /// </summary>
    private void SpectateInternal(int switchDirection)
    {
        DebugEx.Log("SpectateInternal " + switchDirection);
        List<Transform> teamSpectables = new List<Transform>();

        Team myTeam = Team;
        Afiliable[] characterAfiliables = Net.PlayerCharacters.GetComponentsInChildren<Afiliable>(true);
        foreach (Afiliable afiliable in characterAfiliables)
        {
            if (myTeam && afiliable.Team == myTeam)
            {
                teamSpectables.Add(afiliable.transform);
            }
        }

        DebugEx.Log("spectables of my team: " + teamSpectables.Count);

        if (teamSpectables.Count <= 1 && Rulebook.GameState != GameState.Playing)
        {
            foreach (Afiliable afiliable in characterAfiliables)
            {
                if (!teamSpectables.Contains(afiliable.transform))
                {
                    teamSpectables.Add(afiliable.transform);
                }
            }

            DebugEx.Log("spectables any team: " + teamSpectables.Count);
        }

        Transform lastSpectableFound = null;
        if (teamSpectables.Count > 0)
        {
            Transform currTarget = FollowCamera.Instance.target;
            int currInd = teamSpectables.IndexOf(currTarget);
            DebugEx.Log("current spectable index: " + currInd + " / " + teamSpectables.Count + " " + (currTarget ? currTarget.name : "null"), currTarget);
            // A target outside the list starts the cycle at the last candidate for a negative
            // direction, otherwise at the first.
            if (currInd < 0)
            {
                lastSpectableFound = teamSpectables[switchDirection < 0 ? teamSpectables.Count - 1 : 0];
            }
            else
            {
                // Adding Count before the modulo keeps a -1 step from going negative. Example: 4
                // candidates, index 0 and direction -1 give 3; index 3 and direction 1 give 0.
                lastSpectableFound = teamSpectables[(currInd + teamSpectables.Count + switchDirection) % teamSpectables.Count];
            }
        }

        DebugEx.Log("next spectable: " + (lastSpectableFound ? lastSpectableFound.name : "null"), lastSpectableFound);
        FollowCamera.Instance.target = lastSpectableFound;
    }

    /// <summary>
    /// Returns the first NetPlayer whose parent NetInstance was requested by this network player,
    /// or null.
    /// </summary>
    public static NetPlayer Find(NetworkPlayerEx player)
    {
        NetPlayer[] players = Net.Players.GetComponentsInChildren<NetPlayer>(true);
        foreach (NetPlayer np in players)
        {
            NetInstance netInstance = NetInstance.FindInParents(np.gameObject);
            if (netInstance && player == netInstance.requester)
            {
                return np;
            }
        }
        return null;
    }

    public static NetPlayer Find(NetInstance ni)
    {
        if (!ni)
        {
            DebugEx.LogWarning("Trying to find the NetPlayer of a null NetInstance");
            return null;
        }
        return Find(ni.requester);
    }

    /// <summary>
    /// Walks up from go to its NetInstance and matches by requester, so any object spawned by a
    /// player maps back to that player.
    /// </summary>
    public static NetPlayer Find(GameObject go)
    {
        if (!go)
        {
            DebugEx.LogWarning("Trying to find the NetPlayer of a null GameObject");
            return null;
        }
        NetInstance netInstance = NetInstance.FindInParents(go);
        if (!netInstance)
        {
            DebugEx.LogWarning("Trying to find the NetPlayer of a GameObject that does not have NetInstance: "+go.name, go);
            return null;
        }
        return Find(netInstance);
    }

    public static Component[] NetPlayersSortedByScore
    {
        get
        {
            Component[] netPlayers = Net.Players.GetComponentsInChildren(typeof(NetPlayer), true);
            Array.Sort(netPlayers, NetPlayerComparison);
            return netPlayers;
        }
    }

    public static Component[] NetPlayersTeamSorted(string team)
    {
        List<NetPlayer> filteredPlayers = new List<NetPlayer>();
        Component[] netPlayers = Net.Players.GetComponentsInChildren(typeof(NetPlayer), true);
        foreach (NetPlayer netPlayer in netPlayers)
        {
            if (netPlayer.Team && netPlayer.Team.teamName == team)
            {
                filteredPlayers.Add(netPlayer);
            }
        }
        Component[] result = filteredPlayers.ToArray();
        Array.Sort(result, NetPlayerComparison);
        return result;
    }

    /// <summary>
    /// Higher first: Frags in combat modes, Score otherwise. Equal values order by nick ascending.
    /// Example: 10 against 7 returns -1, so the 10 comes first.
    /// </summary>
    private static int NetPlayerComparison(Component c1, Component c2)
    {
        NetPlayer np1 = (NetPlayer)c1;
        NetPlayer np2 = (NetPlayer)c2;
        int score1 = Rulebook.IsCombatMode ? np1.Frags : np1.Score;
        int score2 = Rulebook.IsCombatMode ? np2.Frags : np2.Score;
        if (score1 < score2)
        {
            return 1;
        }
        if (score1 > score2)
        {
            return -1;
        }
        else
        {
            return string.Compare(np1.Nick, np2.Nick);
        }
    }

    /// <summary>
    /// Acts on the local player's character through MyLastSpawn, whichever instance it is called
    /// on.
    /// </summary>
    public void PlayWin()
    {
        GameObject lastSpawn = NetPlayer.MyLastSpawn;
        if (lastSpawn)
        {
            CharacterBehaviour characterBehaviour = lastSpawn.GetComponentInChildren<CharacterBehaviour>();
            if (characterBehaviour)
            {
                characterBehaviour.PlayWin();
            }
        }

        IngameSounds sounds = Sounds.Ingame;
        if (sounds)
        {
            Music.SetEventMusic(Sounds.Ingame.music.win);
        }
    }

    public void PlayLose()
    {
        GameObject lastSpawn = MyLastSpawn;
        if (lastSpawn)
        {
            CharacterBehaviour characterBehaviour = lastSpawn.GetComponentInChildren<CharacterBehaviour>();
            if (characterBehaviour)
            {
                characterBehaviour.PlayLose();
            }
        }

        IngameSounds sounds = Sounds.Ingame;
        if (sounds)
        {
            Music.SetEventMusic(Sounds.Ingame.music.lose);
        }
    }

    /// <summary>
    /// Answers a key request only when at least one key is held, sending back to data.sender the
    /// message named in data.data; the key itself is spent only in KeyConsumeConfirm.
    /// </summary>
    public void KeyConsumeRequest(Net.RemoteData data)
    {
        if (Keys > 0)
        {
            Net.BroadcastRemoteMessage(gameObject, data.sender, data.data, string.Empty, false);
        }
    }

    public void KeyConsumeConfirm(Net.RemoteData data)
    {
        // ConsumeKey only acts on the owner and never goes below zero.
        ConsumeKey();
    }

    // User variables
    private Dictionary<string, object> userVariables = new Dictionary<string, object>();

    /// <summary>
    /// Returns null for an empty name or a missing entry, so a stored null looks the same as a
    /// missing one. Values stay on this peer only: they are not serialized, and Restore clears
    /// them.
    /// </summary>
    public object GetUserVariable(string name)
    {
        if (string.IsNullOrEmpty(name) || !userVariables.ContainsKey(name))
        {
            return null;
        }
        return userVariables[name];
    }

    /// <summary>
    /// Overwrites any earlier value under the same name; an empty or null name is refused with an
    /// error.
    /// </summary>
    public void SetUserVariable(string name, object value)
    {
        if (string.IsNullOrEmpty(name))
        {
            DebugEx.LogError("Cannot set a null or empty user variable");
            return;
        }
        userVariables[name] = value;
    }
}
