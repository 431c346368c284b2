/*
 * Runs the new-player onboarding scene. A singleton MonoBehaviour spawns six preset avatars at the
 * map's start flag and lets the player click one. It then slides in a character customization
 * popup and walks the player through numbered steps. The static Step property, form fields and
 * three request flags are shared with the static dialogs and network callbacks below. Registration
 * finishes through a chain of callbacks (register, optional offer purchase, fetch player items,
 * save them), where each stage clears its own flag and raises the next.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Collections;
using ICSharpCode.SharpZipLib.Zip;
using System.Text.RegularExpressions;

public class RedCarpet : MonoBehaviour {

	public Texture2D freeItemImage;
	public Texture2D paidItemImage;
	public Texture2D defaultLevelImage;

	public string[] animations;

	/// <summary>
	/// Bit set of failed form checks. ValidFillIn ORs one bit per failed rule into it and does not
	/// clear it, and OnRegisterFailure shows its error popup only while it is zero.
	/// </summary>
	public static int fillInErrors = 0;
	public static Regex EmailRegEx = new Regex(@"[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?");
	
	/// <summary>
	/// Six complete outfits, one per spawned avatar. initAvatars dresses the i-th spawned character
	/// with row i, so the row count must match the six spawns and the six intro-animation flags.
	/// </summary>
	public static string[][] presetAvatars = {
		new string[] {"ci_gender_male","ci_skin_b_07","ci_hair_m_01_blue","ci_face_eyebrows_6","ci_face_eyes_4","ci_face_mouth_5","ci_raider_shirt_m_atmosphir","ci_adventure_shorts_m_blue","ci_adventure_boots_m_brown"},
		new string[] {"ci_gender_male","ci_skin_b_05","ci_hair_m_06_black","ci_face_eyebrows_15","ci_face_eyes_20","ci_face_mouth_7","ci_raider_shirt_m_atmosphir","ci_adventure_shorts_m_blue","ci_adventure_boots_m_brown"},
		new string[] {"ci_gender_male","ci_skin_b_02","ci_hair_m_01_brown","ci_face_eyebrows_1","ci_face_eyes_18","ci_face_mouth_1","ci_raider_shirt_m_atmosphir","ci_adventure_shorts_m_blue","ci_adventure_boots_m_brown"},
		new string[] {"ci_gender_female","ci_skin_b_05","ci_hair_f_7_black","ci_face_eyebrows_1","ci_face_eyes_23","ci_face_mouth_1","ci_adventure_shirt_f_atmosphir","ci_adventure_shorts_f_camel","ci_adventure_boots_f_brown"},
		new string[] {"ci_gender_female","ci_skin_b_08","ci_hair_f_7_pink2","ci_face_eyebrows_8","ci_face_eyes_3","ci_face_mouth_7","ci_adventure_shirt_f_atmosphir","ci_adventure_shorts_f_camel","ci_adventure_boots_f_brown"},
		new string[] {"ci_gender_female","ci_skin_b_03","ci_hair_f_1_yellow","ci_face_eyebrows_17","ci_face_eyes_15","ci_face_mouth_10","ci_adventure_shirt_f_atmosphir","ci_adventure_shorts_f_camel","ci_adventure_boots_f_brown"}
	};
	
	public static string username = string.Empty;
	public static string password = string.Empty;
	public static string email = string.Empty;
	public static bool showPassword = true;
	public static bool showUserNameError = false;
	public static bool showFillingSuccessfulMessage = false;
	/// <summary>
	/// Real-time deadline for closing the registering dialog; zero means it is not yet armed.
	/// </summary>
	public static float closeDialogTimer = 0;
	public static bool fetchingMapSession = false;
	/// <summary>
	/// These three flags mark which stage of the registration chain is still pending;
	/// RegisteringAccountDialog stays open while any of them is true.
	/// </summary>
	public static bool registerNewUserRequest = false;
	public static bool buyNewUserItemsRequest = false;
	public static bool saveNewUserCharacterRequest = false;
	
	/// <summary>
	/// Returns true for any resource used by any preset outfit or for one of the three starter
	/// weapons, found by a linear scan of every preset row.
	/// </summary>
	public static bool IsQuickCC(string resourceName)
	{
		// default human pack
		for(int i=0; i<presetAvatars.Length; i++)
		{
			for(int j=0; j<presetAvatars[i].Length; j++){
				if(presetAvatars[i][j] == resourceName)
					return true;
			}
		}
		// default weapons
		if(resourceName == "ci_w_wooden_sword") return true;
		if(resourceName == "ci_w_buccaneer_cannon") return true;
		if(resourceName == "ci_w_laser_blue") return true;

		return false;
	}
	
	/// <summary>
	/// Becomes false as soon as any resource named in any preset row is not yet returned by
	/// AtmoResources.Get; initAvatars waits on this before spawning.
	/// </summary>
	public static bool PresetAvatarsReady {
		get {
			for(int i=0; i<presetAvatars.Length; i++) 
			{
				for(int j=0; j<presetAvatars[i].Length; j++){
					if(AtmoResources.Get(presetAvatars[i][j]) == null)
						return false;
				}
			}
			return true;
		}
	}
	
	public static Texture2D FreeItemImage{
		get{
			return instance.freeItemImage;
		}
	}
	
	public static Texture2D PaidItemImage{
		get{
			return instance.paidItemImage;
		}
	}
	
	public static Texture2D DefaultLevelImage{
		get{
			return instance.defaultLevelImage;
		}
	}
	
	/// <summary>
	/// Reads welcome when no instance exists, and the setter ignores writes in that case.
	/// </summary>
	public static RedCarpetStep Step {
		get {
			return instance ? instance.step : RedCarpetStep.welcome;
		}
		set {
			if(instance)
			{
				// Going back to welcome drops the chosen avatar and destroys every spawned
				// character, so Update then finds an empty Net.Others and spawns a fresh set.
				if(value == RedCarpetStep.welcome)
				{
					if(instance.selectedAvatar) {
						instance.selectedAvatar = null;
					}
					if(Net.Others)
					{
						foreach(Transform child in Net.Others.transform)
						{
							if(child.gameObject)
							{
								DestroyedEffect.Ignore(child.gameObject);
								Net.Destroy(child.gameObject);
							}
						}
					}
				}
				instance.step = value;
			}
		}
	}
	
	public static bool AreRedCarpetRequiredCCResourcesLoaded {
		get {
			// The RENSADEX item, item set and offer lists only need to be loaded when waiting for them
			// is enabled and the login is live. Otherwise only the CC resources are checked.
			bool rensadexLoadedIfRequired = (RENSADEXItems.ItemsReceived && RENSADEXItems.ItemSetsReceived && RENSADEXItems.OffersReceived) || !DebugEx.DebugWaitForRENSADEXItems || !Game.LiveLogin;
			return rensadexLoadedIfRequired && AtmoResources.AreResourcesLoaded(Ingame.RequiredCCResourceUsageFlags);
		}
	}

	public static RedCarpet Instance {
		get { return instance; }
	}
	
	/// <summary>
	/// Keeps the first instance as the singleton; a later one logs an error and leaves the static
	/// reference pointing at the first.
	/// </summary>
	private void Awake () {
		if (instance != null) {
			DebugEx.LogError("There can be only one Ingame instance", this);
			return;
		}
		instance = this;
	}
	
	public static bool IsActive {
		get {
			return instance && instance.gameObject.active;
		}
	}

	/// <summary>
	/// Coroutine that spawns the six preset avatars in a row in front of the start flag. It refuses
	/// to run twice at once and waits frame by frame until every preset resource is loaded. Without
	/// a start flag it falls back to the level browser.
	/// </summary>
	private IEnumerator initAvatars() 
	{
		if(isInitializingAvatars) {
			DebugEx.LogError("Already initializing avatars, please wait.");
			yield break;
		}
		
		isInitializingAvatars = true;
		
		while(!PresetAvatarsReady) {
			yield return new WaitForEndOfFrame();
		}
		
		FollowCamera.Instance.enabled = false;

		Transform startFlagTransform = null;
		// Only the first FlagStart found is used; the loop breaks after one.
		foreach(var spawnLocation in Map.GetComponentsInItems(typeof(FlagStart))){
			FlagStart spawn = (FlagStart)spawnLocation;
			startFlagTransform = spawn.gameObject.FindInParents().transform;
			break;
		}

		if(startFlagTransform) 
		{
			Camera.main.rect = new Rect(0, 0, 1, 1);
			// The camera sits one unit below and two behind the flag, with identity rotation so it
			// looks along +Z toward the avatars.
			Camera.main.transform.position = startFlagTransform.position + Vector3.down*1 + Vector3.back*2;
			Camera.main.transform.rotation = Quaternion.identity;
			
			float createAvatarTimer = 0;
			
			// Six spawns, matching the presetAvatars rows and the hasPlayedIntroAnim slots.
			for(int i=0; i<6; ++i)
			{
				// Wait some number of seconds and make the next one
				while(createAvatarTimer > Time.realtimeSinceStartup) {
					yield return new WaitForEndOfFrame();
				}
				
				// Avatars stand 3.05 in front of the flag and 1.05 apart. The x offset is
				// (i-3)*1.05+0.5, which gives -2.65 for i=0 and 2.6 for i=5.
				Vector3 spawnPos = startFlagTransform.position + Vector3.forward*3.05f + Vector3.right*((i-3)*1.05f+0.5f);
				// Each avatar faces the camera, with up opposite to gravity.
				GameObject avatar = Net.Instantiate("character", spawnPos, Quaternion.LookRotation(Camera.main.transform.position - spawnPos, -Physics.gravity.normalized));
				avatar.transform.parent = Net.Others.transform;
				
				Customizer customizer = avatar.GetComponent<Customizer>();
				if(customizer) {
					customizer.Equip(presetAvatars[i]);
					customizer.Equip("ci_w_wooden_sword");
					customizer.RequestRefresh();
				}
				
				CharacterUserInput cui = avatar.GetComponent<CharacterUserInput>();
				// Input, AI and animation sync are turned off so the avatars only play the
				// animations chosen in this class.
				if(cui) { cui.enabled = false; }
				
				CharacterAI ai = avatar.GetComponent<CharacterAI>();
				if(ai) { ai.enabled = false; }
				
				AnimationSync animSync = avatar.GetComponent<AnimationSync>();
				if(animSync) { animSync.enabled = false; }
				
				hasPlayedIntroAnim[i] = false;
				createAvatarTimer = Time.realtimeSinceStartup + 0.25f;
			}
		} else {
			DebugEx.LogError("Start Flag not found on RedCarpet map. Switching to MainMenu");
			Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
		}
		
		isInitializingAvatars = false;
	}
	
	/// <summary>
	/// Entering the scene resets to welcome, which through the Step setter also clears any earlier
	/// avatars. It also arms the two one-shot requests checked in Update.
	/// </summary>
	private void OnEnable() 
	{
		Step = RedCarpetStep.welcome;
		requestUserAccount = true;
		requestLoginMapInfo = true;
	}
	
	/// <summary>
	/// Clears the spawn guard so a later enable can start initAvatars again, removes the selector
	/// halo and resets the camera viewport.
	/// </summary>
	private void OnDisable() {
		isInitializingAvatars = false;
		if(charSelector) {
			Destroy(charSelector);
		}
		
		FollowCamera.Instance.ViewportRequestSetNormalized(new Rect(0, 0, Screen.width, Screen.height));
	}
	
	private void Update() 
	{	
		// The scene keeps the map running; any pause is undone every frame.
		if(Map.IsPaused) {
			Map.IsPaused = false;
		}
		
		// One-shot request: fetches account data once the local player has a positive id, then
		// clears the flag.
		if(requestUserAccount && User.LocalPlayerInfo.id > 0)
		{
			requestUserAccount = false;
			Request.GetPlayerAccounts(User.LocalPlayerInfo);
		}
		
		// One-shot map request, made only when the login session names a positive level id and
		// LoginCreateMode is between 1 and 4.
		if(requestLoginMapInfo && Net.LoginSession != null && Net.LoginSession.levelId > 0 && Net.LoginCreateMode > 0 && Net.LoginCreateMode < 5) 
		{
			requestLoginMapInfo = false;
			Net.LoginMap.screenshotDisabled = false;

			DebugEx.Log("Red Carpet is requesting Map from Login...");
			Request.GetMap(Net.LoginSession.levelId, Net.LoginMap);
		}

		// Interaction waits until the map is ready, a main camera exists and no loading screen is
		// shown.
		if(Map.IsReady && Camera.main && !LoadingScreen.IsShown)
		{
			switch(Step)
			{
				case RedCarpetStep.welcome:
					if(charSelector == null)
					{
						GameObject charSelectorTemplate = AtmoResources.Get("p_halo");
						if(charSelectorTemplate) {
							charSelector = (GameObject)Instantiate(charSelectorTemplate, Vector3.zero, Quaternion.identity);
						}
					}
					
					// Spawning starts only when no other characters exist and no spawn is already
					// running.
					if(Net.Others.transform.childCount == 0 && !isInitializingAvatars)
					{
						StartCoroutine(initAvatars());
					}
					
					if(Camera.main)
					{
						Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
						RaycastHit hit;
						// Hovering over a player collider moves the halo onto it. Clicks are
						// ignored while a popup is drawing or while avatars are still spawning.
						if(!Popup.IsDrawingPopup && RaycastHitEx.RaycastPlayer(ray.origin, ray.direction, out hit))
						{
							if(charSelector)
							{
								charSelector.transform.parent = hit.collider.transform;
								charSelector.transform.localPosition = Vector3.zero;
								charSelector.transform.localRotation = Quaternion.identity;
							}
							
							if(Input.GetMouseButtonDown(0) && !isInitializingAvatars)
							{
								selectedAvatar = hit.collider.gameObject;
								
								CharacterBehaviour cb = selectedAvatar.GetComponentInChildren<CharacterBehaviour>();
								if(cb) cb.PlayJump();
								
								// Plays the won animation on the clicked avatar before
								// SelectAvatar destroys the others.
								UpdateAvatarAnimations(selectedAvatar);
								SelectAvatar();
							}
						}

						// Runs every frame so each avatar plays its intro animation once it lands.
						UpdateAvatarAnimations(null);
					}
				break;

				case RedCarpetStep.ccIntroduction:
				break;
			}
		}
		
		if(Camera.main)
		{
			// Camera input is only processed while the mouse is inside the camera's viewport.
			if(Camera.main.pixelRect.Contains(Input.mousePosition))
			{
				FollowCamera.UpdateRequest();
			}
		}
	}

	/// <summary>
	/// Narrows the camera viewport to the part of the screen right of the popup, less a 15-pixel
	/// overlap. For example, a fully slid-in 480-wide popup on a 1920-wide screen gives newWidth
	/// 465, so the viewport starts at about 0.242 and is about 0.758 wide.
	/// </summary>
	private void LateUpdate()
	{
		if(redCarpetPopup) 
		{
			float newWidth = redCarpetPopup.area.xMax - 15.0f;
			FollowCamera.Instance.ViewportRequestSetNormalized(new Rect(newWidth/Screen.width, 0, 1-newWidth/Screen.width, 1));
		} else {
			FollowCamera.Instance.ViewportRequestSetNormalized(new Rect(0, 0, Screen.width, Screen.height));
		}
	}
	
	/// <summary>
	/// Gathers the spawned characters' animation handlers in child order and uses that order to
	/// index hasPlayedIntroAnim and animations, so both need as many entries as handlers found.
	/// With a null avatar, each handler not yet introduced plays animations[i] once it is on the
	/// floor and not already playing dance, won or customized. With an avatar, only that one plays
	/// won and is marked for a new intro.
	/// </summary>
	private void UpdateAvatarAnimations(GameObject avatar)	
	{
		List<Component> animators = new List<Component>();
		foreach(Transform child in Net.Others.transform) {
			CharacterAnimationHandler other = child.GetComponent<CharacterAnimationHandler>();
			if(other) 
				animators.Add(other);
		}
		
		Component[] allAnimators = animators.ToArray();
		for(int i=0; i < allAnimators.Length; ++i)
		{
			CharacterAnimationHandler anim = (CharacterAnimationHandler)allAnimators[i];
			if(avatar == null)
			{
				if(!hasPlayedIntroAnim[i])
				{
					if(!anim.IsPlayingRequested(AnimationTag.dance) && 
						!anim.IsPlayingRequested(AnimationTag.won) &&
						!anim.IsPlayingRequested(AnimationTag.customized))
					{
						CharacterBehaviour cb = anim.GetComponent<CharacterBehaviour>();
						if(cb && cb.IsOnFloor)
						{
							hasPlayedIntroAnim[i] = true;
							anim.Play(animations[i]);
						}
					}
				}
			}
			else 
			{
				if(anim.gameObject == avatar)
				{
					hasPlayedIntroAnim[i] = false;
					anim.PlayImmediatly(AnimationTag.won);
				}
			}
		}
	}
	
	/// <summary>
	/// Nothing is drawn until the skins are loaded.
	/// </summary>
	private void OnGUI () {
		if(!Skins.AreLoaded)
			return;

		GUI.skin = Interface.Skin;
		
		// Welcome shows the title and prompt across the full screen, plus a login button for
		// guests. The customization and form steps only show a rotate hint over the 3D viewport.
		switch(Step)
		{
			case RedCarpetStep.welcome:
				GUILayout.BeginVertical(GUILayout.Height(Screen.height), GUILayout.Width(Screen.width));
				GUILayout.Space(10.0f);
				GUILayout.BeginHorizontal();
				GUILayout.FlexibleSpace();
				GUILayoutEx.Label(
				    "Welcome to Atmosphir!",
				    Skins.AtmoSkin.Label36Center,
				    Color.white,
				    Color.black,
				    GUILayout.Width(Screen.width*0.6f));
				GUILayout.FlexibleSpace();
				GUILayout.EndHorizontal();
				GUILayout.Space(10.0f);
				GUILayout.BeginHorizontal();
				GUILayout.FlexibleSpace();
				// Lite registration uses a wider prompt box, 70% of the screen width instead of
				// 60%.
				if(Game.LiteRegistration){
					GUILayoutEx.Label(
					    "Please choose a base character (you can change this character anytime, and customize them in game).",
					    Skins.AtmoSkin.Label14Center,
					    Color.white,
					    Color.black,
					    GUILayout.Width(Screen.width*0.7f));
				}else{
					GUILayoutEx.Label(
					    "Let's get started by creating a character to represent you throughout your adventures. Please choose a base character below (you can change this anytime, and customize them more in the next step).",
					    Skins.AtmoSkin.Label14Center,
					    Color.white,
					    Color.black,
					    GUILayout.Width(Screen.width*0.6f));
				}
				GUILayout.FlexibleSpace();
				GUILayout.EndHorizontal();
				GUILayout.FlexibleSpace();
				GUILayout.EndVertical();
				
				if(!Net.LoggedIn)
				{
					GUILayout.BeginArea(Ingame.CurrentViewport);
					
					GUILayout.BeginHorizontal();
					GUILayout.FlexibleSpace();
					GUILayoutEx.Label("Already registered?", Skins.AtmoSkin.Label12, new Color(1,1,1,0.75f));
					GUILayout.EndHorizontal();
					
					GUILayout.BeginHorizontal();
					GUILayout.FlexibleSpace();
					if(GUILayoutEx.Button("Login", ButtonSound.yes)) {
						// Clears the stored credentials and any earlier login error before opening
						// the login dialog.
						username = string.Empty;
						password = string.Empty;
						Login.loginError = string.Empty;
						Login.CreateDialog(true);
					}
					GUILayout.EndHorizontal();
					
					GUILayout.EndArea();
				}
				break;
			
			case RedCarpetStep.ccBasic:
			case RedCarpetStep.ccExtra:
			case RedCarpetStep.ccMelee:
			case RedCarpetStep.fillIn:
			case RedCarpetStep.fillInError:
			case RedCarpetStep.fillInSucess:
				GUILayout.BeginArea(Ingame.CurrentViewport);
				GUILayout.BeginHorizontal();
				GUILayout.FlexibleSpace();
				GUILayoutEx.Label("(Click and drag to rotate view)", Skins.AtmoSkin.Label12, new Color(1,1,1,0.8f));
				GUILayout.FlexibleSpace();
				GUILayout.EndHorizontal();
				GUILayout.EndArea();
				break;
		}
	}

	/// <summary>
	/// Advances the step and hands the clicked avatar to the customization flow. Under lite
	/// registration, a logged-in player who already has an avatar asset goes straight to success
	/// and starts the registration callback chain; others go to the form. Otherwise Step++ moves to
	/// the next RedCarpetStep value, so the enum's declaration order defines the flow.
	/// </summary>
	public void SelectAvatar()
	{
		if(Game.LiteRegistration){
			if(Net.LoggedIn && User.LocalProfile.avatarAssetId > 0){
				Step = RedCarpetStep.fillInSucess;
				OnRegisterSuccessful();
			}else{
				Step = RedCarpetStep.fillIn;
			}
		}else{
			Step++;
		}

		// Every other spawned character is destroyed; the selected one is kept.
		foreach(Transform child in Net.Others.transform)
		{
			if(child.gameObject == selectedAvatar) {
			} 
			else if(child.gameObject) 
			{
				DestroyedEffect.Ignore(child.gameObject);
				Net.Destroy(child.gameObject);
			}
		}
		
		Destroy(charSelector);
		
		Customization.MyCharacterGO = selectedAvatar;
		Customization.ResetDialog();
		Customization.UpdateCCItems();
		
		FollowCamera.Instance.enabled = true;
		FollowCamera.Instance.target = selectedAvatar.transform;
		FollowCamera.LookAtCharacter(selectedAvatar);
		
		// The popup starts one full width off the left edge, and CharacterCustomizationDialog
		// slides it in.
		redCarpetPopup = Popup.Create(instance, instance.CharacterCustomizationDialog, 
			new Rect(-480, 0, 480, Screen.height), DialogBehaviour.HasCloseLabel, null, "CCDialog");
	}
	
	/// <summary>
	/// On each repaint, eases the popup's x toward 0, or toward minus its width once back at
	/// welcome. The rate is 5 times the smoothed delta time, clamped to those bounds. At welcome,
	/// once the popup is almost hidden (right edge below 1 pixel), it closes; otherwise it draws
	/// the customization content.
	/// </summary>
	private DialogAction CharacterCustomizationDialog(Popup popup) 
	{
		DialogAction action = DialogAction.None;
		
		if(Event.current.type == EventType.Repaint)
		{
			float x = 0;
			
			if(Step == RedCarpetStep.welcome) {
				x = -popup.area.width;
			}
			
			popup.area.x = Mathf.Lerp(popup.area.x, x, TimeEx.UpdateDeltaTimeSmooth*5.0f);
			popup.area.x = Mathf.Clamp(popup.area.x, -popup.area.width, 0);
		}
		
		if(Step == RedCarpetStep.welcome && popup.area.x+popup.area.width < 1) 
		{
			action = DialogAction.Close;
		} 
		else 
		{
			Customization.CharacterCustomizationDialog(ref popup.area);
		}
		
		return action;
	}
	
	/// <summary>
	/// Logged-in players see three steps and guests see four. welcome and ccIntroduction count as
	/// step 1, and the form steps are always 4/4. fillInSucess returns its message without the
	/// prefix, and any other step returns an empty string.
	/// </summary>
	public static string RedCarpetStepString()
	{	
		string step = "Step ";
		
		switch(Step)
		{
			case RedCarpetStep.welcome:
			case RedCarpetStep.ccIntroduction:
			case RedCarpetStep.ccBasic: 
				if(Net.LoggedIn)
					step += "1/3: Character Basics";
				else
					step += "1/4: Character Basics";
				break;
			case RedCarpetStep.ccExtra: 
				if(Net.LoggedIn)
					step += "2/3: Buy One Extra";
				else
					step += "2/4: Buy One Extra";
				break;
			case RedCarpetStep.ccMelee: 
				if(Net.LoggedIn)
					step += "3/3: Buy One Weapon";
				else
					step += "3/4: Buy One Weapon";
				break;
			case RedCarpetStep.fillIn: 
			case RedCarpetStep.fillInError:
				step += "4/4: Registration";
				break;
			case RedCarpetStep.fillInSucess: return "Account Created!";
			default: return string.Empty;
		}
		return step;
	}
	
	/// <summary>
	/// Atmo cost for the current step: a flat 150 under lite registration; otherwise 50 at ccMelee,
	/// 150 at the form steps and 0 elsewhere. The 150 matches the amount OnBuyItemsSuccesful
	/// deducts.
	/// </summary>
	public static long StepAtmoSubstraction() {
		if(Game.LiteRegistration){
			return 150;
		}else{
			switch(Step) {
			case RedCarpetStep.ccMelee:
				return 50;
			case RedCarpetStep.fillIn:
			case RedCarpetStep.fillInError:
				return 150;
			}
			return 0;
		}
	}
	
	/// <summary>
	/// True only on the two item-choosing steps.
	/// </summary>
	public static bool StepRequieresItem{
		get{ return (Step == RedCarpetStep.ccMelee || Step == RedCarpetStep.ccExtra); }
	}
	
	/// <summary>
	/// Only shows a notice; it always returns None, so it never closes itself.
	/// </summary>
	public static DialogAction SelectCustomItemDialog(Popup popup) 
	{
		DialogAction action = DialogAction.None;
		
		GUILayout.BeginVertical(Skins.AtmoSkin.BlueDialog); 
		GUILayout.Label("Please select a custom item\nbefore moving to the next step.",Skins.AtmoSkin.Label14);
		GUILayout.EndVertical();	
		
		return action;
	}
	
	/// <summary>
	/// Stays open while any of the three request flags is set. Once all are clear, the first call
	/// arms a one-second deadline and the dialog closes after it passes. For example, flags cleared
	/// at 10.0 s give a close just after 11.0 s.
	/// </summary>
	public static DialogAction RegisteringAccountDialog(Popup popup) 
	{
		DialogAction action = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Registering Account");
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("We are registering your account.\nPlease wait"+Game.MsgPoints);
		
		if(!registerNewUserRequest && !buyNewUserItemsRequest && !saveNewUserCharacterRequest) {
			if(closeDialogTimer == 0) {
				closeDialogTimer = Time.realtimeSinceStartup + 1;
			}
			else if(closeDialogTimer < Time.realtimeSinceStartup) {
				action = DialogAction.Close;
			}
		}
		
		//Debug buttons
		if(!Customization.REGISTER_USERS){
			if(GUILayout.Button("Error")){
				Step = RedCarpetStep.fillInError;
				action = DialogAction.Close;
			}
			if(GUILayout.Button("Success")){
				Step = RedCarpetStep.fillInSucess;
				action = DialogAction.Close;
			}
		}
		
		GUILayoutEx.EndDialog(false);
		
		return action;
	}
	
	/// <summary>
	/// Closes as soon as either fetch callback below clears fetchingMapSession.
	/// </summary>
	public static DialogAction FetchingMapSession(Popup popup) 
	{
		DialogAction action = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Starting Tutorial");
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("We are fetching the tutorial level for you.\nPlease wait"+Game.MsgPoints);
		
		if(!fetchingMapSession) {
			action = DialogAction.Close;
		}
		
		GUILayoutEx.EndDialog(false);

		return action;
	}
	
	/// <summary>
	/// Clears the fetch flag so the waiting dialog closes. It records the session state only when
	/// the first argument is a MapSessionInfo, then starts the level.
	/// </summary>
	public static void OnFetchingMapSessionSuccesful(params object[] args) 
	{
		fetchingMapSession = false;
		
		if(args.Length > 0 && args[0]!= null && args[0] is MapSessionInfo) 
		{
			MapCache.UpdateMapState(args[0] as MapSessionInfo);
		}	
		Map.currentMap = MainMenu.redCarpetMap; //for compatibility with previous RedCArpetLevelSelectionDialog code
		LevelBrowser.PlayLevel( Map.currentMap, Map.currentSession);
	}
	
	public static void OnFetchingMapSessionFailure(params object[] args) 
	{
		fetchingMapSession = false;
		Interface.ShowErrorLite("Retrieving the tutorial map");
	}
	
	/// <summary>
	/// First stage of the registration chain: swaps the register flag for the buy flag. With a
	/// character present, lite registration skips buying and the other path purchases the chosen
	/// offers; either way a hidden picture is taken.
	/// </summary>
	public static void OnRegisterSuccessful()
	{
		DebugEx.Log("OnRegisterSuccessful");
		
		registerNewUserRequest = false;
		buyNewUserItemsRequest = true;
		
		//If user has CC, check all items in character, discount once for each, and make purchase call
		if(Customization.MyCustomizer) {

			if(Game.LiteRegistration){
				// We simply skip this
				OnBuyItemsSuccesful();
			}else{
				Request.PurchaseOffers( Customization.GetOffersToBuy(), OnBuyItemsSuccesful, OnBuyItemsFailed );
			}
			Customization.TakeHiddenPicture(true);
		}
	}	
	
	/// <summary>
	/// Second stage: swaps the buy flag for the save flag, deducts 150 from the locally cached
	/// balance, then fetches the player's items.
	/// </summary>
	public static void OnBuyItemsSuccesful()
	{
		buyNewUserItemsRequest = false;
		saveNewUserCharacterRequest = true;
		User.LocalPlayerInfo.atmoAccount.amount -= 150; //cost of register
		Request.GetPlayerItems( User.LocalPlayerInfo, OnGetPlayerItemsSuccessful, OnGetPlayerItemsFailure);
	}
	
	/// <summary>
	/// Third stage: recomputes owned items from the character's resource list, then uploads them.
	/// </summary>
	public static void OnGetPlayerItemsSuccessful() {
		if(Customization.MyCustomizer) {
			RENSADEXItems.ComputeCurrentItems(Customization.MyCustomizer.GetResourcesList(false));
			Request.UpdatePlayerItems( User.LocalPlayerInfo, OnSavedCharSucessful, OnSavedCharFailure);
		}
	}
	
	/// <summary>
	/// Final stage: marks success, puts the current weapon into quick bar slot 1, records the red
	/// carpet as done and clears the save flag.
	/// </summary>
	public static void OnSavedCharSucessful()
	{
		Step = RedCarpetStep.fillInSucess;
		
		if(Customization.MyCustomizer && Customization.MyCustomizer.CurrentWeapon) {			
			QuickBar.Items[1] = Customization.MyCustomizer.CurrentWeapon.name;
		}
		
		User.LocalProfile.SetRedCarpetDone();
		
		saveNewUserCharacterRequest = false;
		Game.playerItemsRequested = false;
	}
	
	/// <summary>
	/// Returns to the error step, and shows the generic error popup only when no form-check bits
	/// are set.
	/// </summary>
	public static void OnRegisterFailure()
	{
		DebugEx.LogError("OnRegisterFailure");
		
		Step = RedCarpetStep.fillInError;

		registerNewUserRequest = false;
		if(fillInErrors == 0) {
			Interface.ShowErrorLite("Registration");
		}
	}	
	
	/// <summary>
	/// Each failure handler clears only its own stage flag and shows a short error; the chain goes
	/// no further.
	/// </summary>
	public static void OnBuyItemsFailed()
	{
		buyNewUserItemsRequest = false;
		Interface.ShowErrorLite("Buy Items");
	}
	
	public static void OnGetPlayerItemsFailure() {
		saveNewUserCharacterRequest = false;
		Interface.ShowErrorLite("Get Player Items");
	}
	
	public static void OnSavedCharFailure()
	{
		saveNewUserCharacterRequest = false;
		Interface.ShowErrorLite("Save Character");
	}

	/// <summary>
	/// Checks every rule instead of stopping at the first, so all failing bits get set, and returns
	/// false if any rule failed. The username must be 6 to Login.NAME_MAX_LENGTH characters. The
	/// password (at least 6) and the email are checked only for guests, and the terms must always
	/// be accepted.
	/// </summary>
	public static bool ValidFillIn(){
	
		bool ret = true;
		
		if(username.Length < 6 || username.Length > Login.NAME_MAX_LENGTH){
			fillInErrors |= 0x001;
			ret = false;
		}
		
		if(!Net.LoggedIn)
		{
			if(password.Length < 6){
				fillInErrors |= 0x080;
				ret = false;
			}
			
			if(!EmailRegEx.IsMatch(email)){
				fillInErrors |= 0x010;
				ret = false;
			}
		}
		
		if(!Customization.agreedTOS){
			fillInErrors |= 0x100;
			ret = false;
		}
			
		return ret;
	}
	
	private Popup redCarpetPopup;
	
	private RedCarpetStep step;
	
	/// <summary>
	/// One flag per spawned avatar, indexed in Net.Others child order.
	/// </summary>
	private bool[] hasPlayedIntroAnim = new bool[6];
	
	private GameObject selectedAvatar;
	
	private GameObject charSelector;
	
	private static RedCarpet instance;
	
	/// <summary>
	/// Guards initAvatars against running twice at the same time.
	/// </summary>
	private bool isInitializingAvatars;
	
	private bool requestUserAccount = false;
	
	private bool requestLoginMapInfo = false;
	
	private Transform cameraTarget;
}
