/*
 * Holds the level's rules as static state: time and life limits, movement and gravity, goal rules,
 * score multipliers, hosting options and competitive overrides. It also decides on the host when a
 * match ends and who won. A single scene instance, set in Awake, is reflected over to draw the
 * rulebook and host editors and to parse "name=value" settings. Restore resets the per-match
 * counters and, on a non-client, applies the mode overrides, rebuilds teams and sets the starting
 * GameState. Each LateUpdate on the host refreshes spawner counts, then checks the end conditions
 * for the current mode and records teamWon or playerWon. OnSerializeNetworkViewEx streams the
 * timer, state, mode, counters and winners to clients, which cannot set GameState or GameMode
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public class Rulebook : BaseProp
{
    #region Rule names
    /// <summary>
    /// The first five constants are the names of the static bool properties below and are looked up
    /// with GetProperty. The last three name public static fields and are looked up with GetField.
    /// Renaming any of those members breaks the ActiveRules and OnFieldValueChanged lookups.
    /// </summary>
    public const string RULE_FIND_FINISH = "RuleFindFinish";
    public const string RULE_SURVIVE_GAME = "RuleSurviveGame";
    public const string RULE_SCORE_GAME = "RuleScoreGame";
    public const string RULE_DEFEAT_ENEMIES = "RuleDefeatEnemies";
    public const string RULE_DEFEAT_BOSSES = "RuleDefeatBosses";
    public const string RULE_CTF_SCORE = "targetCapturedFlag";
    public const string RULE_FC_TC_SCORE = "targetFragScore";
    public const string RULE_PERKS_DISABLED = "abilities";
    #endregion

    /// <summary>
    /// Snapshot stream that the CANCEL button in RulebookDialog rewinds to position 0 and feeds to
    /// MapSerializer.DeserializeRulebook. While it is null, cancelling just closes the dialog and
    /// keeps every edit already sent.
    /// </summary>
    public static Stream tempRulebook = null;

    /// <summary>
    /// Assigned once in Awake from NetworkViewEx.Convert and put in group 1. It stays null if that
    /// first instance gets none back, and Awake only logs an error in that case.
    /// </summary>
    public static NetworkViewEx nv;

    /// <summary>
    /// Lazily built cache of the public fields whose type derives from BPInstance. It is filled on
    /// the first AreBPInstancesLoaded call and reused from then on.
    /// </summary>
    private static FieldInfo[] bpinstances;

    private static string tip;

    public static int flagCapturedScore = 1000;

    private TakedPictureCamera takedPicCameraVals;
    [HintPrivate]
    public TakedPictureCamera TakedPicCameraVals
    {
        get { return takedPicCameraVals; }
        // Stores a TakedPictureCamera constructed from the given value rather than the argument
        // itself, and logs the value before saving and the stored result after.
        set { DebugEx.Log("Saving TakedPicCameraVals: " + value.ToString()); takedPicCameraVals = new TakedPictureCamera(value); DebugEx.Log("Saved content: " + takedPicCameraVals.ToString()); }
    }

    /// <summary>
    /// Starts as Undefined, which IsSynchronized reads as "no state yet". Clients only overwrite it
    /// through OnSerializeNetworkViewEx and in Restore.
    /// </summary>
    private static GameState currentGameState = GameState.Undefined;
    public static GameState GameState
    {
        get { return currentGameState; }
        set
        {
            // Clients are refused with a warning, so only the host or an offline game changes the
            // state.
            if (NetworkEx.isClient)
            {
                DebugEx.LogWarning("Clients can't change the gamestate.");
                return;
            }
            // Writing the current value again does nothing, so the side effects below run only on
            // a real transition.
            if (currentGameState != value)
            {
                currentGameState = value;

                // Entering Playing resets the old level in Ingame, turns fog back on and restores
                // every team in Net.NetTeams. Entering Ended scrolls the score view back to the
                // top.
                if (currentGameState == GameState.Playing)
                {
                    Ingame.ResetOldLevel();
                    RenderSettings.fog = true;
                    foreach (Team t in Net.NetTeams)
                        t.Restore();
                }
                else if (currentGameState == GameState.Ended)
                {
                    Ingame.scoreScrollViewPos = Vector2.zero;
                }
            }
        }
    }

    private static GameMode currentGameMode = GameMode.Solo;
    public static GameMode GameMode
    {
        get { return currentGameMode; }
        set
        {
            // The client check mirrors GameState, and the warning text is shared with it.
            if (NetworkEx.isClient)
            {
                DebugEx.LogWarning("Clients can't change the gamestate.");
                return;
            }
            if (currentGameMode != value)
            {
                currentGameMode = value;

                // This holds for a server and for offline play. Changing the mode therefore always
                // reruns Restore there, which clears the ActiveRules cache and rebuilds teams for
                // the new mode.
                if (NetworkEx.isServer || (!NetworkEx.isServer && !NetworkEx.isClient))
                {
                    Restore();
                }
            }
        }
    }

    /// <summary>
    /// Set by UpdateEndCondition and SoloGameEndEvaluation, cleared in Restore and sent to clients
    /// in OnSerializeNetworkViewEx. A null value means nobody has won, for example after a tie.
    /// </summary>
    private static NetInstance teamWon = null;
    private static NetInstance playerWon = null;
    public static bool Won
    {
        // Compares the stored winner with the NetInstance found above the local player's team in
        // team modes, or above the player object otherwise. It returns false when there is no
        // local player, and in team mode also when the player has no team.
        get
        {
            NetPlayer me = NetPlayer.Me;
            if (me == null) { return false; }
            Team team = me.Team;

            if (IsTeamMode)
                return team && teamWon == NetInstance.FindInParents(team.gameObject);
            else
                return playerWon == NetInstance.FindInParents(me.gameObject);
        }
    }

    public static bool Lost
    {
        // True when the local side has not won, the mode is not FC and NetPlayer.INeedToCoolDown
        // is false, so an FC match never reports a loss here.
        get { return !Won && currentGameMode != GameMode.FC && !NetPlayer.INeedToCoolDown; ; }
    }

    /// <summary>
    /// The first Rulebook to run Awake. Later instances log a warning and leave it unchanged.
    /// RulebookDialog, DrawSingleRuleGUI and DrawOverrideRule dereference it directly, so they need
    /// a live instance.
    /// </summary>
    public static Rulebook instance = null;

    /// <summary>
    /// End time of the match clock on the MapTime.WorldTime scale. Restore sets it to InitialTimer,
    /// and RemainingTime subtracts the current world time from it.
    /// </summary>
    public static float vTimer = 0f;

    /// <summary>
    /// Recomputed from scratch by UpdateSpawners as the sum over every live spawner. Zeroed in
    /// Restore.
    /// </summary>
    public static int vRemainingEnemies = 0;
    public static int vRemainingBosses = 0;

    /// <summary>
    /// Incremented by CollectEnemyDestroyed. A boss raises both counters, and both are zeroed in
    /// Restore.
    /// </summary>
    private static int vDestroyedEnemies = 0;
    private static int vDestroyedBosses = 0;

    /// <summary>
    /// Latched to true once any spawner refresh sees a remaining enemy or boss. The "defeat all"
    /// rules need it, so a level whose spawners have produced nothing yet does not count as
    /// cleared.
    /// </summary>
    private static bool vAtLeastOneEnemySpawned = false;
    private static bool vAtLeastOneBossSpawned = false;

    public static int DestroyedEnemies { get { return vDestroyedEnemies; } }
    public static int DestroyedBosses { get { return vDestroyedBosses; } }

    #region Game rules
    /// <summary>
    /// Every rule property follows one pattern. The getter passes the backing field to
    /// Watcher.Check and the setter passes the new value to Watcher.Update before storing it, each
    /// under the backing field's name. RulebookDialog finds these members through their GeneralRule
    /// or MultiplayerRule attribute.
    /// </summary>
    [GeneralRule]
    [Hint("Timer", "The time limit to complete the level, in seconds. 0 means no limit.", "0:10000:1")]
    public static int InitialTimer
    {
        // Restore copies this into vTimer. A value of 0 disables every timeout branch in the end
        // evaluation, because each of them tests InitialTimer != 0. CC mode forces it to 0, and
        // competitive modes replace it with overrideInitialTimer.
        get { Watcher.Check("initialTimer", initialTimer, 0); return initialTimer; }
        set { Watcher.Update("initialTimer", value, 0); initialTimer = value; }
    } static int initialTimer = 600;

    [Hint("Initial Lives", "Amount of lives when starting the level. -1 means infinite lives.", "-1:100:1")]
    [GeneralRule]
    public static int InitialLives
    {
        // CC mode forces -1, and competitive modes replace it with overrideInitialLives. It is
        // also sent to clients in OnSerializeNetworkViewEx, so they always see the host's value.
        get { Watcher.Check("initialLives", initialLives, 0); return initialLives; }
        set { Watcher.Update("initialLives", value, 0); initialLives = value; }
    } static int initialLives = 3;

    [Hint("Gravity Force", "Lower gravity will make everything floaty, greater gravity makes you fall faster.", "1:20:0.1")]
    [GeneralRule]
    public static float GravityForce
    {
        // Only reaches Physics.gravity as a downward vector in Awake and in Restore on a
        // non-client. Setting the property alone does not change the physics until one of those
        // runs.
        get { Watcher.Check("gravityForce", gravityForce, 0); return gravityForce; }
        set { Watcher.Update("gravityForce", value, 0); gravityForce = value; }
    } static float gravityForce = 9.8f;

    [GeneralRule]
    [Hint("Extra Life Score", "Players will get an extra life every time they get this amount of points.", "0:50000:500")]
    public static int ExtraLifeScore
    {
        get { Watcher.Check("extraLifeScore", extraLifeScore, 0); return extraLifeScore; }
        set { Watcher.Update("extraLifeScore", value, 0); extraLifeScore = value; }
    } static int extraLifeScore = 10000;

    [GeneralRule]
    [Hint("Extra Time Score", "Players will get 30 extra seconds every time they get this amount of points.", "0:30000:500")]
    public static int ExtraTimeScore
    {
        get { Watcher.Check("extraTimeScore", extraTimeScore, 0); return extraTimeScore; }
        // RulebookDialog sets this to 0 when the Survive rule is switched on in the same pass.
        set { Watcher.Update("extraTimeScore", value, 0); extraTimeScore = value; }
    } static int extraTimeScore = 3000;

    [GeneralRule]
    [Hint("Jump Velocity", "Jump velocity.", "0:10:0.1")]
    public static float JumpSpeed
    {
        get { Watcher.Check("jumpSpeed", jumpSpeed, 0); return jumpSpeed; }
        // ResetToDefault writes 6.5 here, not the 7 of the initializer.
        set { Watcher.Update("jumpSpeed", value, 0); jumpSpeed = value; }
    } static float jumpSpeed = 7f;

    [Hint("Walk Speed", "Walk speed.", "1:10:0.1")]
    [GeneralRule]
    public static float WalkSpeed
    {
        get { Watcher.Check("walkSpeed", walkSpeed, 0); return walkSpeed; }
        set { Watcher.Update("walkSpeed", value, 0); walkSpeed = value; }
    } static float walkSpeed = 4f;

    [HintTitled("Skybox", "The default skybox.")]
    [GeneralRule]
    public static BPISkybox defaultSkybox = null;

    /// <summary>
    /// OnFieldValueChanged only ever turns RenderSettings.fog off when this is cleared. Fog comes
    /// back on when the GameState setter enters Playing.
    /// </summary>
    public static bool previewFog = true;
    public static bool previewSun = true;

    [HintTitled("Music", "The default music.")]
    [GeneralRule]
    public static BPIMusic defaultMusic = null;
    #endregion

    #region Game rules checks
    [HintTitled("Find the Finish Flag", "Find the Finish Flag.")]
    [GeneralRule]
    public static bool RuleFindFinish
    {
        // OnFieldValueChanged switches this back on whenever all five goal rules end up false
        // outside map serialization, so at least one goal normally stays set.
        get { Watcher.Check("ruleFindFinish", ruleFindFinish, 0); return ruleFindFinish; }
        set { Watcher.Update("ruleFindFinish", value, 0); ruleFindFinish = value; }
    } static bool ruleFindFinish = true;

    [HintTitled("Survive the time limit", "Survive the time limit.")]
    [GeneralRule]
    public static bool RuleSurviveGame
    {
        get { Watcher.Check("ruleSurviveGame", ruleSurviveGame, 0); return ruleSurviveGame; }
        set { Watcher.Update("ruleSurviveGame", value, 0); ruleSurviveGame = value; }
    } static bool ruleSurviveGame = false;

    [GeneralRule]
    [HintTitled("Beat the Score", "Beat the Score.")]
    public static bool RuleScoreGame
    {
        get { Watcher.Check("ruleScoreGame", ruleScoreGame, 0); return ruleScoreGame; }
        set { Watcher.Update("ruleScoreGame", value, 0); ruleScoreGame = value; }
    } static bool ruleScoreGame = false;

    [Hint("Target Score", "Points required to complete the level. $COLLECTABLE_POINTS$", "10:100000:10")]
    [GeneralRule]
    public static int TargetScore
    {
        // Compared with >= against the team score in team modes and the player score otherwise.
        // For example, a target of 1000 with a team score of 950 is not yet met.
        get { Watcher.Check("targetScore", targetScore, 0); return targetScore; }
        set { Watcher.Update("targetScore", value, 0); targetScore = value; }
    } static int targetScore = 1000;

    [GeneralRule]
    [HintTitled("Defeat the Enemies", "Defeat the Enemies.")]
    public static bool RuleDefeatEnemies
    {
        get { Watcher.Check("ruleDefeatEnemies", ruleDefeatEnemies, 0); return ruleDefeatEnemies; }
        set { Watcher.Update("ruleDefeatEnemies", value, 0); ruleDefeatEnemies = value; }
    } static bool ruleDefeatEnemies = false;

    [GeneralRule]
    [Hint("Number of Enemies to Defeat", "Defeated enemies required to complete the level. 0 Means all enemies.", "0:100:1")]
    public static int NumberOfEnemiesToDefeat
    {
        // 0 switches DefeatEnemiesRuleAchieved to "every spawned enemy gone" mode. Any other value
        // is a count of destroyed enemies to reach.
        get { Watcher.Check("numberOfEnemiesToDefeat", numberOfEnemiesToDefeat, 0); return numberOfEnemiesToDefeat; }
        set { Watcher.Update("numberOfEnemiesToDefeat", value, 0); numberOfEnemiesToDefeat = value; }
    } static int numberOfEnemiesToDefeat = 1;

    [GeneralRule]
    [HintTitled("Defeat the Bosses", "Defeat the Bosses.")]
    public static bool RuleDefeatBosses
    {
        get { Watcher.Check("ruleDefeatBosses", ruleDefeatBosses, 0); return ruleDefeatBosses; }
        set { Watcher.Update("ruleDefeatBosses", value, 0); ruleDefeatBosses = value; }
    } static bool ruleDefeatBosses = false;

    [Hint("Number of Bosses to Defeat", "Defeated bosses required to complete the level. 0 Means all bosses.", "0:100:1")]
    [GeneralRule]
    public static int NumberOfBossesToDefeat
    {
        // Same meaning as NumberOfEnemiesToDefeat, applied to bosses.
        get { Watcher.Check("numberOfBossesToDefeat", numberOfBossesToDefeat, 0); return numberOfBossesToDefeat; }
        set { Watcher.Update("numberOfBossesToDefeat", value, 0); numberOfBossesToDefeat = value; }
    } static int numberOfBossesToDefeat = 1;
    #endregion

    #region Game rules multipliers
    [GeneralRule]
    [Hint("Lives Left Multiplier", "Points player gets for every life left.", "0:5000:50")]
    public static int MultiplierLivesLeft
    {
        // Used by ComputeFinalScore, which multiplies it by the lives left of the player, or of
        // the team in team modes.
        get { Watcher.Check("multiplierLivesLeft", multiplierLivesLeft, 0); return multiplierLivesLeft; }
        set { Watcher.Update("multiplierLivesLeft", value, 0); multiplierLivesLeft = value; }
    } static int multiplierLivesLeft = 1000;

    [GeneralRule]
    [Hint("Time Left Multiplier", "Points player gets for every second left.", "0:100:1")]
    public static int MultiplierTimeLeft
    {
        // Only Solo mode adds the time bonus in ComputeFinalScore, as the remaining seconds
        // rounded up times this value.
        get { Watcher.Check("multiplierTimeLeft", multiplierTimeLeft, 0); return multiplierTimeLeft; }
        set { Watcher.Update("multiplierTimeLeft", value, 0); multiplierTimeLeft = value; }
    } static int multiplierTimeLeft = 1;

    [GeneralRule]
    [Hint("Score Multiplier", "Points multiplier.", "0.25:10:0.25")]
    public static float MultiplierScore
    {
        // Float factor on the raw score in ComputeFinalScore. The product is rounded with
        // Mathf.RoundToInt.
        get { Watcher.Check("multiplierScore", multiplierScore, 0); return multiplierScore; }
        set { Watcher.Update("multiplierScore", value, 0); multiplierScore = value; }
    } static float multiplierScore = 1f;

    [GeneralRule]
    [Hint("Enemy Score Multiplier", "Multiply the score given by an enemy.", "0:100:0.5")]
    public static float EnemyScoreMult
    {
        get { Watcher.Check("enemyScoreMult", enemyScoreMult, 0); return enemyScoreMult; }
        set { Watcher.Update("enemyScoreMult", value, 0); enemyScoreMult = value; }
    } static float enemyScoreMult = 1f;

    [HintTitled("Enemies Give Points On Kill Only", "When enabled, only killed enemies give points to the player.")]
    [GeneralRule]
    public static bool EnemyGivesPointsOnKillOnly
    {
        get { Watcher.Check("enemyGivesPointsOnKillOnly", enemyGivesPointsOnKillOnly, 0); return enemyGivesPointsOnKillOnly; }
        set { Watcher.Update("enemyGivesPointsOnKillOnly", value, 0); enemyGivesPointsOnKillOnly = value; }
    } static bool enemyGivesPointsOnKillOnly = false;
    #endregion

    #region Other options
    /// <summary>
    /// Read by CanShowGizmos and CanShowTriggerConnections. Outside design mode they only take
    /// effect in Test mode.
    /// </summary>
    public static bool showGizmos = false;
    public static bool showTriggers = true;
    #endregion

    /// <summary>
    /// Cache behind ActiveRules. Only Restore clears it, so rule flag edits made without a Restore
    /// are not reflected until the next one.
    /// </summary>
    private static FieldValue[] rulesValues = null;
    public static FieldValue[] ActiveRules
    {
        get
        {
            // The list is built once per Restore and then returned as the same array. If there is
            // no instance, an empty array is cached.
            if (rulesValues == null)
            {
                List<FieldValue> activeRules = new List<FieldValue>();
                if (instance)
                {
                    switch (GameMode)
                    {
                        // Team-score modes show only the score target field: targetCapturedFlag
                        // for CTF and AtmoBall, targetFragScore for FC and TC.
                        case GameMode.CTF:
                        case GameMode.AtmoBall:
                            activeRules.Add(new FieldValue(instance.GetType().GetField(RULE_CTF_SCORE), true));
                            break;
                        case GameMode.FC:
                            activeRules.Add(new FieldValue(instance.GetType().GetField(RULE_FC_TC_SCORE), true));
                            break;
                        case GameMode.TC:
                            activeRules.Add(new FieldValue(instance.GetType().GetField(RULE_FC_TC_SCORE), true));
                            break;

                        default:
                            // In Solo or Test, the abilities field is listed first whenever
                            // abilities are not fully On.
                            if (ShowDisallowedAbilitiesWarning && abilities.currentState != AbilitiesOptions.AbilitiesState.On)
                                activeRules.Add(new FieldValue(instance.GetType().GetField(RULE_PERKS_DISABLED), true));

                            // Each goal rule is listed with its current bool value. For example,
                            // Solo with only RuleScoreGame set gives five entries, and only the
                            // score entry is true.
                            activeRules.Add(new FieldValue(instance.GetType().GetProperty(RULE_FIND_FINISH), RuleFindFinish));
                            activeRules.Add(new FieldValue(instance.GetType().GetProperty(RULE_SCORE_GAME), RuleScoreGame));
                            activeRules.Add(new FieldValue(instance.GetType().GetProperty(RULE_SURVIVE_GAME), RuleSurviveGame));
                            activeRules.Add(new FieldValue(instance.GetType().GetProperty(RULE_DEFEAT_ENEMIES), RuleDefeatEnemies));
                            activeRules.Add(new FieldValue(instance.GetType().GetProperty(RULE_DEFEAT_BOSSES), RuleDefeatBosses));

                            // With no goal enabled the whole list is emptied, including the
                            // abilities entry. UpdateEndCondition then skips evaluation in Test
                            // mode.
                            if (!RuleFindFinish && !RuleScoreGame && !RuleSurviveGame && !RuleDefeatEnemies && !RuleDefeatBosses)
                                activeRules.Clear();
                            break;
                    }
                }
                rulesValues = activeRules.ToArray();

            }
            return rulesValues;

        }
    }

    public static Rulebook Instance { get { return instance; } }

    /// <summary>
    /// Competitive team modes are TC, CTF and AtmoBall. Combat modes are TC and FC. Competitive
    /// modes are the union, so FC is competitive but not a team mode. Coop is the only cooperative
    /// team mode.
    /// </summary>
    public static bool IsCompetitiveTeamMode { get { return currentGameMode == GameMode.TC || currentGameMode == GameMode.CTF || currentGameMode == GameMode.AtmoBall; } }

    public static bool IsCombatMode { get { return currentGameMode == GameMode.TC || currentGameMode == GameMode.FC; } }

    public static bool IsCompetitiveMode { get { return IsCombatMode || currentGameMode == GameMode.CTF || currentGameMode == GameMode.AtmoBall; } }

    public static bool IsCooperativeTeamMode { get { return currentGameMode == GameMode.Coop; } }

    public static bool IsTeamMode { get { return IsCompetitiveTeamMode || IsCooperativeTeamMode; } }

    public static bool IsSoloMode { get { return currentGameMode == GameMode.Solo; } }

    /// <summary>
    /// The abilities warning in ActiveRules applies only to Solo and Test.
    /// </summary>
    public static bool ShowDisallowedAbilitiesWarning { get { return (IsSoloMode || GameMode == GameMode.Test); } }

    /// <summary>
    /// Every mode except Solo, CC and Test waits in NotReady after Restore until StartTheMatch
    /// moves it to Playing.
    /// </summary>
    public static bool GameModeNeedsReady { get { return (currentGameMode != GameMode.Solo) && (currentGameMode != GameMode.CC) && (currentGameMode != GameMode.Test); } }

    public static bool GameModeSpawnsEnemies
    {
        get {
            // Competitive modes spawn enemies only when the host has turned overrideEnemiesEnabled
            // on.
            return GameMode == GameMode.Test || GameMode == GameMode.CC || GameMode == GameMode.Solo || GameMode == GameMode.Coop || (IsCompetitiveMode && overrideEnemiesEnabled);
        }
    }

    /// <summary>
    /// Coop is the only mode without hot join.
    /// </summary>
    public static bool GameModeAllowsHotJoin { get { return !IsCooperativeTeamMode; } }

    public static bool GameModeRemovesTokenOnSuicide { get { return GameMode == GameMode.FC || GameMode == GameMode.TC; } }

    /// <summary>
    /// Clients are Undefined from Restore until the host's state arrives. IsReady additionally
    /// excludes the NotReady lobby phase.
    /// </summary>
    public static bool IsSynchronized { get { return GameState != GameState.Undefined; } }

    public static bool IsReady { get { return IsSynchronized && GameState != GameState.NotReady; } }

    public static bool AreBPInstancesLoaded
    {
        get
        {
            // While WebCC is active, resources are never waited on.
            if (WebCC.IsActive)
                return true;

            bool ret = true;
            if (bpinstances == null)
            {
                List<FieldInfo> tmp = new List<FieldInfo>();
                // GetFields with no binding flags returns public fields only, so private fields of
                // BPInstance types are never checked.
                foreach (FieldInfo fi in typeof(Rulebook).GetFields())
                    if (fi.FieldType.IsSubclassOf(typeof(BPInstance)))
                        tmp.Add(fi);
                bpinstances = tmp.ToArray();
            }
            // The loop does not stop at the first missing resource, so each missing one can be
            // reported. A null field value counts as loaded.
            foreach (FieldInfo fi in bpinstances)
            {
                object value = fi.GetValue(null);
                BPInstance bpi = value as BPInstance;
                if (bpi != null)
                {
                    if (AtmoResources.Get(bpi.Name, 0, "AreBPInstancesLoaded") == null)
                    {
                        float now = Time.realtimeSinceStartup;
                        // The warning is throttled to once per 10 seconds of real time, with
                        // lastWarningTime shared across all fields.
                        if (now - lastWarningTime > 10f)
                        {
                            lastWarningTime = now;
                            DebugEx.LogWarning("Waiting for " + fi.Name + " resource: " + bpi.Name);
                        }
                        ret = false;
                    }
                }
            }
            return ret;
        }
    }

    private static GameObject defaultMusicGO = null;
    public static GameObject DefaultMusicGO
    {
        get
        {
            // Lazily builds an inactive copy of the MusicItem resource's object, named after the
            // resource. It returns null until a music is set and every BP resource is loaded, so
            // Update simply polls it each frame.
            if (defaultMusic != null && defaultMusicGO == null && AreBPInstancesLoaded)
            {
                Component musicItemComponent = AtmoResources.GetComponentFromResource<MusicItem>(defaultMusic.Name);
                if (musicItemComponent)
                {
                    defaultMusicGO = (GameObject)Instantiate(musicItemComponent.gameObject);
                    defaultMusicGO.name = defaultMusic.Name;
                    // The copy serves only as a template: Update reads the clip from it, and it is
                    // never shown.
                    defaultMusicGO.SetActiveRecursively(false);
                }
            }
            return defaultMusicGO;
        }
    }
    public static BPIMusic DefaultMusic
    {
        get { return defaultMusic; }
        set
        {
            // The cached copy is destroyed first so the next DefaultMusicGO call rebuilds it for
            // the new choice. A null value falls back to LoadDefaultMusic, which calls this setter
            // again with a new non-null BPIMusic, so the recursion stops after one step.
            DestroyImmediate(defaultMusicGO);
            if (value != null)
                defaultMusic = value;
            else
                LoadDefaultMusic();
        }
    }

    private static GameObject defaultSkyboxGO = null;
    public static GameObject DefaultSkyboxGO
    {
        get
        {
            // Same lazy pattern as DefaultMusicGO, using the SkyboxItem component.
            if (defaultSkybox != null && defaultSkyboxGO == null && AreBPInstancesLoaded)
            {
                Component skyboxItemComponent = AtmoResources.GetComponentFromResource<SkyboxItem>(defaultSkybox.Name);
                if (skyboxItemComponent)
                {
                    defaultSkyboxGO = (GameObject)Instantiate(skyboxItemComponent.gameObject);
                    defaultSkyboxGO.name = defaultSkybox.Name;
                    defaultSkyboxGO.SetActiveRecursively(false);
                }
            }
            return defaultSkyboxGO;
        }
    }

    public static BPISkybox DefaultSkybox
    {
        get { return defaultSkybox; }
        set
        {
            // Mirrors DefaultMusic: destroys the cached copy, then stores the value or falls back
            // to LoadDefaultSkybox.
            DestroyImmediate(defaultSkyboxGO);
            if (value != null)
                defaultSkybox = value;
            else
                LoadDefaultSkybox();
        }
    }

    protected override void Awake()
    {
        // The base Awake runs before the duplicate check, so even a rejected second instance gets
        // the BaseProp setup. It never sets gravity or nv, though.
        base.Awake();
        if (instance != null)
        {
            DebugEx.LogWarning("There can be only one Rulebook instance");
            return;
        }
        instance = this;
        // Applies the gravity rule at scene start, before any Restore.
        Physics.gravity = -Vector3.up * GravityForce;
        nv = NetworkViewEx.Convert(this, NetworkViewEx.SceneIDs.Rulebook);
        if (nv)
        {
            nv.group = 1;
        }
        else
        {
            DebugEx.LogError("Rulebook has no associated NetworkView");
        }
    }

    void Start()
    {
        // Both loads go through the property setters, so any cached skybox or music object is
        // destroyed and rebuilt lazily later.
        LoadDefaultSkybox();
        LoadDefaultMusic();
    }

    public static int SetParseRuleValue(string value)
    {
        // Returns -1 when there is no instance or no input, otherwise 1 or 0 from BaseProp.Parse.
        // The input has the "name=value" form that SetRuleValue builds.
        if (instance == null) { DebugEx.LogError("No instance in Rulebook!?"); return -1; }
        if (value == null) { DebugEx.LogError("Trying to SetParseRuleValue a null value"); return -1; }
        return instance.Parse(value) ? 1 : 0;
    }

    /// <summary>
    /// Joins the name and value with '=' before parsing. For example, ("canHostSolo", "True")
    /// parses "canHostSolo=True". A missing instance only logs a warning here and returns -1.
    /// </summary>
    public static int SetRuleValue(string propertyName, string propertyValue)
    {
        if (instance)
            return instance.Parse(propertyName + '=' + propertyValue) ? 1 : 0;
        else
        {
            DebugEx.LogWarning("No instance in Rulebook!?");
            return -1;
        }
    }

    public static void Restore()
    {
        // The ActiveRules cache is dropped first so the next read reflects the current mode and
        // rules.
        rulesValues = null;
        GameHUD.skipFeedbackFrame = true;
        if (!NetworkEx.isClient)
        {
            // CC mode always runs without a timer and with infinite lives.
            if (currentGameMode == GameMode.CC)
            {
                InitialTimer = 0;
                InitialLives = -1;
            }
            else if (IsCompetitiveMode)
            {
                // Competitive modes copy the host's session overrides over the map's own values.
                // This happens before vTimer is set below, so the clock uses the overridden timer.
                InitialLives = overrideInitialLives;
                InitialTimer = overrideInitialTimer;
                targetFragScore = overrideTargetFragScore;
                targetCapturedFlag = overrideTargetCapturedFlag;
            }
            Physics.gravity = -Vector3.up * GravityForce;
        }
        teamWon = null;
        playerWon = null;
        // The clock restarts at InitialTimer on the world time scale. With InitialTimer 600,
        // RemainingTime reads 600 minus the current world time.
        vTimer = InitialTimer;
        vRemainingBosses = 0;
        vRemainingEnemies = 0;
        vDestroyedEnemies = 0;
        vDestroyedBosses = 0;
        vAtLeastOneEnemySpawned = false;
        vAtLeastOneBossSpawned = false;
        // Enemy destructions reported during the reset are ignored until the next UpdateSpawners
        // call clears this flag.
        skipCollectEnemyDestroyed = true;
        UpdateSkybox();
        Map.InvalidateRulebookHash();
        // A zero time lets the next UpdateSpawners recount as soon as its frame countdown allows.
        lastUpdateSpawnersTime = 0f;
        DisallowedAbilityUsed = false;
        if (NetworkEx.isClient)
        {
            // Clients drop their state to Undefined until the host's serialization arrives, and
            // ask MapNet to rebuild the map network views.
            DebugEx.Log("Restoring Rulebook on Client... currentGameState: " + currentGameState);
            currentGameState = GameState.Undefined;
            MapNet.RequestRecreateMapNetworkViews();
        }
        else
        {
            // StartTheMatch clears removeTeamsOnRestore around Map.Restore so lobby teams survive.
            // Otherwise teams are rebuilt: one "Coop" team, or "Blue" and "Red" for TC, CTF and
            // AtmoBall, and none for the other modes.
            if (removeTeamsOnRestore)
            {
                Team.RemoveTeams();
                switch (currentGameMode)
                {
                    case GameMode.Coop:
                        Team.CreateTeam("Coop");
                        break;
                    case GameMode.TC:
                    case GameMode.CTF:
                    case GameMode.AtmoBall:
                        Team.CreateTeam("Blue");
                        Team.CreateTeam("Red");
                        break;
                }
                Team.RestoreTeams();
            }

            // Goes through the GameState setter, which only runs the Playing side effects when the
            // previous state was different.
            GameState = GameModeNeedsReady ? GameState.NotReady : GameState.Playing;
        }
    }

    public static void ResetSkybox()
    {
        // LoadDefaultSkybox destroys the cached skybox object. UpdateSkybox then rebuilds it
        // through DefaultSkyboxGO and applies it.
        LoadDefaultSkybox();
        UpdateSkybox();
    }

    public static void UpdateSkybox()
    {
        // Does nothing until the BP resources are loaded, because DefaultSkyboxGO stays null
        // before that.
        if (DefaultSkybox != null && DefaultSkyboxGO)
        {
            // Only the first SkyboxItem under the template, inactive ones included, receives the
            // skybox.
            foreach (SkyboxItem si in DefaultSkyboxGO.GetComponentsInChildren<SkyboxItem>(true))
            {
                DefaultSkybox.Apply(si.gameObject);
                break;
            }
        }
    }

    public static void ResetMusic()
    {
        LoadDefaultMusic();
    }

    public static void ResetToDefault(bool afterLoading)
    {
        // Writes every rule's default, reloads skybox and music, then runs Restore so counters,
        // teams and state follow the new values.
        DebugEx.Log("ResetToDefault " + afterLoading);
        InitialTimer = 600;
        InitialLives = 3;
        JumpSpeed = 6.5f;
        WalkSpeed = 4f;
        GravityForce = 9.8f;
        RuleFindFinish = true;
        RuleSurviveGame = false;
        RuleScoreGame = false;
        TargetScore = 500;
        RuleDefeatEnemies = false;
        NumberOfEnemiesToDefeat = 1;
        RuleDefeatBosses = false;
        NumberOfBossesToDefeat = 1;
        MultiplierLivesLeft = 1000;
        MultiplierTimeLeft = 1;
        MultiplierScore = 1f;
        EnemyScoreMult = 1f;
        EnemyGivesPointsOnKillOnly = false;
        friendlyFireEnabled = false;
        playerScoreMultiplier = 1f;
        previewFog = true;
        ExtraLifeScore = 10000;
        ExtraTimeScore = 3000;
        flagCapturedScore = 1000;
        targetCapturedFlag = 3;
        targetFragScore = 10;
        canHostSolo = true;
        canHostCoOp = false;
        canHostCaptureTheFlag = false;
        canHostDeathMatch = false;
        canHostTeamDeathMatch = false;
        canHostAtmoBall = false;
        minAmountPlayersCompetitive = 2;
        maxAmountPlayersCompetitive = 8;
        minAmountPlayersCooperative = 2;
        maxAmountPlayersCooperative = 4;
        // A fresh AbilitiesOptions is created and then explicitly set to On.
        abilities = new AbilitiesOptions();
        abilities.currentState = AbilitiesOptions.AbilitiesState.On;
        fpsMode = false;
        ResetSkybox();
        ResetMusic();
        Restore();
        // With afterLoading set, Update runs ResetToDefault once more when loading is over.
        // Without a loading screen that happens on the third Update. If a loading screen shows at
        // any point, it happens on the first frame after the screen hides.
        resetToDefaultAfterLoading = afterLoading ? 3 : 0;
    }

    #region Session options
    [HintTitled("Abilities", "Are abilities allowed?")]
    [GeneralRule]
    public static AbilitiesOptions abilities = new AbilitiesOptions();

    [HintPrivate]
    public static List<string> allowedAbilities = new List<string>();

    [HintTitled("FPS Mode", "Enabling this locks the view in FPS mode.")]
    [GeneralRule]
    public static bool fpsMode = false;

    [Hint("Player Score Multiplier", "Multiply the score given by killing another player in Multiplayer", "0:100:0.5")]
    [MultiplayerRule]
    public static float playerScoreMultiplier = 1f;

    [HintPrivate]
    [MultiplayerRule]
    public static bool friendlyFireEnabled = false;

    [HintTitled("Can play Solo", "The map can be played Solo.")]
    [MultiplayerRule]
    public static bool canHostSolo = true;

    [MultiplayerRule]
    [HintTitled("Can host CoOp", "The map can be played as Cooperatively.")]
    public static bool canHostCoOp = false;

    [Hint("Min Players CoOp", "The minimum amount of players required to play this map on Cooperative.", "2:8:1")]
    [MultiplayerRule]
    public static int minAmountPlayersCooperative = 2;

    [Hint("Max Players CoOp", "The maximum amount of players required to play this map on Cooperative.", "2:8:1")]
    [MultiplayerRule]
    public static int maxAmountPlayersCooperative = 4;

    [HintTitled("Can host Free Combat", "The map can be played as Free Combat.")]
    [MultiplayerRule]
    public static bool canHostDeathMatch = false;

    [HintTitled("Can host Team Combat", "The map can be played as Team Combat.")]
    [MultiplayerRule]
    public static bool canHostTeamDeathMatch = false;

    [Hint("FC/TC Target Score", "Amount of KO's a player or team has to achieve to win. 0 means no limit.", "1:50:1")]
    [MultiplayerRule]
    public static int targetFragScore = 10;

    [MultiplayerRule]
    [HintTitled("Can host CTF", "The map can be played as Capture The Flag.")]
    public static bool canHostCaptureTheFlag = false;

    [HintTitled("Can host AtmoBall", "The map can be played as AtmoBall.")]
    [MultiplayerRule]
    public static bool canHostAtmoBall = false;

    [Hint("Team Target Score", "Amount of points needed for one team to win. 0 means no limit. (Atmoball / CTF)", "1:50:1")]
    [MultiplayerRule]
    public static int targetCapturedFlag = 3;

    [Hint("Min Players Competitive", "The minimum amount of players required to play this map on Competitive.", "2:16:1")]
    [MultiplayerRule]
    public static int minAmountPlayersCompetitive = 2;

    [Hint("Max Players Competitive", "The maximum amount of players required to play this map on Competitive.", "2:16:1")]
    [MultiplayerRule]
    public static int maxAmountPlayersCompetitive = 8;

    [OverrideRule("Timer", "This will override the default map timer. 0 means no time limit.", "0:15:5")]
    public static int overrideInitialTimer = 300;

    [OverrideRule("Lives", "This will override the default amount of lives when starting the level. -1 means infinite lives.", "-1:100:1")]
    public static int overrideInitialLives = -1;

    [OverrideRule("Enemies", "This will enable enemies in competitive multiplayer sessions.", "")]
    public static bool overrideEnemiesEnabled = false;

    [OverrideRule("FC/TC Score", "This will override the default target score for Free Combat and Team Combat multiplayer sessions. 0 means no limit.", "0:50:1")]
    public static int overrideTargetFragScore = 10;

    [OverrideRule("Team Score", "This will override the default target score for Capture The Flag and Atmo Ball multiplayer sessions. 0 means no limit.", "0:30:1")]
    public static int overrideTargetCapturedFlag = 3;
    #endregion

    #region GUI

    #region Rule book dialog

    /// <summary>
    /// Shared throttle timestamp for the AreBPInstancesLoaded warning.
    /// </summary>
    private static float lastWarningTime = 0f;
    /// <summary>
    /// Cleared only for the duration of Map.Restore inside StartTheMatch.
    /// </summary>
    private static bool removeTeamsOnRestore = true;
    /// <summary>
    /// Frame countdown consumed by Update; 0 means no pending reset.
    /// </summary>
    private static int resetToDefaultAfterLoading = 0;

    private static string[] dialogTabs = new string[] { "GLOBAL", "MULTIPLAYER" };
    private static int currentSelectedTab = 0;
    private static Vector2 scrollPosition = Vector2.zero;

    /// <summary>
    /// Runs on every IMGUI event. It reflects over all public properties and fields, draws the
    /// members whose Rule attribute matches the selected tab, and sends any changed value through
    /// Map.SetRulebookField instead of writing it directly.
    /// </summary>
    public static DialogAction RulebookDialog(Popup popup)
    {
        DialogAction action = DialogAction.None;
        GUILayoutEx.DrawTitle(popup.area, "Rulebook");
        GUILayoutEx.BeginDialog(popup.area);

        if (Game.DevMode)
            if (GUILayout.Button("MapDebug")) MapDebug.Show();

        // Tab 0 shows GeneralRule members and tab 1 shows MultiplayerRule members.
        currentSelectedTab = GUILayout.SelectionGrid(currentSelectedTab, dialogTabs, 2, Skins.AtmoSkin.Tab, GUILayout.Width(200f));
        scrollPosition = GUILayout.BeginScrollView(scrollPosition);
        GUILayout.BeginVertical(GUILayout.Width(popup.area.width - 60));

        List<MemberInfo> memberInfos = new List<MemberInfo>();
        memberInfos.AddRange(instance.GetType().GetProperties());
        memberInfos.AddRange(instance.GetType().GetFields());

        // Snapshot of the Survive rule, used after the loop to detect it being switched on in this
        // pass.
        bool prevRuleSurviveGame = RuleSurviveGame;
        foreach (MemberInfo mi in memberInfos)
        {
            // Each attribute derived from Rule is handled, so a member carrying two Rule
            // attributes is visited twice.
            foreach (object attribute in mi.GetCustomAttributes(typeof(Rule), false))
            {
                FieldInfo fi = mi as FieldInfo;
                PropertyInfo pi = mi as PropertyInfo;
                object value = null;
                if (fi != null)
                    value = fi.GetValue(instance);
                else if (pi != null)
                    value = pi.GetValue(instance, null);
                object value2 = value;

                if (currentSelectedTab == 0 && attribute is GeneralRule)
                {
                    GUILayoutEx.DrawHorizontalSeparator();
                    value2 = DoGUI(mi, value, instance);
                }
                else if (currentSelectedTab == 1 && attribute is MultiplayerRule && mi.Name != "friendlyFireEnabled")
                {
                    GUILayoutEx.DrawHorizontalSeparator();
                    value2 = DoGUI(mi, value, instance);
                }

                // Changes are detected by comparing the GetHashCode of the old and new values.
                // Members not drawn on this tab keep value2 equal to value and are never sent.
                if (value2.GetHashCode() != value.GetHashCode())
                    Map.SetRulebookField(new FieldValue(mi, value2));
            }
        }

        if (RuleSurviveGame && prevRuleSurviveGame != RuleSurviveGame)
            ExtraTimeScore = 0;

        GUILayout.EndVertical();
        GUILayout.EndScrollView();
        GUILayout.FlexibleSpace();

        GUILayoutEx.EndDialog();

        GUILayoutEx.BeginDialogButtonArea(popup.area, true);

        // SAVE only closes the dialog, because every edit was already sent as it happened.
        if (GUILayout.Button("SAVE"))
            action = DialogAction.Close;

        if (GUILayout.Button("CANCEL"))
        {
            // CANCEL rewinds the snapshot and deserializes it, restoring the rulebook to its state
            // when the snapshot was taken.
            if (tempRulebook != null)
            {
                tempRulebook.Position = 0;
                BinaryReader reader = new BinaryReader(tempRulebook);
                MapSerializer.DeserializeRulebook(reader, true);
            }

            action = DialogAction.Close;
        }
        GUILayoutEx.EndDialogButtonArea();
        Tooltip.DrawTooltip();
        return action;
    }
    #endregion

    #region Room settings
    public static float CREATE_SESSION_LABEL_HEIGHT = 25f;
    public static float CREATE_SESSION_LABEL_WIDTH = 100f;
    public static float CREATE_SESSION_TEXTFIELD_WIDTH = 200f;
    public static float CREATE_SESSION_SLIDER_WIDTH = 140f;
    public static float CREATE_SESSION_VALUE_WIDTH = 30f;

    /// <summary>
    /// Parallel to timeSettings, which holds the checked state of each label and acts as a radio
    /// group. Index 3 is the no-limit choice.
    /// </summary>
    public static string[] timeLimits = new string[4] {
        "5 Minutes",
        "10 Minutes",
        "15 Minutes",
        "No time limit" };

    public static bool[] timeSettings = new bool[4] { true, false, false, false };
    public static int selectedOverrideTimeLimit = 0;

    public static void DrawSingleRuleGUI(string varName)
    {
        // Looks up a public field by name and draws nothing if there is none. Unlike
        // RulebookDialog, a change is written straight to the field and reported through
        // OnModified.
        FieldInfo fieldInfo = instance.GetType().GetField(varName);
        if (fieldInfo != null)
        {
            object oldObj = fieldInfo.GetValue(instance);
            object newObj = BaseProp.DoGUI(fieldInfo, oldObj, instance, false);
            if (newObj.GetHashCode() != oldObj.GetHashCode())
            {
                if (fieldInfo != null)
                    fieldInfo.SetValue(instance, newObj);
                instance.OnModified(fieldInfo.Name);
            }
        }
    }

    public static void DrawOverrideRule(FieldInfo fi)
    {
        Color bgColor = new Color(1f, 1f, 1f, 0.8f);

        // The current value is read once. For numeric fields it is replaced by the slider's
        // rounded result, and it is written back only when its hash differs from the stored value.
        object oldVal = fi.GetValue(instance);

        // One row is drawn per OverrideRule attribute on the field.
        foreach (OverrideRule or in fi.GetCustomAttributes(typeof(OverrideRule), false))
        {
            GUILayout.BeginHorizontal();
            GUILayoutEx.Label(or.title, GUILayoutEx.LabelStyle(16, FontStyle.Normal, TextAnchor.MiddleRight, false, Skins.AtmoSkin.LabelSemiboldDynamic), bgColor, GUILayout.Width(CREATE_SESSION_LABEL_WIDTH));
            GUILayout.Space(5f);

            if (fi.FieldType == typeof(float) || fi.FieldType == typeof(int))
            {
                // The slider value is rounded to a whole number, and the label shows "inf." at the
                // attribute's Min. For overrideInitialLives at -1, the row reads "inf.".
                oldVal = Mathf.RoundToInt(GUILayout.HorizontalSlider((int)oldVal, or.Min, or.Max, GUILayout.Width(CREATE_SESSION_SLIDER_WIDTH), GUILayout.Height(CREATE_SESSION_LABEL_HEIGHT)));
                GUILayoutEx.Label(((int)oldVal == or.Min) ? "inf." : oldVal.ToString(), GUILayoutEx.LabelStyle(16, FontStyle.Normal, TextAnchor.MiddleLeft, false, Skins.AtmoSkin.LabelSemiboldDynamic), bgColor, GUILayout.Width(CREATE_SESSION_VALUE_WIDTH));
            }
            else if (fi.FieldType == typeof(bool))
            {
                bool newVal = (bool)oldVal;

                newVal = GUILayoutEx.ToggleOnOff(newVal);

                oldVal = newVal;
            }

            if (oldVal.GetHashCode() != fi.GetValue(instance).GetHashCode())
                fi.SetValue(instance, oldVal);

            GUILayout.EndHorizontal();
        }
    }

    public static void DrawHostRules()
    {
        DrawHostRules(GameMode);
    }

    public static void DrawHostRules(GameMode gameMode)
    {
        DrawHostRules(gameMode, true);
    }

    public static void DrawHostRules(GameMode gameMode, bool drawTime)
    {
        // Only FC, TC, CTF and AtmoBall get override rows: lives, then the team score for CTF and
        // AtmoBall or the frag score otherwise, then enemies, then optionally the time radio
        // group.
        if (gameMode == GameMode.FC || gameMode == GameMode.TC || gameMode == GameMode.CTF || gameMode == GameMode.AtmoBall)
        {
            DrawOverrideRule(instance.GetType().GetField("overrideInitialLives"));
            GUILayout.FlexibleSpace();

            if (gameMode == GameMode.CTF || gameMode == GameMode.AtmoBall)
                DrawOverrideRule(instance.GetType().GetField("overrideTargetCapturedFlag"));
            else
                DrawOverrideRule(instance.GetType().GetField("overrideTargetFragScore"));

            GUILayout.FlexibleSpace();

            DrawOverrideRule(instance.GetType().GetField("overrideEnemiesEnabled"));

            if (drawTime)
            {
                GUILayout.FlexibleSpace();

                GUILayout.BeginHorizontal();
                GUILayoutEx.Label("Time Limit", Color.white, GUILayout.Width(CREATE_SESSION_LABEL_WIDTH), GUILayout.Height(CREATE_SESSION_LABEL_HEIGHT));

                GUILayout.BeginVertical();

                GUI.contentColor = Color.white;

                // Clicking any toggle clears all four and gives the clicked one its new value.
                // Clicking the already selected one turns it off, which the fallback below then
                // corrects.
                for (int i = 0; i < timeSettings.Length; i++)
                {
                    bool val = GUILayout.Toggle(timeSettings[i], timeLimits[i]);
                    if (timeSettings[i] != val)
                    {
                        timeSettings[0] = timeSettings[1] = timeSettings[2] = timeSettings[3] = false;
                        selectedOverrideTimeLimit = i;
                        timeSettings[i] = val;
                    }
                }

                // With none of the last three selected, the first is forced on. For example,
                // unticking "10 Minutes" leaves all false, and the group falls back to 5 minutes.
                if (!timeSettings[1] && !timeSettings[2] && !timeSettings[3])
                {
                    selectedOverrideTimeLimit = 0;
                    timeSettings[0] = true;
                }

                // Index 0 maps to 300, 1 to 600 and 2 to 900 seconds. Index 3 leaves 0, which the
                // end checks treat as no time limit. This write happens on every call, overriding
                // any other choice.
                int temp = 0;
                if (timeSettings[0])
                    temp = 60 * 5;
                else if (timeSettings[1])
                    temp = 60 * 10;
                else if (timeSettings[2])
                    temp = 60 * 15;
                overrideInitialTimer = temp;

                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
            }
        }
    }

    /// <summary>
    /// Each button press maps index i below 3 to (i + 1) * 5 * 60 seconds, so 300, 600 or 900, and
    /// index 3 to 0. It does not touch timeSettings, so a DrawHostRules call that draws the time
    /// group would overwrite this choice on its next pass.
    /// </summary>
    public static DialogAction ComboBoxTimeLimit(Popup popup)
    {
        DialogAction action = DialogAction.None;

        int i = 0;
        foreach (string s in timeLimits)
        {
            if (GUILayout.Button(s, Skins.LevelBrowserSkin.ComboBoxDropdownOption))
            {
                if (i < 3)
                    overrideInitialTimer = (i + 1) * 5 * 60;
                else
                    overrideInitialTimer = 0;
                selectedOverrideTimeLimit = i;
                action = DialogAction.Close;
            }
            i++;
        }

        return action;
    }

    public static void ResetOverrideSessionOptions()
    {
        // Puts the time radio group back on "5 Minutes" and the overrides back to their initial
        // values.
        timeSettings[1] = timeSettings[2] = timeSettings[3] = false;
        timeSettings[0] = true;
        overrideInitialLives = -1;
        overrideInitialTimer = 300;
        overrideTargetFragScore = 10;
        overrideTargetCapturedFlag = 3;
        overrideEnemiesEnabled = false;
    }
    #endregion
    #endregion

    public static void LoadDefaultSkybox()
    {
        // Prefers the adventure skybox when that resource exists, otherwise the white one.
        // Assigning through DefaultSkybox drops the cached object.
        string dsName = "mi_skybox_adventure";
        if(!AtmoResources.Get(dsName))
            dsName = "mi_skybox_white";
        DefaultSkybox = new BPISkybox(dsName);
    }

    public static void LoadDefaultMusic()
    {
        // Same fallback scheme as LoadDefaultSkybox, ending with the no-music resource.
        string dmName = "mi_adventure_music";
        if (!AtmoResources.Get(dmName))
            dmName = "mi_no_music";
        DefaultMusic = new BPIMusic(dmName);
    }

    public override void OnFieldValueChanged(string fieldValue)
    {
        base.OnFieldValueChanged(fieldValue);
        // The name matches either the music field itself or any substring of defaultMusic's
        // ToString text. Destroying the cached object makes DefaultMusicGO rebuild it on the next
        // Update.
        if (fieldValue == "defaultMusic" || (defaultMusic != null && defaultMusic.ToString().Contains(fieldValue)))
        {
            DestroyImmediate(defaultMusicGO);
        }
        else if (fieldValue == "defaultSkybox" || (defaultSkybox != null && defaultSkybox.ToString().Contains(fieldValue)))
        {
            // The skybox is rebuilt and reapplied immediately rather than on the next frame.
            DestroyImmediate(defaultSkyboxGO);
            UpdateSkybox();
        }
        else if (fieldValue == "previewFog")
        {
            // Only clearing the preview turns fog off here; setting it does not turn fog on.
            if (!previewFog)
                RenderSettings.fog = previewFog;
        }
        else if (!MapSerializer.IsBusy)
        {
            // These corrections are skipped while MapSerializer is busy, so a map that passes
            // through all-false values mid-load is not altered. The "rule" and "canHost" prefix
            // tests are case-sensitive.
            if (fieldValue.StartsWith("rule"))
            {
                if (!RuleSurviveGame && !RuleScoreGame && !RuleDefeatEnemies && !RuleDefeatBosses && !RuleFindFinish)
                    Map.SetRulebookField(new FieldValue(typeof(Rulebook).GetProperty(RULE_FIND_FINISH), true));
            }
            else if (fieldValue.StartsWith("canHost") && !canHostCoOp && !canHostDeathMatch && !canHostTeamDeathMatch && !canHostCaptureTheFlag && !canHostSolo && !canHostAtmoBall)
            {
                // Re-enables Solo hosting when every host option is off, again through
                // Map.SetRulebookField.
                Map.SetRulebookField(new FieldValue(typeof(Rulebook).GetField("canHostSolo"), true));
            }
        }
    }

    #region The top stuff

    public static string Timer
    {
        // Formats whole minutes and seconds as mm:ss without wrapping hours. For example, 474.6 s
        // gives "07:54" and 3725 s gives "62:05".
        get { return string.Format("{0:00}:{1:00}", Mathf.FloorToInt(RemainingTime / 60f), Mathf.FloorToInt(RemainingTime % 60f)); }
    }

    public static float RemainingTime
    {
        get
        {
            // Clamped at 0, which is why the end checks can test RemainingTime == 0f.
            float rt = vTimer - MapTime.WorldTime;
            return rt >= 0 ? rt : 0f;
        }
    }


    public static bool SurviveRuleAchieved(NetPlayer player)
    {
        // True when the Survive rule is off, or once the clock has reached zero.
        return !RuleSurviveGame || (RuleSurviveGame && RemainingTime <= 0f);
    }

    public static bool CTFScoreRuleAchieved(NetPlayer player)
    {
        return false;
    }

    public static bool FC_TCScoreRuleAchieved(NetPlayer player)
    {
        return false;
    }

    public static bool ScoreRuleAchieved(NetPlayer player)
    {
        // A disabled rule counts as met, so ShowFinishFlag only needs the enabled rules to pass.
        if (!RuleScoreGame)
            return true;

        int score = 0;
        if (IsTeamMode)
        {
            // In team modes a player without a team scores 0.
            if (player.Team)
                score = player.Team.Score;
        }
        else
        {
            score = player.Score;
        }
        return score >= TargetScore;
    }

    public static bool DefeatEnemiesRuleAchieved(NetPlayer player)
    {
        if (!RuleDefeatEnemies)
            return true;

        // With a count of 0, the rule is met once spawner counts show no enemies left after at
        // least one was seen.
        if (NumberOfEnemiesToDefeat == 0)
        {
            return vRemainingEnemies == 0 && vAtLeastOneEnemySpawned;
        }

        int totalEnemiesDefeated = 0;

        // Competitive team modes count the player's team's defeats. The other modes use the global
        // destroyed counter. For example, a target of 5 in Solo with 4 destroyed is not yet met.
        if (IsCompetitiveTeamMode)
        {
            if (IsTeamMode)
            {
                if (player.Team)
                    totalEnemiesDefeated += player.Team.DefeatedEnemies;
            }
            else
            {
                totalEnemiesDefeated += player.DefeatedEnemies;
            }
        }
        else
        {
            totalEnemiesDefeated = vDestroyedEnemies;
        }

        return totalEnemiesDefeated >= NumberOfEnemiesToDefeat;
    }

    public static bool DefeatBossesRuleAchieved(NetPlayer player)
    {
        if (!RuleDefeatBosses)
            return true;

        // Same "all bosses" rule as for enemies, using the boss counters.
        if (NumberOfBossesToDefeat == 0)
        {
            return vRemainingBosses == 0 && vAtLeastOneBossSpawned;
        }

        int totalBossesDefeated = 0;

        if (IsCompetitiveTeamMode)
        {
            if (IsTeamMode)
            {
                if (player.Team)
                    totalBossesDefeated = player.Team.DefeatedBosses;
            }
            else
            {
                totalBossesDefeated = player.DefeatedBosses;
            }
        }
        else
        {
            totalBossesDefeated = vDestroyedBosses;
        }

        return totalBossesDefeated >= NumberOfBossesToDefeat;
    }

    public static bool ShowFinishFlag(NetPlayer player)
    {
        // The finish flag only exists in Test, Solo and Coop, and not during the NotReady lobby.
        if (currentGameMode != GameMode.Test && currentGameMode != GameMode.Solo && currentGameMode != GameMode.Coop)
            return false;

        if (GameState == GameState.NotReady)
            return false;

        // All four checks must pass, and each one is true when its rule is off.
        return SurviveRuleAchieved(player) && ScoreRuleAchieved(player) && DefeatEnemiesRuleAchieved(player) && DefeatBossesRuleAchieved(player);
    }

    public static bool RulesAchievedNoFinishFlag(NetPlayer player)
    {
        // When Find Finish is off, meeting the remaining goals wins on its own. With every goal
        // off this is true as soon as ShowFinishFlag is, which Test mode avoids by skipping
        // evaluation when ActiveRules is empty.
        return !RuleFindFinish && ShowFinishFlag(player);
    }
    #endregion

    public static bool CanShowGizmos(bool alwaysVisibleAtDesign = true)
    {
        // In design mode gizmos show unless a picture is being taken, either always or only when
        // showGizmos is set. In game they show only in Test mode with showGizmos on and no
        // screenshot in progress.
        return (Design.IsActive && !Design.TakingPicture && (alwaysVisibleAtDesign || showGizmos) ||
                 (Ingame.IsActive && showGizmos && GameMode == GameMode.Test && !Customizer.TakingScreenshot));
    }

    public static bool CanShowTriggerConnections(bool alwaysVisibleAtDesign)
    {
        return (Design.IsActive && !Design.TakingPicture && (alwaysVisibleAtDesign || showTriggers) ||
                    (Ingame.IsActive && showTriggers && GameMode == GameMode.Test && !Customizer.TakingScreenshot));
    }

    void Update()
    {
        // Runs the deferred ResetToDefault scheduled with the value 3. A visible loading screen
        // pins the counter at 1, so the reset fires on the first frame after it hides.
        if (resetToDefaultAfterLoading > 0)
        {
            if (LoadingScreen.IsShown)
            {
                resetToDefaultAfterLoading = 1;
            }
            else if (resetToDefaultAfterLoading > 1)
            {
                resetToDefaultAfterLoading--;
            }
            else if (resetToDefaultAfterLoading == 1)
            {
                resetToDefaultAfterLoading = 0;
                ResetToDefault(false);
            }
        }

        if (AreBPInstancesLoaded)
        {
            // Reading the property also creates the music template lazily. The first MusicItem
            // clip under it is handed to Music.SetIngameMusic every frame.
            GameObject dmGO = DefaultMusicGO;
            if (dmGO)
            {
                foreach (MusicItem mi in dmGO.GetComponentsInChildren<MusicItem>(true))
                {
                    Music.SetIngameMusic(mi.clip);
                    break;
                }
            }
        }

        if (!NetworkEx.isClient)
        {
            // On a non-client, Solo hosting is forced back on whenever every host option is off,
            // including changes that skipped OnFieldValueChanged's check during map loading.
            if (!canHostSolo && !canHostCaptureTheFlag && !canHostCoOp && !canHostDeathMatch && !canHostTeamDeathMatch && !canHostAtmoBall)
            {
                canHostSolo = true;
                Map.InvalidateRulebookHash();
            }
        }
        // The Go animation plays on the NotReady to Playing edge. This also runs on clients, whose
        // state arrives through serialization.
        if (GameState == GameState.Playing && previousGameState == GameState.NotReady)
        {
            Ingame.StartGoAnimation();
        }
        previousGameState = GameState;
    }

    /// <summary>
    /// Per-instance copy of the last frame's state, used only to detect that edge.
    /// </summary>
    private GameState previousGameState = GameState.Undefined;

    void LateUpdate()
    {
        // End checks and spawner counts run only on a non-client during play. The 2 second world
        // time guard means nothing can end a match in its first 2 seconds.
        if (!NetworkEx.isClient && GameState == GameState.Playing && Map.IsReady)
        {
            UpdateSpawners();
            if (Map.WorldTime > 2f)
                UpdateEndCondition();
        }
    }

    private static void UpdateEndCondition()
    {
        switch (currentGameMode)
        {
            case GameMode.Test:
                // Test sessions end only when ActiveRules lists something, so a test with no goals
                // runs until left.
                if (ActiveRules.Length > 0)
                {
                    SoloGameEndEvaluation();
                }
                break;
            case GameMode.Solo:
                SoloGameEndEvaluation();
                break;
            case GameMode.Coop:
                // Coop judges the whole team and uses the first team player for the goal checks,
                // which read team score and team defeats in team modes.
                NetPlayer[] p = Net.TeamNetPlayers("Coop");
                if (p.Length > 0)
                {
                    Team team = Team.GetTeamByName("Coop");
                    // Winning requires the team to have found the finish flag when that rule is
                    // on, or every other enabled goal met when it is off.
                    if ((RuleFindFinish && team.FoundFinishFlag) || RulesAchievedNoFinishFlag(p[0]))
                    {
                        GameState = GameState.Ended;
                        teamWon = NetInstance.FindInParents(team.gameObject);
                    }
                    else if (!team.Alive)
                    {
                        GameState = GameState.Ended;
                    }
                    else if (InitialTimer != 0 && RemainingTime == 0f && !RuleSurviveGame)
                    {
                        GameState = GameState.Ended;
                    }
                }
                break;

            case GameMode.FC:
                int playersWithLives = 0;
                NetPlayer FC_winner = null;
                // Tracks the living players and the one with the most frags among them. A tie
                // keeps the first one found, because the comparison is strict.
                foreach (NetPlayer np in Net.NetPlayers)
                {
                    if (!np.HasLostAllLives)
                    {
                        playersWithLives++;
                        if (FC_winner == null || np.Frags > FC_winner.Frags)
                            FC_winner = np;
                    }
                    // Any player reaching the frag target ends the match, even one out of lives,
                    // but only living players can win. For example, A with 5, B with 7 and C out
                    // of lives with 10 at a target of 10 ends the match with B as winner.
                    if (targetFragScore != 0 && np.Frags >= targetFragScore)
                        GameState = GameState.Ended;
                }

                // One or no player left with lives ends the match. If nobody has lives left,
                // FC_winner stays null and nobody wins.
                if (playersWithLives <= 1)
                    GameState = GameState.Ended;
                else if (InitialTimer != 0 && RemainingTime == 0f)
                    GameState = GameState.Ended;

                if (FC_winner != null && GameState == GameState.Ended)
                    playerWon = NetInstance.FindInParents(FC_winner.gameObject);
                break;

            case GameMode.TC:
                Team redTeam = Team.GetTeamByName("Red");
                Team blueTeam = Team.GetTeamByName("Blue");
                if (redTeam && blueTeam)
                {
                    // Both teams down ends the match with no winner. Blue is checked before red,
                    // so if both reach the target in the same frame, blue wins.
                    if (!redTeam.Alive && !blueTeam.Alive)
                    {
                        GameState = GameState.Ended;
                    }
                    else if (!redTeam.Alive || (targetFragScore != 0 && blueTeam.Frags >= targetFragScore))
                    {
                        GameState = GameState.Ended;
                        teamWon = NetInstance.FindInParents(blueTeam.gameObject);
                    }
                    else if (!blueTeam.Alive || (targetFragScore != 0 && redTeam.Frags >= targetFragScore))
                    {
                        GameState = GameState.Ended;
                        teamWon = NetInstance.FindInParents(redTeam.gameObject);
                    }
                    else if (InitialTimer != 0 && RemainingTime == 0f)
                    {
                        // On timeout the team with more frags wins, and equal frags leave no
                        // winner.
                        GameState = GameState.Ended;
                        if (redTeam.Frags > blueTeam.Frags)
                            teamWon = NetInstance.FindInParents(redTeam.gameObject);
                        else if (redTeam.Frags < blueTeam.Frags)
                            teamWon = NetInstance.FindInParents(blueTeam.gameObject);
                    }
                }
                break;
            case GameMode.CTF:
            case GameMode.AtmoBall:
                Team redAtmoTeam = Team.GetTeamByName("Red");
                Team blueAtmoTeam = Team.GetTeamByName("Blue");
                if (redAtmoTeam && blueAtmoTeam)
                {
                    // Red is checked first here, so if both teams reach the target in the same
                    // frame, red wins.
                    if (!blueAtmoTeam.Alive || (targetCapturedFlag != 0 && redAtmoTeam.FlagsCaptured >= targetCapturedFlag))
                    {
                        GameState = GameState.Ended;
                        teamWon = NetInstance.FindInParents(redAtmoTeam.gameObject);
                    }
                    else if (!redAtmoTeam.Alive || (targetCapturedFlag != 0 && blueAtmoTeam.FlagsCaptured >= targetCapturedFlag))
                    {
                        GameState = GameState.Ended;
                        teamWon = NetInstance.FindInParents(blueAtmoTeam.gameObject);
                    }
                    else if ((InitialTimer != 0 && RemainingTime == 0f) || (!redAtmoTeam.Alive && !blueAtmoTeam.Alive))
                    {
                        GameState = GameState.Ended;
                        // On timeout the team with more captures wins, and equal captures leave no
                        // winner.
                        if (!blueAtmoTeam.Alive || redAtmoTeam.FlagsCaptured > blueAtmoTeam.FlagsCaptured)
                            teamWon = NetInstance.FindInParents(redAtmoTeam.gameObject);
                        else if (!redAtmoTeam.Alive || redAtmoTeam.FlagsCaptured < blueAtmoTeam.FlagsCaptured)
                            teamWon = NetInstance.FindInParents(blueAtmoTeam.gameObject);
                    }
                }
                break;
        }
    }

    public static void SoloGameEndEvaluation()
    {
        // Solo and Test judge only the local player. Nothing happens while NetPlayer.Me is
        // missing.
        NetPlayer me = NetPlayer.Me;
        if (me)
        {
            if ((RuleFindFinish && me.FoundFinishFlag) || RulesAchievedNoFinishFlag(me))
            {
                GameState = GameState.Ended;
                playerWon = NetInstance.FindInParents(me.gameObject);
            }
            else if (me.HasLostAllLives)
            {
                GameState = GameState.Ended;
            }
            else if (InitialTimer != 0 && RemainingTime == 0f && !RuleSurviveGame)
            {
                GameState = GameState.Ended;
            }
        }
    }

    /// <summary>
    /// The host may start the match, and in dev mode so may anyone holding F.
    /// </summary>
    public static bool AllowedToStartTheMatch { get { return NetworkEx.isServer || (Game.DevMode && Input.GetKey(KeyCode.F)); } }

    static float lastStartTheMatchTime = 0f;

    public static bool StartTheMatch()
    {
        // Returns true only when this call actually moved the match to Playing. Clients forward
        // the request and always get false.
        if (GameState != GameState.NotReady)
            return false;
        if (!AllowedToStartTheMatch)
        {
            Chat.LocalMessage(string.Empty, "Only the host can start the match.");
            return false;
        }
        if (NetworkEx.isClient)
        {
            Net.RequestStartTheMatch();
            return false;
        }
        // The time is recorded before the loading check, so each call counts as a tap. The loading
        // warning blocks only when more than 0.5 s passed since the previous call. For example,
        // calls at 10.0 s and 10.3 s warn and then start.
        float now = Time.realtimeSinceStartup;
        float lastTime = lastStartTheMatchTime;
        lastStartTheMatchTime = now;

        MapConfigInfo mapInfo = null;
        if (Map.currentMap != null)
            mapInfo = Map.currentMap.configInfo;

        int numLoadingPlayers = 0;
        string loadingPlayers = string.Empty;
        foreach (NetPlayer np in Net.Players.GetComponentsInChildren<NetPlayer>(true))
        {
            if (np.IsLoading)
            {
                numLoadingPlayers++;
                if (loadingPlayers == string.Empty)
                    loadingPlayers += np.Nick;
                else
                    loadingPlayers += ", " + np.Nick;
            }
        }

        if (numLoadingPlayers > 0 && now > (lastTime + 0.5f))
        {
            Chat.SendMessage(string.Empty, "Some players are still loading: " + loadingPlayers);
            Chat.LocalMessage(string.Empty, "Double tap X to force start without them.");
            return false;
        }
        if (IsTeamMode)
        {
            // Every team must be alive. In this check the chat message ties that to having at
            // least one player.
            foreach (Team t in Net.NetTeams)
                if (!t.Alive)
                {
                    Chat.SendMessage(string.Empty, "All teams must have at least one player to start the match.");
                    return false;
                }
            if (mapInfo != null)
            {
                // Player counts are the child count of Net.Players, compared with the map config
                // minimum for competitive or cooperative team modes. There is no check when the
                // map has no config.
                if ((IsCompetitiveTeamMode && Net.Players.transform.childCount < mapInfo.minCompPlayers) ||
                        (IsCooperativeTeamMode && Net.Players.transform.childCount < mapInfo.minCoopPlayers))
                {
                    int mpc = IsCompetitiveTeamMode ? mapInfo.minCompPlayers : mapInfo.minCoopPlayers;
                    Chat.SendMessage(string.Empty, "There must be at least " + mpc + " players to start the match.");
                    return false;
                }
            }
        }
        else if (GameMode == GameMode.FC)
        {
            // Free Combat needs the config minimum, or 2 players when there is no config.
            int min = mapInfo != null ? mapInfo.minCompPlayers : 2;
            if (Net.Players.transform.childCount < min)
            {
                Chat.SendMessage(string.Empty, "There must be at least " + min + " players to start the match.");
                return false;
            }
        }
        // A Restore reached through Map.Restore keeps the current teams while this flag is
        // cleared. The state is then set to Playing explicitly, because that Restore would leave
        // NotReady in modes that need ready.
        removeTeamsOnRestore = false;
        Map.Restore();
        removeTeamsOnRestore = true;
        GameState = GameState.Playing;
        Chat.SendMessage(string.Empty, "Match started! " + (numLoadingPlayers != 0 ? "Some players are still loading: " + loadingPlayers : string.Empty));
        return true;
    }

    public static int ComputeFinalScore(NetPlayer player)
    {
        int finalScore = 0;
        // Team modes use the team's lives and score when the player has a team, otherwise the
        // player's own.
        if (IsTeamMode)
        {
            finalScore = Mathf.RoundToInt((((player.Team) ? player.Team.Lives : player.Lives) * MultiplierLivesLeft) +
                                            (((player.Team) ? player.Team.Score : player.Score) * MultiplierScore));
        }
        else
        {
            finalScore = Mathf.RoundToInt((player.Lives * MultiplierLivesLeft) + (player.Score * MultiplierScore));
        }

        if (GameMode == GameMode.Solo)
        {
            // Worked example for Solo: 2 lives at 1000, score 1500 at 1.5 and 42.3 s left at 1
            // gives 2000 + 2250 + 43 = 4293.
            finalScore += Mathf.CeilToInt(RemainingTime) * MultiplierTimeLeft;
        }
        return finalScore;
    }

    #region Spawners

    /// <summary>
    /// Keyed by the spawner's GameObject. Registering the same object again replaces its entry.
    /// </summary>
    private static Dictionary<GameObject, Spawner> spawners = new Dictionary<GameObject, Spawner>();

    public static void RegisterSpawner(GameObject go, Spawner spawner)
    {
        spawners[go] = spawner;
    }

    private static float lastUpdateSpawnersTime = 0f;
    private static void UpdateSpawners()
    {
        // Clearing the skip flag here means enemy destructions count from the first host
        // LateUpdate in Playing after a Restore.
        skipCollectEnemyDestroyed = false;
        updateSpawnersSleepFramesLeft--;
        // A recount needs both a full real-time second since the last one and the 10-call
        // countdown run out. RequestSpawnersRefresh only resets the time, so the countdown still
        // gates it.
        if (Time.realtimeSinceStartup - lastUpdateSpawnersTime < 1f || updateSpawnersSleepFramesLeft > 0)
            return;
        lastUpdateSpawnersTime = Time.realtimeSinceStartup;
        updateSpawnersSleepFramesLeft = 10;

        vRemainingEnemies = 0;
        vRemainingBosses = 0;
        List<GameObject> toDestroy = new List<GameObject>();
        foreach (var kvp in spawners)
        {
            GameObject go = kvp.Key;
            // Destroyed GameObjects compare equal to null under Unity's equality. They are
            // collected here and removed after the loop, because the dictionary cannot change
            // while it is enumerated.
            if (go == null)
                toDestroy.Add(go);
            else
            {
                Spawner spawner = kvp.Value;
                Spawner.CountResult cr = spawner.GetCount();
                vRemainingEnemies += cr.enemies;
                vRemainingBosses += cr.bosses;
            }
        }
        // The "at least one spawned" flags only ever switch on, until Restore clears them.
        vAtLeastOneEnemySpawned |= vRemainingEnemies > 0;
        vAtLeastOneBossSpawned |= vRemainingBosses > 0;
        foreach (GameObject go in toDestroy)
        {
            spawners.Remove(go);
        }
    }

    private static int updateSpawnersSleepFramesLeft = 0;
    public static void RequestSpawnersRefresh()
    {
        lastUpdateSpawnersTime = 0f;
    }

    public static bool AreSpawnersReady()
    {
        // Every live spawner is asked even after one reports not ready. An empty registry counts
        // as ready.
        bool ret = true;
        foreach (var kvp in spawners)
        {
            GameObject go = kvp.Key;
            if (go)
            {
                Spawner spawner = kvp.Value;
                ret &= spawner.IsReady();
            }
        }
        return ret;
    }
    #endregion

    /// <summary>
    /// Invincibility and collected run and jump are limited to Test, Solo and Coop.
    /// </summary>
    public static bool IsInvincibleAllowed { get { return currentGameMode == GameMode.Test || currentGameMode == GameMode.Solo || currentGameMode == GameMode.Coop; } }

    public static bool UseCollectedRunAndJump { get { return currentGameMode == GameMode.Solo || currentGameMode == GameMode.Coop || currentGameMode == GameMode.Test; } }

    static bool skipCollectEnemyDestroyed = false;
    public static void CollectEnemyDestroyed(Enemy e)
    {
        if (e == null)
            return;
        if (skipCollectEnemyDestroyed)
            return;
        // A boss increments both counters. For example, three enemies and one boss destroyed give
        // 4 enemies and 1 boss.
        if (e.isBoss)
        {
            vDestroyedBosses++;
            DebugEx.Log(string.Empty + vDestroyedBosses + " bosses destroyed. " + e.name);
        }
        vDestroyedEnemies++;
        DebugEx.Log(string.Empty + vDestroyedEnemies + " enemies destroyed. " + e.name);
    }

    private static bool disallowedAbilityUsed = false;
    public static bool DisallowedAbilityUsed
    {
        get { return disallowedAbilityUsed; }
        set { disallowedAbilityUsed = value; }
    }

    static string[] itemsNeededCache = null;
    public static string[] GetItemsNeeded(bool useCachedValue)
    {
        // The list is rebuilt when there is no cache yet or when the caller asks for a fresh one.
        // Otherwise the last result is returned as is.
        if (itemsNeededCache == null || !useCachedValue)
        {
            List<string> sl = new List<string>();
            bool needsFreeCombatStart = false;
            bool needsTeamStart = false;
            bool needsBlueTeamStart = false;
            bool needsBlueTeamFlag = false;
            bool needsRedTeamFlag = false;

            if (canHostDeathMatch)
            {
                needsFreeCombatStart = true;
            }

            // CTF needs both team starts and both capture flags, TC needs both team starts and FC
            // needs a start with no team. Each need is then cleared by a matching item on the map.
            if (canHostCaptureTheFlag)
            {
                needsTeamStart = true;
                needsBlueTeamStart = true;
                needsBlueTeamFlag = true;
                needsRedTeamFlag = true;
            }

            if (canHostTeamDeathMatch)
            {
                needsTeamStart = true;
                needsBlueTeamStart = true;
            }

            foreach (FlagTeam fts in Map.GetComponentsInItems(typeof(FlagTeam)))
            {
                if (fts.team == "Red")
                    needsRedTeamFlag = false;
                if (fts.team == "Blue")
                    needsBlueTeamFlag = false;
            }

            foreach (FlagTeamStart fts in Map.GetComponentsInItems(typeof(FlagTeamStart)))
            {
                if (fts.team == string.Empty)
                    needsFreeCombatStart = false;
                // A Red team start clears the need reported as "Red Team Start Flag".
                if (fts.team == "Red")
                    needsTeamStart = false;
                if (fts.team == "Blue")
                    needsBlueTeamStart = false;
            }

            if (needsRedTeamFlag)
                sl.Add("Red Team Capture Flag");

            if (needsBlueTeamFlag)
                sl.Add("Blue Team Capture Flag");

            if (needsTeamStart)
                sl.Add("Red Team Start Flag");

            if (needsBlueTeamStart)
                sl.Add("Blue Team Start Flag");

            if (needsFreeCombatStart)
                sl.Add("Free Combat Start Flag");

            // A finish flag is required only while the Find Finish rule is on. A plain start flag
            // is required only for Solo or Coop hosting.
            if (RuleFindFinish && Map.GetComponentInItems(typeof(FlagFinish)) == null)
                sl.Add("Finish Flag");

            if (canHostSolo || canHostCoOp)
            {
                if (Map.GetComponentInItems(typeof(FlagStart)) == null)
                    sl.Add("Start Flag");
            }

            // AtmoBall needs a goal for each team and a soccer ball.
            if (canHostAtmoBall)
            {
                bool needsRedGoal = true;
                bool needsBlueGoal = true;
                foreach (SoccerGoal t in Map.GetComponentsInItems(typeof(SoccerGoal)))
                {
                    if (t.team == "Red")
                        needsRedGoal = false;
                    if (t.team == "Blue")
                        needsBlueGoal = false;
                }

                if (needsRedGoal)
                    sl.Add("Red Goal");

                if (needsBlueGoal)
                    sl.Add("Blue Goal");

                if (Map.GetComponentInItems(typeof(SoccerBall)) == null)
                    sl.Add("Soccer Ball");
            }

            itemsNeededCache = sl.ToArray();
        }
        return itemsNeededCache;
    }

    public static void SetHostValuesByGameMode(GameMode gamemode)
    {
        // Solo enables only Solo, Coop enables only Coop, and any other mode enables Free Combat,
        // Team Combat and CTF together, leaving AtmoBall untouched. Each value is parsed from
        // bool.ToString text.
        SetRuleValue("canHostSolo", (gamemode == GameMode.Solo).ToString());
        SetRuleValue("canHostCoOp", (gamemode == GameMode.Coop).ToString());
        SetRuleValue("canHostDeathMatch", (gamemode != GameMode.Solo && gamemode != GameMode.Coop).ToString());
        SetRuleValue("canHostTeamDeathMatch", (gamemode != GameMode.Solo && gamemode != GameMode.Coop).ToString());
        SetRuleValue("canHostCaptureTheFlag", (gamemode != GameMode.Solo && gamemode != GameMode.Coop).ToString());
    }

    public static bool IsAllowedAbility(string resourceName)
    {
        // Only items whose ActivableTimedItem has abilitiesMustBeAllowed set are restricted.
        // Unknown resources and the On state always allow them.
        GameObject ab = AtmoResources.Get(resourceName);
        if (ab)
        {
            ActivableTimedItem ati = ab.GetComponent<ActivableTimedItem>();
            if (ati && ati.abilitiesMustBeAllowed)
            {
                if (abilities.currentState == AbilitiesOptions.AbilitiesState.Off)
                    return false;
                if (abilities.currentState == AbilitiesOptions.AbilitiesState.Custom)
                    return allowedAbilities.Contains(resourceName);
            }
        }
        return true;
    }

    #region Network
    public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
    {
        // One method both writes and reads, so this exact field order is the wire format and must
        // match on host and clients. The enums travel as ints, and InitialLives goes through its
        // property so the Watcher update runs on receipt.
        stream.Serialize(ref vTimer);
        int gStateEnum = (int)currentGameState;
        stream.Serialize(ref gStateEnum);
        currentGameState = (GameState)gStateEnum;
        int gModeEnum = (int)currentGameMode;
        stream.Serialize(ref gModeEnum);
        currentGameMode = (GameMode)gModeEnum;
        int lives = InitialLives;
        stream.Serialize(ref lives);
        InitialLives = lives;

        stream.Serialize(ref vRemainingEnemies);
        stream.Serialize(ref vAtLeastOneEnemySpawned);
        stream.Serialize(ref vDestroyedEnemies);

        stream.Serialize(ref vRemainingBosses);
        stream.Serialize(ref vAtLeastOneBossSpawned);
        stream.Serialize(ref vDestroyedBosses);

        stream.Serialize(ref targetFragScore);
        stream.Serialize(ref targetCapturedFlag);

        stream.Serialize(ref teamWon);
        stream.Serialize(ref playerWon);
    }
    #endregion
}
