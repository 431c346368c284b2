/*
 * A Unity HUD component that, once skins are loaded, gathers the local net player's lives, score,
 * health, pickups and rule progress every frame in Update and draws them with immediate-mode GUI
 * in OnGUI. It keeps a single instance that static entry points (StartVisualFeedback, StartRules,
 * Restore, UpdateLastNetEvent, RestoreDefaultValues) go through to queue floating messages,
 * rebuild the rule display or request a reset. A requested reset is held back until both the map
 * and the rulebook report synchronized, then RestoreInstance clears values and rebuilds the rules.
 * Update fills two FeedbackContainers (collectables and rules) and a fixed pool of VisualFeedback
 * entries, and OnGUIInternal draws them at the positions those objects hold. Static fields
 * (letterbox amount, HUD alpha, eased score and health, flag presence) carry values between the
 * per-frame update and the drawing passes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using System.Linq;

public class GameHUD : MonoBehaviour
{	
	public const string TEXT_AMMO_FOUND = "Ammo found!";
	public const string TEXT_KEY_FOUND = "Key found!";
	public const string TEXT_EXTRA_LIFE = "up";
	/// <summary>
	/// Banner texts for achieved rules; StartRuleVF appends the last three after a count, e.g.
	/// "All" + TEXT_ENEMIES_DEFEATED gives "All Enemies Defeated!".
	/// </summary>
	public const string TEXT_SCORE_GAME = " Points Found!";
	public const string TEXT_SURVIVE_GAME = "Successful Survival!";
	public const string TEXT_ENEMIES_DEFEATED = " Enemies Defeated!";
	public const string TEXT_BOSSES_DEFEATED = " Bosses Defeated!";
	#region Constants

	private const int MAX_RULES = 10;
	/// <summary>
	/// Size of the vfeedbacks pool: at most ten floating messages can be visible at once, and a
	/// request made while all ten are visible is silently dropped by StartVisualFeedbackInternal.
	/// </summary>
	private const int MAX_VF = 10;
	private const int HEALTHBAR_OFFSET = -3;	
	
	/// <summary>
	/// Geometry of the collectables container, passed to its constructor in Init as item width,
	/// height, spacing, left margin and per-axis speed.
	/// </summary>
	private const int COLLECTABLE_SEPARATION = 4;
	private const int COLLECTABLE_WIDTH = 80;
	private const int COLLECTABLE_HEIGHT = 27;
	private const int COLLECTABLE_HUD_X = 5;
	private const float COLLECTABLE_SPEED_X = 160;
	private const float COLLECTABLE_SPEED_Y = 160;
	
	/// <summary>
	/// Geometry of the rules container built in Init, anchored at the bottom-right corner of the
	/// screen, 5 px in from the right edge.
	/// </summary>
	private const int RULE_SEPARATION = 10;
	private const int RULE_WIDTH = 100;
	private const int RULE_HEIGHT = 30;
	
	private const int RULE_INIT_X_OFFSET = 5;
	
	private const float RULE_SPEED_X = 100;
	private const float RULE_SPEED_Y = 100;
	
	/// <summary>
	/// Vertical velocity given to moving visual feedback; every moving type also gets target y 0,
	/// the top of the GUI area, where y grows downward.
	/// </summary>
	private const float VF_SPEED_Y = -45;
	
	private const float VF_OFFSET_X = 0;
	/// <summary>
	/// Added to viewport height / 2.2 to place rule and information messages above the middle: with
	/// yMax 720, 720 / 2.2 = 327.27, plus -70 gives 257 after the int cast.
	/// </summary>
	private const float VF_OFFSET_Y = -70;
	
	private const int TOP_HUD_SPACE = 1;
	
	#endregion
	
	
	#region Inspector Properties

	#endregion
	
	
	#region Fields
	
	public Rect01 scoreAreaRect = new Rect01( 0.1f, 0.1f, 0.1f, 0.1f );
	/// <summary>
	/// Full-width health texture; DrawHealthBar crops it horizontally to the visible health
	/// proportion instead of scaling it.
	/// </summary>
	public Texture2D healthImage;
	/// <summary>
	/// Hitable of the latest local spawn; when Update sees a different one, as after a respawn, it
	/// resets the health state and the character HUD.
	/// </summary>
	private Hitable playerHitable;
    private Customizer customizer;
    private NetPlayer netPlayer;
	private int lastHitPoints;
    /// <summary>
    /// Current and previous frame's score as decimal strings; both start as "0" because
    /// UpdateVisualFeedback parses them with int.Parse every frame.
    /// </summary>
    private String score;
    private String lastScore;
    private int defeatedEnemies;
    private int defeatedBosses;
    private int lives;
    /// <summary>
    /// Rulebook.RemainingTime captured in LateUpdate, so while Update runs it still holds the
    /// previous frame's value for the time-bonus check.
    /// </summary>
    private float lastTime;
    /// <summary>
    /// True only while Tab is held, the game isn't paused and the mode is solo, competitive or
    /// cooperative team; OnGUIInternal then draws the player list.
    /// </summary>
    public bool showPlayers = false;    

	/// <summary>
	/// One FeedbackItem per ammo type that has an icon; types without one are never shown among the
	/// collectables.
	/// </summary>
	private Dictionary<AmmoData, FeedbackItem> ammoDictionary = new Dictionary<AmmoData, FeedbackItem>();

	/// <summary>
	/// Set by Restore and on every frame the map is unsynchronized; Update clears it and runs
	/// RestoreInstance once both map and rulebook are synchronized.
	/// </summary>
	private static bool restoreRequest = false;
	
	/// <summary>
	/// Pickup indicators: the plain run, jump and multi-jump items track collected counts on
	/// NetPlayer.Me, the timed ones track time left on CharacterBehaviour, and each pair shares one
	/// skin style.
	/// </summary>
	private FeedbackItem timedMultiJumpItem;
	private FeedbackItem multiJumpItem;
	private FeedbackItem runItem;
	private FeedbackItem timedRunItem;

	private FeedbackItem jumpItem;
	private FeedbackItem timedJumpItem;
	
	private FeedbackItem stickyItem;
	private FeedbackItem cometItem;
	
	private FeedbackItem keysItem;
	
	/// <summary>
	/// RuleFeedback per active rule field, rebuilt from scratch by CreateRules; lookups use the
	/// FieldValue objects taken from Rulebook.ActiveRules.
	/// </summary>
	private Dictionary<FieldValue, RuleFeedback> rules;
	
	/// <summary>
	/// Rule whose test passed in the current frame; UpdateRules clears and sets it and
	/// UpdateVisualFeedback reads it later in the same Update. If two rules pass in one frame, only
	/// the later one in ActiveRules order is kept.
	/// </summary>
	private RuleFeedback lastAchievedRule;
	
	private VisualFeedback[] vfeedbacks;
   
    /// <summary>
    /// Single pending network message; a second UpdateLastNetEvent before the next Update
    /// overwrites the first, and an empty string means nothing is pending.
    /// </summary>
    private static string lastNetEvent = string.Empty;    
	
	private FeedbackContainer collectablesContainer;
	private FeedbackContainer rulesContainer;
		
	/// <summary>
	/// Descriptions of the active rules, excluding "abilities", which enhanceRulesAtStart shows one
	/// at a time starting at index lastEnhancedRule.
	/// </summary>
	private string[] enhancedRulesContainer;
	
	/// <summary>
	/// Singleton set by the first Awake; every static entry point below goes through it.
	/// </summary>
	public static GameHUD instance;

	public Texture2D pingVLmini;
	public Texture2D pingLmini;
	public Texture2D pingMmini;
	public Texture2D pingHmini;    
    /// <summary>
    /// Cached Red and Blue FlagTeam objects, rebuilt in Update every 15 frames in CTF when the list
    /// is empty or any cached flag has been destroyed.
    /// </summary>
    public List<FlagTeam> flagTeamColoredFlags = new List<FlagTeam>();  
    
    /// <summary>
    /// Whether each team's flag sits at its start point, computed in Update and read by
    /// DrawFlagsOnHUD to fade the flag icons.
    /// </summary>
    private static bool thereIsRedFlag = false;
    private static bool thereIsBlueFlag = false;
    /// <summary>
    /// These read the instance's fields, so they need instance to be set; with none they throw a
    /// NullReferenceException.
    /// </summary>
    public static Texture2D PingVeryLowMini { get {return instance.pingVLmini;}    	}
	public static Texture2D PingLowMini { get {return instance.pingLmini;}	}
	public static Texture2D PingMediumMini { get {return instance.pingMmini;} }
	public static Texture2D PingHighMini { get {return instance.pingHmini;}	}
	
	/// <summary>
	/// Timestamp and index that pace enhanceRulesAtStart: the next rule description appears once
	/// more than 1.5 s have passed since lastTimeEnhanceRule.
	/// </summary>
	private float lastTimeEnhanceRule = 0;
	private int lastEnhancedRule = 0;
	
	/// <summary>
	/// Lets other code suppress one frame of visual-feedback updates: the next Update with a net
	/// player skips UpdateVisualFeedback and clears the flag.
	/// </summary>
	public static bool skipFeedbackFrame = false;

	/// <summary>
	/// Set once Init has run; Update waits for skins before that, and OnGUI draws nothing until
	/// then.
	/// </summary>
	private bool initializated = false;

    /// <summary>
    /// CharacterBehaviour of the local spawn, fetched once and fetched again only after Unity
    /// reports it null, for example when the character object is destroyed.
    /// </summary>
    private CharacterBehaviour cb;
	
	/// <summary>
	/// Current game viewport inset by 10 px on each side, refreshed at the top of every initialized
	/// Update; it stays zero-sized until then.
	/// </summary>
	private Rect localViewport = RectEx.Zero;

	#endregion

	#region Public Static Methods
	#endregion
	
	#region Monobehaviour Events
	
	void Awake()
	{
		// A second instance logs a warning and leaves instance pointing at the first; the
		// duplicate component itself keeps running.
		if( instance != null )
		{
			DebugEx.LogWarning( "GameHUD: There's already an instance of the object" );
			return;
		}
		instance = this;
	}
		
    /// <summary>
    /// Runs once from Update after Skins.AreLoaded, because every FeedbackItem and VisualFeedback
    /// built here takes a skin style.
    /// </summary>
    void Init()
    {
        score = lastScore = "0";
        keysItem = new FeedbackItem(Skins.AtmoSkin.KeyPickStyle);

        // Start positions use the screen size at this moment; OnGUIInternal re-anchors both
        // containers to the current screen on every GUI pass.
        collectablesContainer = new FeedbackContainer(COLLECTABLE_WIDTH, COLLECTABLE_HEIGHT, COLLECTABLE_SEPARATION, new Vector2(COLLECTABLE_HUD_X,Screen.height - COLLECTABLE_HEIGHT), new Vector2(COLLECTABLE_SPEED_X,COLLECTABLE_SPEED_Y), new Vector2(-1, -1));
        rulesContainer = new FeedbackContainer(RULE_WIDTH, RULE_HEIGHT, 10,new Vector2(Screen.width - 5, Screen.height), new Vector2(RULE_SPEED_X,RULE_SPEED_Y), new Vector2(1, -1));
        // Rules must exist before the first UpdateRules call, otherwise that method only logs a
        // warning each frame.
        CreateRules();

        vfeedbacks = new VisualFeedback[MAX_VF];
        // All pool entries share Label36Center, which DrawVisualFeedback uses for rule and
        // information text; points, lives and time are drawn with other styles.
        for (int i = 0; i < MAX_VF; i++)
        {
            vfeedbacks[i] = new VisualFeedback(Skins.AtmoSkin.Label36Center);
        }

        // Dictionary.Add throws on a duplicate key, so each AmmoData in Ammunition.Datas must be
        // distinct.
        foreach (AmmoData ammo in Ammunition.Datas)
        {
            if (ammo.icon)
            {
                ammoDictionary.Add(ammo,
                            new FeedbackItem(ammo.Style));
            }
        }

        runItem = new FeedbackItem(Skins.AtmoSkin.RunPickStyle);
        timedRunItem = new FeedbackItem(Skins.AtmoSkin.RunPickStyle);

        jumpItem = new FeedbackItem(Skins.AtmoSkin.JumpPickStyle);
        timedJumpItem = new FeedbackItem(Skins.AtmoSkin.JumpPickStyle);

        multiJumpItem = new FeedbackItem(Skins.AtmoSkin.MultiJumpPickStyle);
        timedMultiJumpItem = new FeedbackItem(Skins.AtmoSkin.MultiJumpPickStyle);

        cometItem = new FeedbackItem(Skins.AtmoSkin.CometPickStyle);
        stickyItem = new FeedbackItem(Skins.AtmoSkin.StickyPickStyle);

        ResetHitPointsBar();
        ResetCharacterHUD();
    }
		
	/// <summary>
	/// Builds one RuleFeedback per field in Rulebook.ActiveRules, titled from the field's
	/// HintTitled attribute, with InitRule filling in the per-rule test and starting value; whether
	/// the rule counts as active is read from the field's value as a bool.
	/// </summary>
	private void CreateRules()
	{
		rules = new Dictionary<FieldValue,RuleFeedback>();
        
		foreach (FieldValue field in Rulebook.ActiveRules)
		{
            HintTitled hintAttribute = BaseProp.GetFieldHintTitled(field.memberInfo);
            
            RuleFeedback ruleFeedback = new RuleFeedback(field.Name,hintAttribute.title, field.value.ToString());
			InitRule(ruleFeedback);

			ruleFeedback.isActive = ((bool)field.value);

			// Indexer assignment, so a repeated field replaces the earlier entry instead of
			// throwing.
			rules[field] = ruleFeedback;
		}
	}
	
	/// <summary>
	/// Configures a rule by its field name: the achievement test delegate, the starting value text
	/// and the banner text. Names not listed keep the constructor's value text and get no test,
	/// which UpdateRules treats as never achieved.
	/// </summary>
	void InitRule(RuleFeedback rule)
	{     
        rule.feedbackDescription = rule.title;

		switch (rule.name)
		{			
			case "RuleFindFinish":
				rule.testRule = Rulebook.ShowFinishFlag;
				rule.value = rule.initialValue = "Disabled";
				break;
			case "RuleSurviveGame":
				rule.testRule = Rulebook.SurviveRuleAchieved;
				rule.value = rule.initialValue = Rulebook.InitialTimer.ToString();
				break;
			case "RuleScoreGame":
				rule.testRule = Rulebook.ScoreRuleAchieved;
				rule.value = rule.initialValue = Rulebook.TargetScore.ToString();
				break;
			case "RuleDefeatEnemies":
				rule.testRule = Rulebook.DefeatEnemiesRuleAchieved;
				// A target of 0 means every enemy: the value then shows Rulebook.vRemainingEnemies
				// instead of a target count, and StartRuleVF later says "All".
				rule.value = rule.initialValue = Rulebook.NumberOfEnemiesToDefeat == 0 ? Rulebook.vRemainingEnemies.ToString() : Rulebook.NumberOfEnemiesToDefeat.ToString();
				break;
            case "RuleDefeatBosses":
                rule.testRule = Rulebook.DefeatBossesRuleAchieved;
                rule.value = rule.initialValue = Rulebook.NumberOfBossesToDefeat == 0 ? Rulebook.vRemainingBosses.ToString() : Rulebook.NumberOfBossesToDefeat.ToString();
                break;
            // A target of 0 or less shows "Inf", so targetCapturedFlag 3 shows "3" and 0 shows
            // "Inf"; the banner text depends on whether the mode is AtmoBall.
            case "targetCapturedFlag":
                if(Rulebook.GameMode == GameMode.AtmoBall)
                {
                    rule.feedbackDescription = "Score goals";
                }
                else
                {
                    rule.feedbackDescription = "Capture the enemy flag ";
                }
                rule.testRule = Rulebook.CTFScoreRuleAchieved;
                rule.value = rule.initialValue = Rulebook.targetCapturedFlag <= 0 ? "Inf" : Rulebook.targetCapturedFlag.ToString();
                break;
            case "targetFragScore":
                if (Rulebook.GameMode == GameMode.FC)
                {
                    rule.feedbackDescription = "Free combat";
                }
                else
                {
                    rule.feedbackDescription = "Team combat";
                }
                rule.testRule = Rulebook.FC_TCScoreRuleAchieved;
                rule.value = rule.initialValue = Rulebook.targetFragScore <= 0 ? "Inf" : Rulebook.targetFragScore.ToString();
                break;
            // No test and an empty value, so DrawRules draws only the title, which it swaps to
            // LEADERBOARD OFF once a disallowed ability is used.
            case "abilities":
                rule.title = "LEADERBOARD ON";
                rule.initialValue = rule.value = string.Empty;
                break;
		}
	}
	
	/// <summary>
	/// Refills the rules container in ActiveRules order and rebuilds the list of rule descriptions
	/// for enhanceRulesAtStart. The name check skips a dictionary entry whose RuleFeedback belongs
	/// to a different field name.
	/// </summary>
	private void ShowRules()
	{
		if(rules != null)
		{
			// Cleared first so rules that are no longer true do not linger; each pushed rule is
			// re-initialised so its value returns to the starting text.
			rulesContainer.RemoveAllItems();
			
			foreach (FieldValue fieldValue in Rulebook.ActiveRules)
			{
				RuleFeedback ruleFeedback = null;
				if (rules.TryGetValue(fieldValue, out ruleFeedback) && ruleFeedback.name == fieldValue.Name)
				{
					//El titulo de la regla muestra el valor inicial, no el actual.
					InitRule(ruleFeedback);
					
					ruleFeedback.isActive = ((bool)fieldValue.value);
		
					if (ruleFeedback.isActive)
					{
						rulesContainer.PushItem(ruleFeedback);
					}
				}
			}

            List<string> newRulesRules = new List<string>();

			// Second pass over the same fields collects banner texts only for rules whose value is
			// true, leaving out "abilities".
			foreach (FieldValue fieldValue in Rulebook.ActiveRules)
			{
				RuleFeedback ruleFeedback = null;
				if (rules.TryGetValue(fieldValue, out ruleFeedback) && ruleFeedback.name == fieldValue.Name && (bool)fieldValue.value)
				{
					InitRule(ruleFeedback);
                    
                    if (ruleFeedback.name != "abilities")
                    {
						newRulesRules.Add(ruleFeedback.feedbackDescription);
					}
										
					DebugEx.Log("Adding Rule Enhance String: " + ruleFeedback.feedbackDescription); 
				}
			}
			// lastEnhancedRule is not reset here; RestoreInstance does that, so calling ShowRules
			// alone does not replay banners already shown.
			enhancedRulesContainer = newRulesRules.ToArray();
		} 
		else
		{
			DebugEx.LogWarning("Rules dictionary is null", this.gameObject);	
		}
	}
	
	/// <summary>
	/// Starts the default Visual Feedback shown for rules
	/// </summary>
	public static void StartRules()
	{
		// No-op until an instance exists; Unity's bool conversion also treats a destroyed instance
		// as absent.
		if( instance )
		{
			instance.ShowRules();
		}
	}
	
	/// <summary>
	/// Starts Visual feedback showing text for 1 second.
	/// </summary>
	/// <param name='text'>
	/// Text.
	/// </param>
	public static void StartVisualFeedback(string text)
	{
		if( instance )
		{
			instance.StartVisualFeedbackInternal(text,1,FeedbackType.information);
		}
	}
	
	/// <summary>
	/// Starts Visual feedback showing text for duration seconds.
	/// </summary>
	/// <param name='text'>
	/// Text.
	/// </param>
	/// <param name='duration'>
	/// Duration.
	/// </param>
	public static void StartVisualFeedback(string text, float duration)
	{
		if( instance )
		{
			instance.StartVisualFeedbackInternal(text,duration,FeedbackType.information);
		}
	}
	
	/// <summary>
	/// Starts Visual feedback showing text for duration seconds.
	/// </summary>
	/// <param name='text'>
	/// Text.
	/// </param>
	public static void StartVisualFeedback(string text, float duration, FeedbackType ft)
	{		
		if( instance )
		{
			instance.StartVisualFeedbackInternal(text,duration,ft);
		}
	}
	
	/// <summary>
	/// Claims the first pool entry that is not visible, resets it, then positions it by type; if
	/// all MAX_VF entries are visible the text is dropped. vfeedbacks is created in Init, so this
	/// must not run before it.
	/// </summary>
	public void StartVisualFeedbackInternal(string text, float duration, FeedbackType ft)
	{
		foreach (VisualFeedback VF in vfeedbacks) 
		{
			if (!VF.isVisible)
			{
				VF.feedbackType = ft;
				VF.Restore();
				
				VF.durationTime = duration;
				VF.name = text;
				VF.isVisible = true;
				VF.isMoving = true;
				
				switch(ft)
				{
				// Rule banners stay put: current and target are the same point and velocity is
				// zero.
				case FeedbackType.rule:
					VF.currentPos.x = VF.targetPos.x = localViewport.xMax / 2;
					VF.currentPos.y = VF.targetPos.y = (int)((localViewport.yMax / 2.2f) + VF_OFFSET_Y);
					// fadeY sits 35 px below the fixed position, e.g. 257 + 35 = 292.
					VF.fadeY = VF.targetPos.y - (-35);
					VF.velocity.x = 0;
					VF.velocity.y = 0;
					break;
				// Information text starts above the middle and drifts up toward y 0 at VF_SPEED_Y,
				// with fadeY at 0 + 35 = 35.
				case FeedbackType.information:
					VF.currentPos.x = VF.targetPos.x = localViewport.xMax / 2;
					VF.currentPos.y = (int)((localViewport.yMax / 2.2f) + VF_OFFSET_Y);
					VF.targetPos.y = 0;
					VF.fadeY = VF.targetPos.y - (-35);
					VF.velocity.x = 0;
					VF.velocity.y = VF_SPEED_Y;
					break;
				// Points, lives and time start 50 px down and rise toward 0 with fadeY 0 * 0.5 =
				// 0; points sit 100 px left of the viewport's right edge, lives at x 10, time at
				// the centre.
				case FeedbackType.points:					
					VF.currentPos.x = VF.targetPos.x = localViewport.xMax - 100;
					VF.currentPos.y = 50;
					VF.targetPos.y = 0;
					VF.fadeY = VF.targetPos.y * 0.5f;
					VF.velocity.x = 0;
					VF.velocity.y = VF_SPEED_Y;
					break;
				case FeedbackType.lives:
					VF.currentPos.x = VF.targetPos.x = 10;
					VF.currentPos.y = 50;
					VF.targetPos.y = 0;
					VF.fadeY = VF.targetPos.y * 0.5f;
					VF.velocity.x = 0;
					VF.velocity.y = VF_SPEED_Y;
					break;
				case FeedbackType.time:
					VF.currentPos.x = VF.targetPos.x = localViewport.xMax / 2;
					VF.currentPos.y = 50;
					VF.targetPos.y = 0;
					VF.fadeY = VF.targetPos.y * 0.5f;
					VF.velocity.x = 0;
					VF.velocity.y = VF_SPEED_Y;
					break;
				}
				// Only one pool entry is used per call.
				break;
			}
		}
	}
	
	/// <summary>
	/// Achievement banner: first resets every information-type entry so pending messages give way,
	/// then rings the bell and shows a rule-specific text for 2 s. Rules not listed, such as
	/// RuleFindFinish or the flag and frag rules, only ring the bell.
	/// </summary>
	private void StartRuleVF(RuleFeedback rule)
	{
		foreach (VisualFeedback VF in vfeedbacks) 
		{
			if (VF.feedbackType == FeedbackType.information)
			{
				VF.Restore();	
			}
		}
		
		Sounds.Play(Sounds.Ingame.sfx.bell);
		
		switch (rule.name)
		{
			case "RuleSurviveGame":
				StartVisualFeedback(GameHUD.TEXT_SURVIVE_GAME, 2);
				break;
			case "RuleScoreGame":
				// Both sides of the fraction are the starting value, e.g. initialValue "500" gives
				// "500/500 Points Found!".
				StartVisualFeedback(rule.initialValue + "/" +  rule.initialValue + GameHUD.TEXT_SCORE_GAME, 2);
				break;
			case "RuleDefeatEnemies":
				// With a target of 0 the text becomes "All Enemies Defeated!"; with a target of 10
				// it reads "10/10 Enemies Defeated!".
				string enemies = Rulebook.NumberOfEnemiesToDefeat != 0 ? rule.initialValue + "/" +  rule.initialValue : "All";
				StartVisualFeedback(enemies + GameHUD.TEXT_ENEMIES_DEFEATED, 2);
				break;
            case "RuleDefeatBosses":
                string bosses = Rulebook.NumberOfBossesToDefeat != 0 ? rule.initialValue + "/" + rule.initialValue : "All";
                StartVisualFeedback(bosses + GameHUD.TEXT_BOSSES_DEFEATED, 2);
                break;
		}
	}
	
	public static void UpdateLastNetEvent(string stringEvent)
	{
		lastNetEvent = stringEvent;
	}
	
	/// <summary>
	/// Runs after every Update, so lastTime holds this frame's remaining time when the next frame's
	/// UpdateVisualFeedback compares against it.
	/// </summary>
	void LateUpdate()
	{
		lastTime = Rulebook.RemainingTime;
	}
	
	/// <summary>
	/// Shows the rule descriptions one by one as rule-type banners for 2 s each. While paused,
	/// loading, not ready or drawing the GO animation the timestamp keeps moving forward, so the
	/// first banner appears 1.5 s after those end and each next one more than 1.5 s after the
	/// previous: about 1.5, 3 and 4.5 s for three rules. Update calls it only while the local
	/// player has a spawn.
	/// </summary>
	void enhanceRulesAtStart()
	{
		if (Ingame.showGamePaused || LoadingScreen.IsShown || Rulebook.GameState == GameState.NotReady || Ingame.DrawingGOAnimation)
		{
			lastTimeEnhanceRule = Time.time;
		}
		if(enhancedRulesContainer != null && enhancedRulesContainer.Length > lastEnhancedRule && lastTimeEnhanceRule + 1.5f < Time.time)
		{
			StartVisualFeedback(enhancedRulesContainer[lastEnhancedRule], 2, FeedbackType.rule);
			lastEnhancedRule++;
			lastTimeEnhanceRule = Time.time;
		}
	}
	
	/// <summary>
	/// Per-frame state gathering. Order matters: initialization, viewport, pending restore and net
	/// message first, then player and score data, then rules before visual feedback, because
	/// UpdateRules sets the lastAchievedRule that UpdateVisualFeedback consumes.
	/// </summary>
	void Update()
	{
        if (!initializated)
		{
			// Until skins load, Update returns here every frame and nothing else in the HUD runs.
			if (Skins.AreLoaded)
			{
				Init();
				initializated = true;
			}
			else
			{
				return;	
			}	
		}
		
		// E.g. a viewport at x 0 with width 1280 becomes x 10, width 1260.
		localViewport = Ingame.CurrentViewport;
		localViewport.x	+= 10;
		localViewport.width -= 20;
		
		
		// A restore requested while the map is unsynchronized waits; every frame without map sync
		// also requests one, so each resync triggers exactly one RestoreInstance once the rulebook
		// is synchronized too.
		if (Map.IsSynchronized)
		{
			if (restoreRequest && Rulebook.IsSynchronized)
			{
				restoreRequest = false;
				RestoreInstance();
			}
		}
		else
		{
			restoreRequest = true;
		}
		
		// Pending network messages are shown for 3 s as information text.
		if (lastNetEvent != string.Empty)
		{
			StartVisualFeedback(lastNetEvent, 3);
			lastNetEvent = string.Empty;
		}

        showPlayers = Input.GetKey(KeyCode.Tab) && !Ingame.GameIsPaused && 
                      (Rulebook.IsSoloMode || Rulebook.IsCompetitiveMode || Rulebook.IsCooperativeTeamMode);
        // In solo play the leaderboard is kept on the first page of the current map's config,
        // fetching again when the last fetch was for another config or page.
        if (!Ingame.GameIsPaused && 
			Rulebook.IsSoloMode && 
			!Ingame.showGameEnd && 
			Map.currentMap != null)
        {
				if (Map.currentMap.configId != Leaderboard.LastFetchedConfigId ||
	                Leaderboard.CurrentPage != 0)
	            {
	                Leaderboard.ChangePage(PageCommand.First);
	                Leaderboard.Get(Map.currentMap.configId);
	            }
        }

        GameObject playerObj = NetPlayer.MyLastSpawn;
            
        this.netPlayer = NetPlayer.Me;
        // Cleared each frame and set again only from a live spawn, so QuickBar gets null while the
        // player has no spawn.
        this.customizer = null;
        
        if (playerObj) 
		{
			enhanceRulesAtStart();
			Hitable h = playerObj.GetComponent<Hitable>();
			
			// A different Hitable means a new spawn: reset the health state and disable the
			// character's own health bar.
			if(h != playerHitable)
			{
				playerHitable = h;
				ResetHitPointsBar();
				ResetCharacterHUD();
			}
			
			if(playerHitable)
			{
				this.lastHitPoints  = (int) playerHitable.Hitpoints;
			}
			else
			{
				DebugEx.LogWarning("GameHud Should watch only hitable objects");
			}
            this.customizer = playerObj.GetComponent<Customizer>();
		}

        if (netPlayer)
		{
            lives = netPlayer.Lives;
            // Shifted before reading the new score so UpdateVisualFeedback sees this frame's gain;
            // e.g. lastScore 120 and Score 150 show "+30" in Solo or Coop.
            lastScore = score;
            score = netPlayer.Score.ToString();
            defeatedEnemies = Rulebook.DestroyedEnemies;
            defeatedBosses = Rulebook.DestroyedBosses;
            UpdateCollectableCounters();
            UpdateRules();
            if (!skipFeedbackFrame)
            {
                UpdateVisualFeedback();
            }
            else
            {
                skipFeedbackFrame = false;
            }
		}
		else
		{
            // Without a net player the counters fall back to zero and no rule, collectable or
            // feedback update runs.
            lives = 0;
            score = "0";
            defeatedEnemies = defeatedBosses = 0;            
		}
		
        // Eases the drawn health toward hitpoints / start hitpoints, or toward 0 without a
        // Hitable: the factor is delta time * 10 clamped to 1, so at 60 fps (dt about 0.0167) each
        // frame closes about a sixth of the gap.
        healthVisibleProportion = Mathf.Lerp(healthVisibleProportion, 
                                        playerHitable ? playerHitable.Hitpoints / playerHitable.StartHitPoints : 0, 
                                        Mathf.Clamp01(TimeEx.UpdateDeltaTime * healthVisibleProportionSpeed));


        // Flag bookkeeping runs only in CTF and only on every 15th frame.
        if (Rulebook.GameMode == GameMode.CTF && Time.frameCount % 15 == 0)
        {
            bool refreshFlags = false;
            foreach (FlagTeam flag in flagTeamColoredFlags)
            {
                // Unity's == reports destroyed objects as null, so a despawned flag forces a
                // rebuild of the cache.
                if (flag == null)
                {
                    refreshFlags = true;
                }
            }

            if (refreshFlags || flagTeamColoredFlags.Count == 0)
            {
                flagTeamColoredFlags.Clear();
                if (FlagTeam.teamFlags != null)
                {
                    foreach (FlagTeam flag in FlagTeam.teamFlags)
                    {
                        if (flag != null)
                        {
                            if (flag.team == "Blue" || flag.team == "Red")
                            {
                                DebugEx.Log("Adding: " + flag.team);
                                flagTeamColoredFlags.Add(flag);
                            }
                        }
                    }
                }
            }

            // Reset every pass; with fewer than two cached flags both stay false and both HUD
            // icons fade out.
            thereIsRedFlag = false;
            thereIsBlueFlag = false;

            if (flagTeamColoredFlags != null && flagTeamColoredFlags.Count >= 2)
            {
                foreach (FlagTeam flag in flagTeamColoredFlags)
                {
                    if (flag != null)
                    {
                        if (flag.team == "Red" && flag.IsAtStartPoint)
                        {
                            thereIsRedFlag = true;
                        }

                        if (flag.team == "Blue" && flag.IsAtStartPoint)
                        {
                            thereIsBlueFlag = true;
                        }

                        if (thereIsBlueFlag && thereIsRedFlag)
                        {
                            break;
                        }
                    }

                }
            }
        }
	}
	
	/// <summary>
	/// Syncs the collectables container with current counts: an item is pushed when its count is
	/// positive and it is not contained, and removed when its count is zero while still contained
	/// and not already marked removed, which keeps RemoveItem from being called again each frame.
	/// Ends by advancing the container.
	/// </summary>
	private void UpdateCollectableCounters()
	{
		foreach(KeyValuePair<AmmoData,FeedbackItem> pair in ammoDictionary)
		{
			// Every ammo type is queried with false as GetAmmo's second argument; with no net
			// player the count is 0.
			int currentAmmo = netPlayer? netPlayer.GetAmmo(pair.Key.ammoType,false) : 0;
			
			if(collectablesContainer.Contains(pair.Value))
			{
				if(currentAmmo == 0 && !pair.Value.isRemoved)
				{
					collectablesContainer.RemoveItem(pair.Value);					
				}
			}
			else if(currentAmmo > 0)
			{
				collectablesContainer.PushItem(pair.Value);
			}
		}
		
		int currentKeys = netPlayer? netPlayer.Keys : 0;
		
		if(collectablesContainer.Contains(keysItem))
		{
			if(currentKeys == 0 && !keysItem.isRemoved)
			{
				collectablesContainer.RemoveItem(keysItem);
			}
		}
		else if(currentKeys > 0)
		{
			collectablesContainer.PushItem(keysItem);
		}		
		
		// Stacked pickups come from NetPlayer.Me's collected counters, while the timed versions
		// below come from the spawned character's remaining time.
		if (NetPlayer.Me != null)
		{
			if (NetPlayer.Me.RunCollected > 0 &&
			    !collectablesContainer.Contains(runItem))
	        {
                DebugEx.Log("Pushing item Run");
	            collectablesContainer.PushItem(runItem);	            
	        }
	        else if (NetPlayer.Me.RunCollected <= 0 &&
			         collectablesContainer.Contains(runItem) &&
			         !runItem.isRemoved)
	        {
	            collectablesContainer.RemoveItem(runItem);
	        }
	       	
	        if (NetPlayer.Me.JumpCollected > 0 &&
				!collectablesContainer.Contains(jumpItem))
	        {
                DebugEx.Log("Pushing item Jump");
	            collectablesContainer.PushItem(jumpItem);	            
	        }
			else if (NetPlayer.Me.JumpCollected <= 0 &&
			         collectablesContainer.Contains(jumpItem) &&
			         !jumpItem.isRemoved)
	        {
	            collectablesContainer.RemoveItem(jumpItem);
	        }
	        
	        if (NetPlayer.Me.JumpCountCollected > 0 &&
				!collectablesContainer.Contains(multiJumpItem))
	        {
                DebugEx.Log("Pushing item Multi Jump");
	            collectablesContainer.PushItem(multiJumpItem);	            
	        }
			else if (NetPlayer.Me.JumpCountCollected <= 0 &&
			         collectablesContainer.Contains(multiJumpItem) &&
			         !multiJumpItem.isRemoved)
	        {
	            collectablesContainer.RemoveItem(multiJumpItem);
	        }
        }

        // Fetched only when none is cached, so a new spawn's component is picked up only once the
        // old one reads as null.
        if (NetPlayer.MyLastSpawn != null && cb == null)
        {
            cb = NetPlayer.MyLastSpawn.GetComponent<CharacterBehaviour>();
        }

        if (cb != null)
        {
            if (cb.RunTimeLeft > 0 &&
			    !collectablesContainer.Contains(timedRunItem))
            {
                DebugEx.Log("Pushing item Run Timed");
                collectablesContainer.PushItem(timedRunItem);
            }
            else if (cb.RunTimeLeft <= 0 &&
			         collectablesContainer.Contains(timedRunItem) &&
			         !timedRunItem.isRemoved)
            {
                collectablesContainer.RemoveItem(timedRunItem);
            }
            if (cb.JumpTimeLeft > 0 &&
				!collectablesContainer.Contains(timedJumpItem))
            {
                DebugEx.Log("Pushing item Jump Timed");
                collectablesContainer.PushItem(timedJumpItem);
            }
            else if (cb.JumpTimeLeft <= 0 &&
			         collectablesContainer.Contains(timedJumpItem) &&
			         !timedJumpItem.isRemoved)
            {
                collectablesContainer.RemoveItem(timedJumpItem);
            }
            if (cb.JumpCountTimeLeft > 0 &&
				!collectablesContainer.Contains(timedMultiJumpItem))
            {
                DebugEx.Log("Pushing item Multi Jump Timed");
                collectablesContainer.PushItem(timedMultiJumpItem);
            }
            else if (cb.JumpCountTimeLeft <= 0 &&
			         collectablesContainer.Contains(timedMultiJumpItem) &&
			         !timedMultiJumpItem.isRemoved)
            {
                collectablesContainer.RemoveItem(timedMultiJumpItem);
            }
            if (cb.FlyingTimeLeft > 0 &&
				!collectablesContainer.Contains(cometItem))
            {
                DebugEx.Log("Pushing item Comet");
                collectablesContainer.PushItem(cometItem);
            }
            else if (cb.FlyingTimeLeft <= 0 &&
			         collectablesContainer.Contains(cometItem) &&
			         !cometItem.isRemoved)
            {
                collectablesContainer.RemoveItem(cometItem);
            }
            if (cb.StickyTimeLeft > 0 &&
				!collectablesContainer.Contains(stickyItem))
            {
                DebugEx.Log("Pushing Sticky Comet");
                collectablesContainer.PushItem(stickyItem);
            }
            else if (cb.StickyTimeLeft <= 0 &&
			         collectablesContainer.Contains(stickyItem) &&
			         !stickyItem.isRemoved)
            {
                collectablesContainer.RemoveItem(stickyItem);
            }       
		}
		
		// Must run every frame so pushed and removed items keep moving.
		collectablesContainer.Update();
	}
	
	/// <summary>
	/// Only raises the request; the actual reset happens in a later Update once map and rulebook
	/// are synchronized.
	/// </summary>
	public static void Restore()
	{
		restoreRequest = true;
	}
	
	/// <summary>
	/// Resets the HUD for a fresh round: clears values and containers, rebuilds the rules
	/// dictionary so old RuleFeedback objects are dropped, refills the rules container, then
	/// rewinds the banner cursor so enhanceRulesAtStart replays every rule description after 1.5 s.
	/// </summary>
	private void RestoreInstance()
	{
		DebugEx.Log("HUD RESTORE");
		
		//Pra cortar a animacao do score.
		scoreLerp = 0;
		
		lastAchievedRule = null;	

		RestoreDefaultValues();
		
		CreateRules();
			
		StartRules();
		
		lastEnhancedRule = 0;
		lastTimeEnhanceRule = Time.time;
	}	
   
    /// <summary>
    /// Checks each rule once per frame. RuleFindFinish only toggles its Enabled/Disabled text;
    /// another active rule whose test passes is deactivated, removed from the container and
    /// recorded as lastAchievedRule; an active visible rule gets its value refreshed; any other
    /// case with a failing test re-initialises the rule and pushes it again when the field value's
    /// text parses as true.
    /// </summary>
    void UpdateRules()
    {
        if (rules != null)
        {
            lastAchievedRule = null;

            if (netPlayer)
            {
                foreach (FieldValue fieldValue in Rulebook.ActiveRules)
                {
                    RuleFeedback ruleFeedback = null;

                    if (rules.TryGetValue(fieldValue, out ruleFeedback))
                    {
                        // Rules without a test delegate count as not achieved.
                        bool testResult = ruleFeedback.testRule != null ? ruleFeedback.testRule(netPlayer) : false;

                        if (ruleFeedback.isActive &&
                           ruleFeedback.name == "RuleFindFinish")
                        {
                            ruleFeedback.value = testResult ? "Enabled" : "Disabled";
                        }
                        else if (ruleFeedback.isActive &&
                                 testResult)
                        {
                            ruleFeedback.isActive = false;
                            rulesContainer.RemoveItem(ruleFeedback);
                            lastAchievedRule = ruleFeedback;
                        }
                        else if (ruleFeedback.isActive && ruleFeedback.isVisible)
                        {
                            switch (ruleFeedback.name)
                            {
                                case "RuleSurviveGame":
                                    ruleFeedback.value = Rulebook.InitialTimer.ToString();
                                    break;
                                case "RuleDefeatEnemies":
                                    // The remaining count never goes below zero: target 10 with 4
                                    // defeated shows "6", with 12 defeated Max(0, -2) shows "0".
                                    string remaining = Mathf.Max(0, Rulebook.NumberOfEnemiesToDefeat - defeatedEnemies).ToString();
                                    ruleFeedback.value = Rulebook.NumberOfEnemiesToDefeat == 0 ? Rulebook.vRemainingEnemies.ToString() : remaining;
                                    break;
                                case "RuleDefeatBosses":
                                    string remainingBs = Mathf.Max(0, Rulebook.NumberOfBossesToDefeat - defeatedBosses).ToString();
                                    ruleFeedback.value = Rulebook.NumberOfBossesToDefeat == 0 ? Rulebook.vRemainingBosses.ToString() : remainingBs;
                                    break;
                                case "targetCapturedFlag":
                                    ruleFeedback.value = Rulebook.targetCapturedFlag <= 0 ? "Inf" : Rulebook.targetCapturedFlag.ToString();
                                    break;
                                case "targetFragScore":
                                    ruleFeedback.value = Rulebook.targetFragScore <= 0 ? "Inf" : Rulebook.targetFragScore.ToString();
                                    break;
                            }
                        }
                        else if (!testResult)
                        {
                            bool active = false;
                            // bool.TryParse accepts "True" or "False" in any letter case; any
                            // other text leaves the rule inactive.
                            if (bool.TryParse(fieldValue.value.ToString(), out active))
                            {
                                if (active)
                                {
                                    InitRule(ruleFeedback);
                                    ruleFeedback.isActive = true;
                                    rulesContainer.PushItem(ruleFeedback);
                                }
                            }
                        }
                    }
                }
            }

            // Advances the container's movement even when no rule changed.
            rulesContainer.Update();
        }
        else
        {
            DebugEx.LogWarning("Rules dictionary is null", this.gameObject);
        }
    }

   
    /// <summary>
    /// Turns this frame's changes into floating text and then advances every moving pool entry;
    /// when skipFeedbackFrame skips this method for a frame, the entries pause too.
    /// </summary>
    void UpdateVisualFeedback()
    {
        // score holds netPlayer.Score as a string, so int.Parse expects a plain decimal integer.
        int scoreInt = int.Parse(score);
        int lastScoreInt = int.Parse(lastScore);
        float time = Rulebook.RemainingTime;
        int scoreDifference = scoreInt - lastScoreInt;
        
        // si se logro una regla, mostrar su feedback
        if (lastAchievedRule != null)
        {
            StartRuleVF(lastAchievedRule);
        }
        
        // A jump up of at least 5 s in remaining time is shown as a bonus: lastTime 30 and time
        // 45.2 give CeilToInt(15.2) = 16, formatted with a leading '+'. A lastTime of 0 skips the
        // check.
        if (lastTime != 0 && time > lastTime && Mathf.Abs(time - lastTime) >= 5)
        {			
			int timeIncrement = Mathf.CeilToInt(time - lastTime);
            StartVisualFeedback((timeIncrement > 0 ? "+" : string.Empty) + StringUtils.TimeFormat(timeIncrement), 1, FeedbackType.time);
        }
        
        // Score gain text appears only in Coop and Solo.
        if (scoreInt>lastScoreInt)
        {
			if(Rulebook.GameMode == GameMode.Coop || Rulebook.GameMode == GameMode.Solo)
            	StartVisualFeedback("+" + scoreDifference.ToString(), 1, FeedbackType.points);
        }
		
		// Only moving entries are advanced; DrawVisualFeedback still draws any visible entry whose
		// colour alpha is above 0.
		for (int i = 0; i < MAX_VF; i++) 
		{
			if(vfeedbacks[i].isMoving)
				vfeedbacks[i].Update();
		}
    }

    /// <summary>
    /// Determina si la pantalla debe hacer letter box
    /// </summary>
	private static float targetLetterBox
	{
		get
		{
			FollowCamera c = FollowCamera.Instance;
			if(c == null || c.CurrentCameraItem == null || !FollowCamera.UsingCameraItem || Ingame.showGameEnd || Ingame.showGamePaused)
				return 0;
			if(c.CurrentCameraItem.cinematic)
				return 1;
			return 0;
		}
	}

    private static float currentLetterBox = 0;

    /// <summary>
    /// HUD opacity written on every GUI pass and applied through GUI.color.
    /// </summary>
    public static float GameHudAlpha = 0.0f;

    /// <summary>
    /// Displayed score, eased toward the real score on Layout events and rounded up;
    /// RestoreInstance sets it to 0.
    /// </summary>
    private static float scoreLerp = 0.0f;
    private static float redFlagAlpha = 0.0f;
    private static float blueFlagAlpha = 0.0f;

    /// <summary>
    /// Health shown by the bar as a fraction of start hit points, eased in Update with rate
    /// healthVisibleProportionSpeed.
    /// </summary>
    private static float healthVisibleProportion = 0.0f;
    private static float healthVisibleProportionSpeed = 10f;

    /// <summary>
    /// Guest-mode reminder visibility, updated only on Repaint events.
    /// </summary>
    private static bool reminderMustBlink = false;

    /// <summary>
    /// Exceptions from drawing are logged instead of escaping, so the HUD keeps trying on later
    /// events; nothing is drawn before Init.
    /// </summary>
    void OnGUI()
    {
        try
        {
            if (initializated)
            {
                OnGUIInternal();
            }
        }
        catch (Exception e)
        {
            DebugEx.LogError("Exception on GameHUD.OnGUI: " + e);
        }
    }

    void OnGUIInternal()
    {
        if (!Skins.AreLoaded)
        {
            return;
        }
        
        // Eased only on Repaint so the step happens once per frame rather than once per GUI event;
        // Mathf.Lerp clamps its factor, and within 0.05 of the target the value snaps to it.
        if (Event.current.type == EventType.Repaint && currentLetterBox != targetLetterBox)
        {
            currentLetterBox = Mathf.Lerp(currentLetterBox, targetLetterBox, TimeEx.UpdateDeltaTime * 4);
            if (Mathf.Abs(targetLetterBox - currentLetterBox) < 0.05f)
            {
                currentLetterBox = targetLetterBox;
            }
        }
        if (currentLetterBox > 0)
        {
            // Bar height at full letterbox is (height - width / 2) / 2 in integer math: 1280 x 720
            // gives (720 - 640) / 2 = 40 px top and bottom, scaled by currentLetterBox.
            int offset = (Screen.height - Screen.width / 2) / 2;
            GUILayoutEx.FillRect(Rect.MinMaxRect(0, 0, Screen.width, offset * currentLetterBox), Color.black, 1);
            GUILayoutEx.FillRect(Rect.MinMaxRect(0, Screen.height - offset * currentLetterBox, Screen.width, Screen.height), Color.black, 1);
        }

        Color globalColor = GUI.color;

        // During letterbox, loading, menus, pause, end screen or machinima mode the HUD fades out:
        // under letterbox alpha is 1 - currentLetterBox, otherwise it eases toward 0; when none
        // apply it eases back to 1. These Lerps run on every GUI event, not only Repaint.
        if (currentLetterBox > 0 || LoadingScreen.IsShown || Ingame.showCCMenu || Ingame.showGamePaused || Ingame.showGameEnd || Design.MachinimaMode)
        {
            if (currentLetterBox > 0)
            {
                GameHudAlpha = 1 - currentLetterBox;
            }
            else
            {
                GameHudAlpha = Mathf.Clamp01(Mathf.Lerp(GameHudAlpha, 0, TimeEx.UpdateDeltaTime * 2));
            }
            // GUI.color's alpha scales everything drawn after it until the colour is restored
            // after the player-info block.
            GUI.color = new Color(globalColor.r, globalColor.g, globalColor.b, GameHudAlpha);
        }
        else
        {
            GameHudAlpha = Mathf.Clamp01(Mathf.Lerp(GameHudAlpha, 1, TimeEx.UpdateDeltaTime * 2));
            GUI.color = new Color(globalColor.r, globalColor.g, globalColor.b, GameHudAlpha);
        }

        GUI.skin = Interface.Skin;

        // Re-anchored every pass so a resized screen moves both containers.
        rulesContainer.FirstItemPosition = new Vector3(Screen.width - 5, Screen.height);
        collectablesContainer.FirstItemPosition = new Vector2(COLLECTABLE_HUD_X,Screen.height);

		try
		{
			// The lives, health and score block needs the local net player; the overlays after it
			// are drawn either way.
			if ( NetPlayer.Me != null )
	        {                
				GUILayout.BeginArea(localViewport);
				GUILayout.BeginVertical();
				GUILayout.BeginHorizontal();

                GUILayout.Space(5);
		
				
				GUILayout.BeginHorizontal();
					GUILayout.BeginVertical();
						
						GUILayoutEx.Label("LIVES",
							Skins.AtmoSkin.Label15,
								GUI.contentColor,
								Color.black,
								0.9f);
						
						GUILayout.Space(1);
						
						// A negative InitialLives means unlimited lives and shows the infinity
						// icon instead of a number.
						if (Rulebook.InitialLives >= 0)
						{
							GUILayoutEx.Label(lives.ToString(),
							Skins.AtmoSkin.Label24,
								GUI.contentColor,
								Color.black);
						}
						else
						{
							GUILayout.Label("", Skins.PlayHUDSkin.infinity);
						}
						
						GUILayout.FlexibleSpace();
						
					GUILayout.EndVertical();
					
					GUILayout.Space(15);
					
					GUILayout.BeginVertical();
					GUILayout.BeginHorizontal();
					
					GUILayout.Space(6);
					
						GUILayoutEx.Label("HEALTH",
							Skins.AtmoSkin.Label15,
								GUI.contentColor,
								Color.black,
								0.9f);
					
						GUILayout.FlexibleSpace();
					
					GUILayout.EndHorizontal();
				
					GUILayout.Space(1);
				
						DrawHealthBar();
				
					GUILayout.EndVertical();
				
					GUILayout.Space(15);
					
				GUILayout.EndHorizontal();	
					
					GUILayout.BeginHorizontal();
					
					GUILayout.FlexibleSpace();
				
                    GUILayout.BeginVertical();
					
					string scoreLabel = "SCORE";

                    string countVariableStr = string.Empty;

                    // Competitive team modes show both teams' totals: flags or goals captured in
                    // CTF and AtmoBall, frags in TC; other team modes keep the label SCORE with
                    // empty numbers, and a missing team shows "0".
                    if (Rulebook.IsCompetitiveTeamMode)
                    {

						string blueStr = string.Empty;
						string redStr = string.Empty;

                        Team red = Team.GetTeamByName("Red");

                        Team blue = Team.GetTeamByName("Blue");
						
						if (Rulebook.GameMode == GameMode.CTF || Rulebook.GameMode == GameMode.AtmoBall)
                        {
							scoreLabel = Rulebook.GameMode == GameMode.CTF ? "FLAGS CAPTURED" : "GOALS SCORED";
							
							blueStr = blue == null ? "0" : blue.flagsCaptured.ToString();
							redStr = red == null ? "0" : red.flagsCaptured.ToString();
						}
						else if(Rulebook.GameMode == GameMode.TC)
						{
			  				blueStr = blue == null ? "0" : blue.Frags.ToString();
							redStr = red == null ? "0" : red.Frags.ToString();

							scoreLabel = "TEAM POINTS";
						}
						
						GUILayoutEx.Label(scoreLabel,
										Skins.AtmoSkin.Label15,
										GUI.contentColor,
										Color.black);
						
						GUILayout.Space(5);
						
						GUILayout.BeginHorizontal();
						
						DrawFlagsOnHUD();
						
						GUILayout.BeginVertical();
						
                        GUILayout.Label(blueStr,Skins.PlayHUDSkin.blueScore);
                        GUILayout.Label(redStr,Skins.PlayHUDSkin.redScore);
						
						GUILayout.EndVertical();
						
						GUILayout.EndHorizontal();
                    }
					else if(Rulebook.IsCombatMode)
					{
						scoreLabel = "KO";
						countVariableStr = NetPlayer.Me.Frags.ToString();
						
						GUILayoutEx.Label(scoreLabel,
										Skins.AtmoSkin.Label15,
										GUI.contentColor,
										Color.black);
						
						GUILayout.Space(5);
						
						GUILayoutEx.Label(countVariableStr,
							Skins.AtmoSkin.Label24Right,
								GUI.contentColor,
								Color.black);						
					}
                    else
                    {						
						// Games with a Coop team show the team total under TEAM SCORE, others the
						// player's own score.
						Team coopTeam = Team.GetTeamByName("Coop");
						if (coopTeam)
						{
							scoreLabel = "TEAM SCORE";
						}
					
						GUILayout.BeginHorizontal();
						
						GUILayout.FlexibleSpace();
						
                    	GUILayoutEx.Label(scoreLabel,
							Skins.AtmoSkin.Label15,
								GUI.contentColor,
								Color.black,
								0.9f);
						
						GUILayout.EndHorizontal();

                        GUILayout.Space(1);
					
                        GUILayout.BeginHorizontal();

						
                        GUILayoutEx.Label(scoreLerp.ToString(),
							Skins.AtmoSkin.Label24Right,
								GUI.contentColor,
								Color.black);
                        // scoreLerp changes only on Layout, so the Repaint that follows draws the
                        // text that was laid out; Ceil keeps it whole and, while below the target,
                        // raises it by at least one per step: 0 toward 100 with factor 0.16 gives
                        // 16, then 16 + 84 * 0.16 = 29.44, shown as 30.
                        if (Event.current.type == EventType.Layout)
						{
							if (coopTeam)
							{
								scoreLerp = Mathf.Lerp(scoreLerp, (float)coopTeam.Score, TimeEx.UpdateDeltaTime * 10);
							}
							else
							{
                            	scoreLerp = Mathf.Lerp(scoreLerp, (float)NetPlayer.Me.Score, TimeEx.UpdateDeltaTime * 10);
							}
                            scoreLerp = Mathf.Ceil(scoreLerp);
						}
                        GUILayout.EndHorizontal();
                    }
					
					GUILayout.EndVertical();
					
				GUILayout.EndHorizontal();
				
				GUILayout.EndHorizontal();
					
					GUILayout.FlexibleSpace();
					
				GUILayout.EndVertical();
				
				GUILayout.EndArea();
				
			}
	
	        // Weapon, timed item and guest overlays do not depend on NetPlayer.Me.
	        DrawCurrentWeapon();
	
			DrawTimedItemStatus();

			if(Game.OfflineMode || Game.GuestMode)
			{
				DrawGuestModeLabel();
			}

	        // Machinima mode hides collectables, rules, feedback and the Tab list; rules also wait
	        // until the game state leaves NotReady.
	        if (!Design.MachinimaMode)
	        {
	            DrawCollectableCounters();

	            if (Rulebook.GameState != GameState.NotReady)
	            {
	                DrawRules();
	            }

	            DrawVisualFeedback();

	            DrawReadyStatus();
	            if (showPlayers)
	                DrawTabInfo();
	        }
		}
		catch (Exception e)
		{
			DebugEx.LogError("Exception on GameHUD.OnGUI, painting player info: "+e);
		}
        // Restored before the bottom bar and timer so they are drawn at the caller's colour
        // instead of the faded HUD alpha.
        GUI.color = globalColor;
        if (!Design.MachinimaMode)
        {
            if(!Ingame.ShowPickAnotherLevel && currentLetterBox <= 0)
                QuickBar.DrawBottomBarShorcuts (this.customizer);

            // The timer is hidden only when the XP screen and the end screen are both up, and
            // whenever any letterbox is showing.
            if (!Ingame.ShowXPSystemGUI || !Ingame.showGameEnd)
            {                
				if(currentLetterBox <= 0)
                	DrawTimer();          
            }
        }
	}

    /// <summary>
    /// CTF only: each flag icon fades toward full opacity while that team's flag is at its start
    /// point and toward transparent otherwise, with factor delta time * 1, roughly 1.7 % of the gap
    /// per call at 60 fps. The alpha goes into GUI.backgroundColor, which tints the style's
    /// background, and the previous colour is restored after each icon.
    /// </summary>
    private static void DrawFlagsOnHUD()
    {

        if (Rulebook.GameMode == GameMode.CTF)
        {
            if (thereIsBlueFlag)
            {
                blueFlagAlpha = Mathf.Lerp(blueFlagAlpha, 1.0f, TimeEx.UpdateDeltaTime * 1.0f);
            }
            else
            {
                blueFlagAlpha = Mathf.Lerp(blueFlagAlpha, 0.0f, TimeEx.UpdateDeltaTime * 1.0f);
            }

            if (thereIsRedFlag)
            {
                redFlagAlpha = Mathf.Lerp(redFlagAlpha, 1.0f, TimeEx.UpdateDeltaTime * 1.0f);
            }
            else
            {
                redFlagAlpha = Mathf.Lerp(redFlagAlpha, 0.0f, TimeEx.UpdateDeltaTime * 1.0f);
            }

            GUILayout.BeginVertical();

            Color globalColorFlagHUD = GUI.backgroundColor;
            GUI.backgroundColor = new Color(1.0f, 1.0f, 1.0f, blueFlagAlpha);
                GUILayout.Label(string.Empty, Skins.PlayHUDSkin.BlueFlagHUD);
            GUI.backgroundColor = globalColorFlagHUD;

            globalColorFlagHUD = GUI.backgroundColor;
            GUI.backgroundColor = new Color(1.0f, 1.0f, 1.0f, redFlagAlpha);
                GUILayout.Label(string.Empty, Skins.PlayHUDSkin.RedFlagHUD);
            GUI.backgroundColor = globalColorFlagHUD;

            GUILayout.EndVertical();
        }
    }
	
	/// <summary>
	/// Unity calls OnEnable before the first Update, so on the first enable rules is still null and
	/// ShowRules only logs a warning; later re-enables rebuild the rules display.
	/// </summary>
	void OnEnable()
	{
		ShowRules();
	}
	
	/// <summary>
	/// Reserves a layout rect sized by healthImage and the background style, draws a 60 % black
	/// shadow shifted half a pixel, then clips the image with an inner group whose width is
	/// proportion * width + 1: a 200 px bar at 0.5 shows 101 px. Clamp01 keeps overheal or negative
	/// health inside the bar.
	/// </summary>
	private void DrawHealthBar()
	{
	    Rect barRect = GUILayoutUtility.GetRect(new GUIContent(healthImage), Skins.AtmoSkin.HealthbarBkg);
	    GUI.BeginGroup(barRect);
		
	    Rect healthRect = new Rect(0, 0, barRect.width, barRect.height);
        Rect bkgRect = new Rect(0.5f, 0.5f, barRect.width, barRect.height+1);
        Color bkp = GUI.backgroundColor;
        GUI.backgroundColor = new Color(0, 0, 0, 0.6f);
        GUI.Box(bkgRect, string.Empty, Skins.AtmoSkin.HealthbarBkg);
        GUI.backgroundColor = bkp;
	    GUI.BeginGroup(new Rect(0, 0, Mathf.Clamp01(healthVisibleProportion) * barRect.width + 1 , healthRect.height));
	    
		GUI.backgroundColor = Color.clear;
        GUI.Box(healthRect, healthImage, Skins.AtmoSkin.HealthbarBkg);
        GUI.backgroundColor = bkp;

	    GUI.EndGroup();
	    GUI.EndGroup();
	}
	
	
	
    /// <summary>
    /// Centred TIME label over the rulebook's timer text, or an infinity icon when InitialTimer is
    /// 0.
    /// </summary>
    private void DrawTimer()
    {
		GUILayout.BeginArea(Ingame.CurrentViewport);
			GUILayout.BeginVertical();

				GUILayout.BeginHorizontal();
					GUILayout.FlexibleSpace();
						GUILayoutEx.Label("TIME",
							Skins.AtmoSkin.Label15Center,
								GUI.contentColor,
								Color.black,
								0.9f);
						
					GUILayout.FlexibleSpace();
					GUILayout.EndHorizontal();
					
					
					GUILayout.Space(1);
					
					GUILayout.BeginHorizontal();
					
					GUILayout.FlexibleSpace();
						if (Rulebook.InitialTimer != 0)
						{
							Color colorAux = GUI.contentColor;
							// Under 10 s the text blinks on frames whose frameCount % 60 is 31 to
							// 59, green when surviving is the goal and red otherwise.
							if(Rulebook.RemainingTime < 10 && Time.frameCount % 60 > 30)
							{
								if(Rulebook.RuleSurviveGame)
								{
									colorAux = Color.green;
								}
								else
								{
									colorAux = Color.red;
								}
							}
							GUILayoutEx.Label(Rulebook.Timer,
								Skins.AtmoSkin.Label24Center,
									colorAux,
									Color.black);
						}
					else
						{
							GUILayout.Label("", Skins.PlayHUDSkin.infinity,GUILayout.Width(38));
						}
					
					GUILayout.FlexibleSpace();
				GUILayout.EndHorizontal();
			GUILayout.FlexibleSpace();
       		GUILayout.EndVertical();
		GUILayout.EndArea();
    }

    /// <summary>
    /// Draws each visible item's text at the position its container animates; ammo and keys show "
    /// x count", stacked pickups " + count", and timed items CeilToInt of the seconds left, e.g.
    /// 3.2 becomes 4, formatted by StringUtils.TimeFormat.
    /// </summary>
    private void DrawCollectableCounters()
    {
        Color bkp = GUI.color;
        foreach (KeyValuePair<AmmoData, FeedbackItem> pair in ammoDictionary)
        {
            if (pair.Value.isVisible)
            {
				GUI.Label(new Rect(pair.Value.currentPos.x, pair.Value.currentPos.y, 0, 0),
                    " x " + (netPlayer ? netPlayer.GetAmmo(pair.Key.ammoType, false) : 0), pair.Value.style);
            }
        }

        if (keysItem.isVisible)
        {
            GUI.Label(new Rect(keysItem.currentPos.x, keysItem.currentPos.y, 0, 0),
                " x " + (netPlayer ? netPlayer.Keys : 0), keysItem.style);
        }

        if (runItem.isVisible)
        {
            // While the timed version of the same pickup is visible the stacked counter is drawn
            // with GUI.color halved, alpha included, and the colour is restored right after.
            if (timedRunItem.isVisible)
            {
                GUI.color = GUI.color * 0.5f;
            }
            GUI.Label(new Rect(runItem.currentPos.x, runItem.currentPos.y, 0, 0),
                " + " + netPlayer.RunCollected, runItem.style);
            if (timedRunItem.isVisible)
            {
                GUI.color = bkp;
            }
        }
        if (jumpItem.isVisible)
        {
            if (timedJumpItem.isVisible)
            {
                GUI.color = GUI.color * 0.5f;
            }
            GUI.Label(new Rect(jumpItem.currentPos.x, jumpItem.currentPos.y, 0, 0),
                " + " + netPlayer.JumpCollected, jumpItem.style);
            if (timedJumpItem.isVisible)
            {
                GUI.color = bkp;
            }

        }
        if (multiJumpItem.isVisible)
        {
            if (timedMultiJumpItem.isVisible)
            {
                GUI.color = GUI.color * 0.5f;
            }
            GUI.Label(new Rect(multiJumpItem.currentPos.x, multiJumpItem.currentPos.y, 0, 0),
                " + " + netPlayer.JumpCountCollected, multiJumpItem.style);
            if (timedMultiJumpItem.isVisible)
            {
                GUI.color = bkp;
            }
        }

        if (cometItem.isVisible && cb != null)
        {
            GUI.Label(new Rect(cometItem.currentPos.x, cometItem.currentPos.y, 0, 0),
                " " + StringUtils.TimeFormat(Mathf.CeilToInt(cb.FlyingTimeLeft)), cometItem.style);
        }
        if (stickyItem.isVisible && cb != null)
        {
            GUI.Label(new Rect(stickyItem.currentPos.x, stickyItem.currentPos.y, 0, 0),
                " " + StringUtils.TimeFormat(Mathf.CeilToInt(cb.StickyTimeLeft)), stickyItem.style);
        }
        if (timedJumpItem.isVisible && cb != null)
        {
            GUI.Label(new Rect(timedJumpItem.currentPos.x, timedJumpItem.currentPos.y, 0, 0),
                " " + StringUtils.TimeFormat(Mathf.CeilToInt(cb.JumpTimeLeft)), timedJumpItem.style);
        }
        if (timedMultiJumpItem.isVisible && cb != null)
        {
            GUI.Label(new Rect(timedMultiJumpItem.currentPos.x, timedMultiJumpItem.currentPos.y, 0, 0),
                " " + StringUtils.TimeFormat(Mathf.CeilToInt(cb.JumpCountTimeLeft)), timedMultiJumpItem.style);
        }
        if (timedRunItem.isVisible && cb != null)
        {
            GUI.Label(new Rect(timedRunItem.currentPos.x, timedRunItem.currentPos.y, 0, 0),
                " " + StringUtils.TimeFormat(Mathf.CeilToInt(cb.RunTimeLeft)), timedRunItem.style);
        }
    }

    /// <summary>
    /// Draws each visible active rule at its container position: the upper-cased title, then the
    /// value 15 px lower when it is not empty. The "abilities" title is moved 20 px down and
    /// becomes an orange LEADERBOARD OFF once Rulebook.DisallowedAbilityUsed is set.
    /// </summary>
    private void DrawRules()
    {
        if (rules != null)
        {
            foreach (FieldValue fieldValue in Rulebook.ActiveRules)
            {
                if (rules.ContainsKey(fieldValue))
                {
                    RuleFeedback ruleFeedback = rules[fieldValue];
                    if (ruleFeedback.isVisible)
                    {
                        string title = ruleFeedback.title.ToUpper();
                        float titleSeparation = 0;
                        Color titleColor = Color.white;

                        if (ruleFeedback.name == "abilities")
                        {
                            titleSeparation = 20;
                            if (Rulebook.DisallowedAbilityUsed)
                            {
                                titleColor = new Color(0.9f, 0.4f, 0f, 1f);
                                title = "LEADERBOARD OFF";
                            }
                        }


                        GUILayoutEx.Label(new Rect(ruleFeedback.currentPos.x, ruleFeedback.currentPos.y + titleSeparation, 0, 0),
                                new GUIContent(title),
                                Skins.AtmoSkin.RuleLabel12, titleColor, Color.black, 1, 0.9f);

                        if (!string.IsNullOrEmpty(ruleFeedback.value))
                        {
                            GUILayoutEx.Label(new Rect(ruleFeedback.currentPos.x, ruleFeedback.currentPos.y + 15, 0, 0),
                                    ruleFeedback.value,
                                    Skins.AtmoSkin.RuleLabel15, Color.white, Color.black);
                        }
                    }
                }
            }
		}
		else
		{
			DebugEx.LogWarning("Rules dictionary is null", this.gameObject);	
		}
    }

    /// <summary>
    /// Draws visible pool entries with non-zero alpha. Rule and information text is centred across
    /// the viewport at the entry's y; points are right-aligned in a box ending 15 px before the
    /// viewport's right edge; lives sit at x 15; time uses a 100 px box starting 55 px left of the
    /// viewport's centre.
    /// </summary>
    public void DrawVisualFeedback()
    {
        for (int i = 0; i < MAX_VF; i++)
        {
            if (vfeedbacks[i].isVisible)
            {
                if (vfeedbacks[i].mainColor.a>0)
                {
					VisualFeedback vf = vfeedbacks[i];
					// Copy of the viewport with only y replaced, so the area keeps the viewport's
					// full height.
					Rect r = localViewport;
					r.y = vf.currentPos.y;
					switch(vf.feedbackType)
					{
					case FeedbackType.rule:
					case FeedbackType.information:
						GUILayout.BeginArea(r);
						GUILayout.BeginHorizontal();
						GUILayout.FlexibleSpace();						
						GUILayoutEx.Label(vf.name,
	                            vf.style, vf.mainColor, vf.shadowColor);
						GUILayout.FlexibleSpace();
						GUILayout.EndHorizontal();
						GUILayout.EndArea();
						break;
					case FeedbackType.points:
						{
							Rect positionScore = new Rect(vf.currentPos.x, vf.currentPos.y, Ingame.CurrentViewport.xMax - vf.currentPos.x - 15, 100);
	                        GUILayoutEx.Label(positionScore, vf.name,
	                            Skins.AtmoSkin.Label24Right, vf.mainColor, vf.shadowColor);
						}
						break;
					case FeedbackType.lives:
						{
							Rect positionScore = new Rect(15, vf.currentPos.y, 100, 100);
	                        GUILayoutEx.Label(positionScore, vf.name,
	                            Skins.AtmoSkin.Label24, vf.mainColor, vf.shadowColor);
						}
						break;
					case FeedbackType.time:
						{							
							Rect positionScore = new Rect(r.width * 0.5f + r.x - 55, vf.currentPos.y, 100, 100);
	                        GUILayoutEx.Label(positionScore, vf.name,
	                            Skins.AtmoSkin.Label24Center, vf.mainColor, vf.shadowColor);
							GUILayout.FlexibleSpace();
						}
						break;
					}
                }
            }
        }
    }

    /// <summary>
    /// Tab overlay drawn at a depth one below the chat's, and lower GUI.depth is drawn on top, so
    /// it lies in front of the chat; the previous depth is restored at the end. Solo shows the
    /// leaderboard in a box up to 315 px wide; other modes use 70 % of the viewport width clamped
    /// to 300..800, so 1280 px gives 896, clamped to 800.
    /// </summary>
    public static void DrawTabInfo()
    {
		int oldDepth = GUI.depth;
    	GUI.depth = Chat.depht - 1;
		
		GUILayout.BeginArea(Ingame.CurrentViewport);
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
		GUILayout.BeginVertical(Skins.PlayHUDSkin.TabOverlay, Rulebook.IsSoloMode? GUILayout.MaxWidth(315): GUILayout.MaxWidth(Mathf.Clamp(Ingame.CurrentViewport.width * 0.7f, 300, 800)));
		
	        if(Rulebook.IsSoloMode)
	        {
				Leaderboard.Paint(false,GUILayout.Width(340),GUILayout.Height(180));
	        }
	        else if ( Rulebook.IsCompetitiveMode || Rulebook.IsCooperativeTeamMode )
	        {
	            GUILayoutEx.Label(
	                    Map.CompleteMapName + " - " + Lobby.GetGameModeName(Rulebook.GameMode),
	                    Skins.AtmoSkin.Label20,
	                    Color.white * 2,
	                    Color.black);
	
	            GUILayout.Space(20);
				
				if ( Rulebook.IsCompetitiveTeamMode)
				{
	            	DrawConnectedPlayersTeamSorted();
				} 
				else 
				{
					DrawConnectedPlayersNoTeam();
				}
	        }
	        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.EndArea();
		
		GUI.depth = oldDepth;

    }

    /// <summary>
    /// Lists players by score and pads with empty rows up to the session's maxUsers, giving
    /// max(players, maxUsers) rows; at game end names become user links carrying "uid:" plus the
    /// player's UID.
    /// </summary>
    public static void DrawConnectedPlayersNoTeam()
    {
        if (Net.CurrentSession == null)
        {
            return;
        }

        Component[] playersSortedScore = NetPlayer.NetPlayersSortedByScore;
        for(int i = 0; i < playersSortedScore.Length || i < Net.CurrentSession.maxUsers; i++)
        {
            GUILayout.BeginHorizontal(Skins.AtmoSkin.ListDarkGrayBackground, GUILayout.ExpandWidth(true), GUILayout.MinHeight(25));
            if (i < playersSortedScore.Length)
            {
                NetPlayer p = (NetPlayer)playersSortedScore[i];
                if (Ingame.showGameEnd)
                {
                    GUILayoutEx.UserLink(new GUIContent(p.NickOnHUD,"uid:" + p.UID),
                                Interface.Skin.GetStyle("Label15Clip"),GUILayout.MinWidth(100));
                }
                else
                {
                    GUILayout.Label(p.NickOnHUD,
                                Interface.Skin.GetStyle("Label15Clip"),GUILayout.MinWidth(100));
                }
				
				GUILayout.FlexibleSpace();
				// Combat modes list KOs, all others points.
				if(Rulebook.IsCombatMode)
				{
					if(p == NetPlayer.NetPlayersSortedByScore[0])
					{
						GUILayout.Label(p.Frags + " KO's",Skins.PlayHUDSkin.TabLetter);
					}
					else
					{
						GUILayout.Label(p.Frags + " KO's", Skins.PlayHUDSkin.TabLetter);
					}
					
				}
				else
				{
                	GUILayout.Label(p.Score + " Points",Skins.PlayHUDSkin.TabLetter);
				}
				DrawPing(p);
            }
            else
            {
                GUILayout.FlexibleSpace();
            }
            GUILayout.EndHorizontal();
        }
    }
	
	/// <summary>
	/// For each team, one header with player count and team score, then rows for at least half of
	/// maxUsers, e.g. 8 users give 4 rows per team; if a team has no players and that half is 0,
	/// the loop never runs and even the header is skipped.
	/// </summary>
	public static void DrawConnectedPlayersTeamSorted()
    {
        if (Net.CurrentSession == null)
        {
            return;
        }
		
		foreach(Team teamAux in Net.NetTeams)
		{
	        bool painted = true;
			
			NetPlayer[] playersSorted = (NetPlayer[])NetPlayer.NetPlayersTeamSorted(teamAux.teamName);
	        for(int i = 0; i < playersSorted.Length || i < Net.CurrentSession.maxUsers / 2; i++)
	        {
				if(painted)
				{
					// Teams other than Blue and Red get a default GUIStyle.
					GUIStyle styleAux = new GUIStyle();
					
					if(teamAux.teamName == "Blue"){
						styleAux = Skins.PlayHUDSkin.blueLabel;
					} else if(teamAux.teamName == "Red"){
						styleAux = Skins.PlayHUDSkin.redLabel;
					}
						
					string teamDescAux = teamAux.teamName + " Team (" + playersSorted.Length + ")";
					
		            GUILayout.BeginHorizontal(styleAux);
					
		            GUILayout.Label(teamDescAux.ToUpper(),styleAux);
				
					GUILayout.FlexibleSpace();
					
					if (Rulebook.GameMode == GameMode.CTF || Rulebook.GameMode == GameMode.AtmoBall)
					{
						GUILayout.Label("Score: " + teamAux.FlagsCaptured.ToString(),styleAux);
					}
					else if(Rulebook.GameMode == GameMode.TC)
					{
						GUILayout.Label("Score: " + teamAux.Frags.ToString(),styleAux);
					}
					
					GUILayout.Space(5);
					
					GUILayout.EndHorizontal();
					
					painted = false;
				
				}
				
				GUILayout.BeginHorizontal(Skins.AtmoSkin.ListDarkGrayBackground, GUILayout.ExpandWidth(true), GUILayout.MinHeight(25));
				
	            if (i < playersSorted.Length)
	            {
	                NetPlayer p = (NetPlayer)playersSorted[i];
	                if (Ingame.showGameEnd)
	                {
	                    GUILayoutEx.UserLink(new GUIContent(p.NickOnHUD,"uid:" + p.UID),
	                                Interface.Skin.GetStyle("Label15Clip"),GUILayout.MinWidth(100));
	                }
	                else
	                {
	                    GUILayout.Label(p.NickOnHUD,
	                                Interface.Skin.GetStyle("Label15Clip"),GUILayout.MinWidth(100));
	                }
					
					
					// In CTF a flag carrier gets a 10 px box after the name: dark red for a Blue
					// player, light blue for a Red player, clear otherwise.
					if(Rulebook.GameMode == GameMode.CTF && p.IsCarryingFlag)
					{
						GUILayout.BeginVertical();
							GUILayout.Space(7);
							if(p.Team.teamName == "Blue")
							{
								GUILayoutEx.Box(string.Empty, Color.clear, new Color(0.46f, 0.0f, 0.03f, 1.0f), GUILayout.Width(10), GUILayout.Height(10));
							}
							else if(p.Team.teamName == "Red")
							{
								GUILayoutEx.Box(string.Empty, Color.clear, new Color(0.04f, 0.5f, 0.73f, 1.0f), GUILayout.Width(10), GUILayout.Height(10));
							}
							else
							{
								GUILayoutEx.Box(string.Empty, Color.clear, Color.clear, GUILayout.Width(10), GUILayout.Height(10));
							}
						GUILayout.EndVertical();
					}
					
					GUILayout.FlexibleSpace();
					if(Rulebook.IsCombatMode)
					{					
						GUILayout.Label(p.Frags + " KO's",Skins.PlayHUDSkin.TabLetter);
					}
					else if(Rulebook.GameMode == GameMode.CTF || Rulebook.GameMode == GameMode.AtmoBall)
					{
						GUILayout.Label(p.FlagsCaptured + (Rulebook.GameMode == GameMode.CTF ? " Flags" : " Goals"),Skins.PlayHUDSkin.TabLetter);
					}
					else
					{
						GUILayout.Label(p.Score + " Points",Skins.PlayHUDSkin.TabLetter);
					}
					DrawPing(p);
	            }
	            else
	            {
	                GUILayout.FlexibleSpace();
	            }
	            GUILayout.EndHorizontal();
	        }
			GUILayout.Space(20);
		}
    }

    /// <summary>
    /// The session owner always shows the low-ping icon. Others are bucketed by pingTime: negative
    /// or at least MediumPing shows high, then below VeryLowPing, LowPing and MediumPing in that
    /// order.
    /// </summary>
    private static void DrawPing(NetPlayer np)
    {
		if(Net.CurrentSession.ownerId.ToString() != np.UID)
		{
			if (np.pingTime < 0 || np.pingTime >= Net.MediumPing)
			{
				GUILayout.Label(PingHighMini);
			}
			else if (np.pingTime < Net.VeryLowPing)
			{
				GUILayout.Label(PingVeryLowMini);
			}
			else if (np.pingTime < Net.LowPing)
			{
				GUILayout.Label(PingLowMini);
			}
			else if (np.pingTime < Net.MediumPing)
			{
				GUILayout.Label(PingMediumMini);
			}
			else
			{
				DebugEx.Log(np.Nick + " ping: " + np.pingTime);
			}
		}
		else
			GUILayout.Label(PingLowMini);

        // Developers holding Q also see the player's view id and debug string.
        if (User.ImDev && Input.GetKey(KeyCode.Q))
        {
            NetworkViewIDEx id = NetInstance.FindInParents(np.gameObject).viewID;
            GUILayout.Label(id + " " + np.DebugString);
        }
    }
	
	/// <summary>
	/// Shown only for a ranged weapon and only when DebugEx.ReloadAndClips is set: a 50 px icon box
	/// 50 px down and 10 px in, then a 90 x 38 strip with the clip count on the left over a red
	/// overlay at one round or fewer, green otherwise, and the stock count on the right.
	/// </summary>
	private static void DrawCurrentWeapon()
	{
        GameObject playerObj = NetPlayer.MyLastSpawn;
		if(playerObj)
		{
		   	CharacterUserInput cui = playerObj.GetComponentInChildren<CharacterUserInput>();
			
	        if (cui)
	        {
	            Weapon w = cui.CurrentWeapon;
	            if ( w && w is Ranged && DebugEx.ReloadAndClips)
	            {
	                Ranged r = w as Ranged;

	                GUIStyle backStyle = new GUIStyle(Skins.PlayHUDSkin.TabOverlay);
	                GUIStyle labelStyleAmmoInClip = new GUIStyle(Skins.AtmoSkin.Label24);
	                GUIStyle labelStyleAmmoInStock = new GUIStyle(Skins.AtmoSkin.Label14);
	                GUIStyle overlayStyle = r.AmmoInClip <= 1 ? Skins.PlayHUDSkin.RedOverlay : Skins.PlayHUDSkin.GreenOverlay;

	                labelStyleAmmoInClip.alignment = TextAnchor.MiddleCenter;
	                labelStyleAmmoInStock.alignment = TextAnchor.MiddleCenter;

	                GUILayout.BeginArea(Ingame.CurrentViewport);
	                GUILayout.BeginVertical();
	                GUILayout.Space(50);
	                GUILayout.BeginHorizontal();
	                GUILayout.Space(10);
	                GUILayout.BeginHorizontal(backStyle, GUILayout.Width(50), GUILayout.Height(50));
	                CResource weaponResource = w.gameObject.GetComponent<CResource>();

		                // Fills Customization.MyCharacterGO from the last spawn when it is unset,
		                // before the gender filter used to pick the icon is read.
		                if (!Customization.MyCharacterGO && NetPlayer.MyLastSpawn)
		                    Customization.MyCharacterGO = NetPlayer.MyLastSpawn;
		                if (weaponResource && Customization.MyGenderFilter)
		                    GUILayout.Label(weaponResource.GetGenderIcon(Customization.MyGenderFilter), GUILayout.Width(40), GUILayout.Height(40));
		                else
		                    GUILayout.Space(40);

	                GUILayout.EndHorizontal();
	                GUILayout.Space(-1);

	                Rect lastRect;
	                Rect ammoInClipRect;
	                Rect ammoInStockRect;

	                GUILayout.Box(string.Empty, backStyle, GUILayout.Width(90), GUILayout.Height(38));
					
	                lastRect = GUILayoutUtility.GetLastRect();

	                GUI.Box(new Rect(lastRect.x + 5, lastRect.y + 4, 42, 30), string.Empty, overlayStyle);

	                ammoInClipRect = new Rect(lastRect.x + 3, lastRect.y + 4, 42, 30);
	                ammoInStockRect = new Rect(lastRect.x + 45, lastRect.y + 4, 42, 30);

	                GUILayoutEx.Label(ammoInClipRect, r.AmmoInClip.ToString(), labelStyleAmmoInClip, Color.white, Color.black);
	                GUILayoutEx.Label(ammoInStockRect, r.AmmoInStock.ToString(), labelStyleAmmoInStock, Color.white, Color.black);

	                GUILayout.EndHorizontal();
	                GUILayout.EndVertical();
	                GUILayout.EndArea();
	            }
	        }
		}
	}

	/// <summary>
	/// For each QuickBar item name, uses the equipped item or, failing that, the resource of that
	/// name, and shows its icon with TIME LEFT and the rounded seconds while an ActivableTimedItem
	/// with non-zero duration has been activated and has time left; 4.6 s left shows 5.
	/// </summary>
	private static void DrawTimedItemStatus()
	{
        GameObject playerObj = NetPlayer.MyLastSpawn;

        GUIStyle backStyle = new GUIStyle(Skins.PlayHUDSkin.TabOverlay);
        GUIStyle labelStyle = new GUIStyle(Skins.AtmoSkin.Label11);
        GUIStyle valueStyle = new GUIStyle(Skins.AtmoSkin.Label14);
		if(playerObj && QuickBar.Items.Length > 0)
		{
	        Customizer c = playerObj.GetComponent<Customizer>();
			if(c)
			{
				GUILayout.BeginArea(Ingame.CurrentViewport);
				GUILayout.BeginVertical();
				GUILayout.Space(115);
				GUILayout.BeginHorizontal();
				GUILayout.Space(10);
				foreach(string styleItem in QuickBar.Items)
				{
					GameObject equippedItem = c ? c.GetEquipped(styleItem) : null;
					if(equippedItem == null)
					{
						equippedItem = AtmoResources.Get(styleItem);
					}
					
					if(equippedItem)
					{
						CResource cResource = equippedItem.GetComponent<CResource>();
						
						if(cResource)
						{
							ActivableTimedItem ai = cResource.GetComponent<ActivableTimedItem>();
							if(ai != null && ai.duration != 0 && ai.MyActivatedWorldTime > 0)
							{							
								float timeLeft = ai.MyActivatedWorldTimeLeft;
								if(timeLeft != 0)
								{
									GUILayout.BeginHorizontal(backStyle, GUILayout.Width(80), GUILayout.Height(50));
									if (cResource.icon != null) {
										GUILayout.Label (cResource.icon,GUILayout.Width(40), GUILayout.Height(40));
									} else {
										GUILayout.Space(40);
									}
									GUILayout.BeginVertical();
									
									GUILayoutEx.Label("TIME LEFT", labelStyle, Color.yellow, Color.black);
									GUILayoutEx.Label(Mathf.Round(timeLeft).ToString(),
										valueStyle,Color.white,Color.black);
									
									GUILayout.EndVertical();
									GUILayout.EndHorizontal();
								}
							}
						}
					}
				}
				GUILayout.Space(10);
				GUILayout.EndHorizontal();
				GUILayout.EndVertical();
				GUILayout.EndArea();
			}
		}
	}
	
	/// <summary>
	/// Guest or offline warning: a blinking login reminder 50 px down, plus the mode name drawn one
	/// character per label in a narrow box centred on the right edge.
	/// </summary>
	private static void DrawGuestModeLabel()
	{
		GUIStyle texturedStyle = GUILayoutEx.LabelStyle(14, FontStyle.Bold, TextAnchor.MiddleLeft);
		GUIStyle reminderStyle = Skins.AtmoSkin.Label12;
		reminderStyle.alignment = TextAnchor.MiddleCenter;	
		// Updated only on Repaint events; the reminder shows when the fractional part of the real
		// time exceeds 0.5, that is in the second half of each second.
		if(Event.current.type == EventType.Repaint)
		{
			reminderMustBlink = Time.realtimeSinceStartup - Mathf.Floor(Time.realtimeSinceStartup) > 0.5f;
		}
		GUILayout.BeginArea(Ingame.CurrentViewport);
		GUILayout.BeginVertical();
		GUILayout.Space(50);
		
		GUILayout.BeginHorizontal();
			string reminderStr = string.Empty;
			if(reminderMustBlink)
			{
				reminderStr = "PRESS ESC TO LOGIN OR REGISTER";
			}
			GUILayoutEx.Label(reminderStr, reminderStyle, Color.white, Color.black);

		GUILayout.EndHorizontal();
		
		GUILayout.EndVertical();
		GUILayout.EndArea();
		
		GUILayout.BeginArea(Ingame.CurrentViewport);
			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			GUILayout.BeginVertical();
				GUILayout.FlexibleSpace();
				GUILayout.BeginVertical(Skins.InGameSkin.GuestPlayWarning,GUILayout.Width(25));
					GUILayout.Space(10);
					string warningText = string.Empty;
					
					GUILayout.BeginHorizontal();
					if(Game.OfflineMode)
					{
						warningText = "OFFLINE MODE";
					}
					else
					{
						warningText = "GUEST PLAY";
					}
			
					GUILayout.Space(6);
						GUILayout.BeginVertical();
						// Each character, spaces included, becomes its own label, stacking the
						// text vertically.
						foreach(char c in warningText)
						{
							GUILayout.Label(c.ToString(), texturedStyle);
						}
						GUILayout.EndVertical();
						
						GUILayout.Space(4);
						
					GUILayout.EndHorizontal();
					
					
					GUILayout.Space(10);
				GUILayout.EndVertical();

				GUILayout.FlexibleSpace();
				
        	GUILayout.EndVertical();
			GUILayout.EndHorizontal();
		GUILayout.EndArea();
	}
	
	public static void DrawReadyStatus()
	{
	}

	
	private void ResetHitPointsBar()
	{
		lastHitPoints = RULE_WIDTH;
	}

    /// <summary>
    /// When the watched Hitable is on an object this client owns, disables its HealthBar component,
    /// leaving the health display to the HUD bar.
    /// </summary>
    private void ResetCharacterHUD()
    {
        if (playerHitable && Net.IsMine(playerHitable.gameObject))
        {
            HealthBar hb = playerHitable.GetComponent<HealthBar>();
            if (hb)
            {
                hb.Disable();
            }
        }
	}
    
	/// <summary>
	/// Clears counters, empties both containers and resets the ammo, key, run, jump, sticky and
	/// comet items; a no-op without an instance, and it needs Init to have built the containers.
	/// </summary>
	public static void RestoreDefaultValues()
	{
		if (instance)
		{
			// Chained assignment zeroes lives, lastHitPoints and lastTime, so the time-bonus check
			// in UpdateVisualFeedback is skipped until LateUpdate records a real time.
			instance.lastTime = instance.lastHitPoints = instance.lives = 0;
			
			//Si no se pone score vacio, ese score lo siguiente deja un visualfeedback de puntos ganados.
			instance.lastScore = "0";
			
			
			instance.collectablesContainer.RemoveAllItems();
			instance.rulesContainer.RemoveAllItems();

	       	
	        foreach (KeyValuePair<AmmoData, FeedbackItem> pair in instance.ammoDictionary)
	        {
	            pair.Value.Restore();
	        }
	
	        instance.keysItem.Restore();

	        instance.runItem.Restore();
	        instance.jumpItem.Restore();
	        instance.stickyItem.Restore();
	        instance.cometItem.Restore();
		}
	}
	
	#endregion
}
