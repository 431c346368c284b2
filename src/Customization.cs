/*
 * Keeps the dialog's state in static fields and draws it through IMGUI, so
 * CharacterCustomizationDialog must run during GUI passes. Each draw stamps lastDrawFrame, which
 * IsActive, IsCustomizingMyCharacter and StaticUpdate read. A session starts with ResetDialog
 * after MyCharacterGO is set; from then on, tabs and clicks edit the Customizer directly and the
 * cart holds only resource names. Saving moves state from saving to capturing
 * (OnItemsUploadSucceed), then to saveDone (StaticUpdate, once the picture is taken or times out),
 * then to none with requestCCDialogClose set on the next draw. StaticUpdate must therefore keep
 * being called, or a save stays in capturing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The character customization and store dialog. Ingame's CC popup and the red carpet's popup draw
/// it through CharacterCustomizationDialog on MyCharacterGO: tabs of character resources (CIFilter),
/// equipping and unequipping them, a cart of offers bought with Request.PurchaseOffers, and saving
/// the outfit (NetPlayer.SaveCharItems -> UpdatePlayerItems) followed by the avatar picture. On the
/// red carpet it also holds the steps and the registration form (RegisterUserRequest).
/// </summary>
public static class Customization
{
	/// <summary>
	/// A tab of the dialog: the character resources of a type (and of some item categories) that
	/// fit the customized character. The list is built once and kept until ClearCache or until
	/// the character wears another body.
	/// </summary>
	public class CIFilter
	{
		public string title;
		public Type type;
		public CharCategory[] categories;
		/// <summary>
		/// A null cache means the list must be rebuilt on the next read; cacheBody is the main body
		/// it was built for, compared by reference.
		/// </summary>
		List<CResource> cache = null;
		CharItem cacheBody = null;
		
		/// <summary>
		/// An empty categories array means any instance of type matches; see Matches.
		/// </summary>
		public CIFilter(string title, Type type, params CharCategory[] categories)
		{
			this.title = title;
			this.type = type;
			this.categories = categories;
		}
		
		public virtual bool Matches(CResource cr)
		{
			// With categories given, a resource that is not a CharItem never matches. For example,
			// the HAIR tab rejects a CharItem of category skin because IndexOf returns -1, while
			// the SETS tab has no categories and takes every CSet.
			if (!type.IsInstanceOfType(cr)) return false;
			CharItem ci = cr as CharItem;
			return categories.Length == 0 || (ci != null && Array.IndexOf(categories, ci.category) >= 0);
		}
		
		public List<CResource> Resources
		{
			get {
				Customizer c = MyCustomizer;
				CharItem body = c ? c.MainCharItem : null;
				// Taking off the character, or showing one after none, also changes body (null
				// counts too), so the list is rebuilt.
				if (cache == null || cacheBody != body) {
					cacheBody = body;
					cache = new List<CResource>();
					foreach (CResource cr in AtmoResources.GetCharResources()) {
						// Hidden resources and those that do not fit the character never enter a
						// tab, whatever Matches says.
						if (!cr.Hidden && Matches(cr) && FitsMyCharacter(cr)) {
							cache.Add(cr);
						}
					}
					cache.Sort(CompareResources);
				}
				// The cache itself is returned, so any change a caller makes to it lasts until the
				// next rebuild.
				return cache;
			}
		}
		
		public void ClearCache()
		{
			// cacheBody is kept, but the null cache alone forces the rebuild.
			cache = null;
		}
	}
	
	/// <summary>
	/// The tab of what the player owns (no prices there).
	/// </summary>
	public class CIFilterMyCharacter : CIFilter
	{
		/// <summary>
		/// typeof(CResource) and no categories; the override below does not call the base Matches,
		/// so only its own rule applies.
		/// </summary>
		public CIFilterMyCharacter(string title) : base(title, typeof(CResource)) {}
		
		public override bool Matches(CResource cr)
		{
			// Hidden and FitsMyCharacter still filter this tab through Resources.
			return !(cr is CSet) && cr.Owned;
		}
	}
	
	/// <summary>
	/// When false, Register sends no request but still opens the registering popup.
	/// </summary>
	public static bool REGISTER_USERS = true;
	public static string storeURL = Request.SITE_URL + "/store";
	
	public static bool quickCC = false;
	public static bool agreedTOS = false;
	/// <summary>
	/// Only set here, and cleared by ResetDialog; the code that draws the dialog reads it to close
	/// it.
	/// </summary>
	public static bool requestCCDialogClose = false;
	/// <summary>
	/// Cleared by both upload callbacks; Save reads it right after SaveCharItems to tell whether an
	/// upload started.
	/// </summary>
	public static bool uploadingItems = false;
	public static CResource hoveredResource = null;
	public static Rect captureRect;
	/// <summary>
	/// Set to null when a picture is requested, so a timed-out request never uploads an older
	/// picture.
	/// </summary>
	public static Texture2D avatarScreenshot = null;
	
	static CustomizationDialogState state = CustomizationDialogState.none;
	static bool capturingPicture = false;
	static GameObject myCharacterGO = null;
	/// <summary>
	/// Starting at -10 keeps IsActive false before the first draw: frameCount minus -10 is at least
	/// 10.
	/// </summary>
	static int lastDrawFrame = -10;
	
	/// <summary>
	/// The array order is the tab order; filters[0] is the tab chosen by ResetDialog.
	/// </summary>
	static CIFilter[] filters = new CIFilter[] {
		new CIFilter("BODY", typeof(CharItem), CharCategory.gender, CharCategory.skin, CharCategory.eyebrows, CharCategory.eyes, CharCategory.nose, CharCategory.mouth),
		new CIFilter("HAIR", typeof(CharItem), CharCategory.hair, CharCategory.head, CharCategory.glasses),
		new CIFilter("CLOTHES", typeof(CharItem), CharCategory.upperBody, CharCategory.hands, CharCategory.back, CharCategory.lowerBody, CharCategory.legs),
		new CIFilter("WEAPONS", typeof(CharItem), CharCategory.meleeWeapon, CharCategory.rangedWeapon, CharCategory.shield, CharCategory.bombWeapon, CharCategory.firearmWeapon),
		new CIFilter("PERKS", typeof(CharItem), CharCategory.perk),
		new CIFilter("DANCES", typeof(CharAnimation)),
		new CIFilter("SETS", typeof(CSet)),
		new CIFilter("BOOSTERS", typeof(StoreItem)),
		new CIFilterMyCharacter("MY ITEMS"),
	};
	static CIFilter currentFilter = filters[0];
	/// <summary>
	/// The cart holds names, and DrawResource adds a name only when its toggle turns on, so a name
	/// is never in the cart twice.
	/// </summary>
	static List<string> cart = new List<string>();
	static Vector2 scroll = Vector2.zero;
	/// <summary>
	/// Empty means nothing to restore, and CANCEL then leaves the outfit as it is.
	/// </summary>
	static string savedResources = string.Empty;
	static string purchaseError = string.Empty;
	
	// the hidden picture: asked by TakeHiddenPicture, taken by FollowCamera.OnPostRender
	static bool pictureRequested = false;
	static bool uploadPicture = false;
	static float pictureTimeout = 0;
	
	public static GameObject MyCharacterGO
	{
		get { return myCharacterGO; }
		set { myCharacterGO = value; }
	}
	
	public static Customizer MyCustomizer
	{
		// Calls GetComponent on every read; the Unity bool test also treats a destroyed object as
		// absent.
		get { return myCharacterGO ? myCharacterGO.GetComponent<Customizer>() : null; }
	}
	
	public static GenderFilter MyGenderFilter
	{
		get {
			Customizer c = MyCustomizer;
			return c ? c.MainGenderFilter : null;
		}
	}
	
	public static CustomizationDialogState State
	{
		get { return state; }
		set { state = value; }
	}
	
	public static bool CapturingPicture
	{
		get { return capturingPicture; }
		set { capturingPicture = value; }
	}
	
	/// <summary>
	/// The dialog was drawn in this frame or the previous one.
	/// </summary>
	public static bool IsActive
	{
		// Example: drawn at frame 100, it is still active at frame 101 (difference 1) and inactive
		// at 102.
		get { return Time.frameCount - lastDrawFrame <= 1; }
	}
	
	public static bool IsBuying
	{
		get { return state == CustomizationDialogState.marketBuying || cart.Count > 0; }
	}
	
	/// <summary>
	/// The player's own character (or the red carpet avatar that becomes it), not an NPC edited
	/// from Design.
	/// </summary>
	public static bool IsCustomizingMyCharacter
	{
		// False whenever the dialog is not being drawn, even if myCharacterGO is still set.
		get { return IsActive && myCharacterGO != null && (myCharacterGO == NetPlayer.MyLastSpawn || RedCarpet.IsActive); }
	}
	
	public static void StaticUpdate()
	{
		// The camera clears CapturingPicture when it has taken the picture; a camera that never
		// renders lets the request time out.
		if (pictureRequested && (!capturingPicture || Time.realtimeSinceStartup > pictureTimeout)) {
			pictureRequested = false;
			capturingPicture = false;
			// Logged-out players and pictures the camera never produced are not uploaded.
			if (uploadPicture && avatarScreenshot != null && Net.LoggedIn) {
				Request.UploadAvatarImage(Net.LoginId, avatarScreenshot, null, OnAvatarUploadFailed);
			}
			// Only a save in progress moves on; a picture asked for outside a save leaves state
			// alone.
			if (state == CustomizationDialogState.capturing) {
				state = CustomizationDialogState.saveDone;
			}
		}
		
		// Keeps a stale hover from showing its details the next time the dialog opens.
		if (!IsActive) {
			hoveredResource = null;
		}
	}
	
	public static void ClearCache()
	{
		foreach (CIFilter f in filters) {
			f.ClearCache();
		}
	}
	
	/// <summary>
	/// The owned items changed: the tabs are built again and what is owned now leaves the cart.
	/// </summary>
	public static void UpdateCCItems()
	{
		ClearCache();
		// IsOwned treats a name that no longer resolves as owned, so such names also leave the
		// cart.
		cart.RemoveAll(IsOwned);
	}
	
	/// <summary>
	/// A new session of the dialog on MyCharacterGO; CANCEL goes back to the outfit it has now.
	/// </summary>
	public static void ResetDialog()
	{
		state = CustomizationDialogState.none;
		requestCCDialogClose = false;
		hoveredResource = null;
		cart.Clear();
		currentFilter = filters[0];
		scroll = Vector2.zero;
		purchaseError = string.Empty;
		Customizer c = MyCustomizer;
		// Snapshot of the outfit for CANCEL; empty when no Customizer exists yet, and CANCEL then
		// restores nothing.
		savedResources = c ? c.GetResources(false) : string.Empty;
		ClearCache();
	}
	
	public static void OnItemsUploadSucceed()
	{
		uploadingItems = false;
		// A success that arrives after the state has changed only clears uploadingItems.
		if (state == CustomizationDialogState.saving) {
			state = CustomizationDialogState.capturing;
			TakeHiddenPicture(Net.LoggedIn);
		}
	}
	
	public static void OnItemsUploadFailed()
	{
		uploadingItems = false;
		// Resets from any state, so CANCEL and SAVE come back.
		state = CustomizationDialogState.none;
		Interface.ShowErrorLite("Save Character");
	}
	
	/// <summary>
	/// Takes the picture of the character's head (without the items it does not own) for the
	/// avatar; with upload it goes to the server as the player's avatar image.
	/// </summary>
	public static void TakeHiddenPicture(bool upload)
	{
		Rect view = Ingame.CurrentViewport;
		// Example: a 1280x720 viewport at 0,0 gives size 360, center (640,360) and a capture rect
		// of (460,180,360,360).
		float size = Mathf.Min(view.width, view.height) * 0.5f;
		Vector2 center = new Vector2(view.x + view.width * 0.5f, view.y + view.height * 0.5f);
		if (Camera.main && myCharacterGO) {
			Vector3 head = Camera.main.WorldToScreenPoint(myCharacterGO.transform.position + Vector3.up * 1.6f);
			// Only a head in front of the camera (z > 0) moves the center; y is flipped because
			// screen points count from the bottom and GUI rects from the top.
			if (head.z > 0) center = new Vector2(head.x, Screen.height - head.y);
		}
		captureRect = new Rect(center.x - size * 0.5f, center.y - size * 0.5f, size, size);
		
		avatarScreenshot = null;
		Customizer.TakingScreenshot = true;
		capturingPicture = true;
		pictureRequested = true;
		uploadPicture = upload;
		// Real time, so a time scale of zero cannot stop the request from ending.
		pictureTimeout = Time.realtimeSinceStartup + 3f;
	}
	
	static void OnAvatarUploadFailed()
	{
		DebugEx.LogWarning("The avatar picture could not be uploaded");
	}
	
	/// <summary>
	/// The offers of the cart and of the items worn but not owned: one offer per resource, in
	/// Atmos when it is sold in Atmos, else in Stratos.
	/// </summary>
	public static long[] GetOffersToBuy()
	{
		List<long> offers = new List<long>();
		foreach (CResource cr in ResourcesToBuy) {
			// The offer is chosen by currency the same way StoreButtons picks the price.
			long offerId = cr.IsSellWithAtmos ? cr.AtmosOfferId : cr.StratosOfferId;
			// Offer ids of zero or less are skipped; two resources that share an offer buy it
			// once.
			if (offerId > 0 && !offers.Contains(offerId)) {
				offers.Add(offerId);
			}
		}
		return offers.ToArray();
	}
	
	static List<CResource> ResourcesToBuy
	{
		get {
			List<CResource> list = new List<CResource>();
			// Built anew on every read: cart entries first, as their RightAbilityItem, then
			// everything the Customizer wears as child objects.
			foreach (string name in cart) {
				GameObject go = AtmoResources.Get(name);
				CResource cr = go ? go.GetComponent<CResource>() : null;
				if (cr) AddToBuy(list, cr.RightAbilityItem);
			}
			Customizer c = MyCustomizer;
			if (c) {
				foreach (Transform child in c.transform) {
					CResource cr = child.GetComponent<CResource>();
					if (cr) AddToBuy(list, cr);
				}
			}
			return list;
		}
	}
	
	static void AddToBuy(List<CResource> list, CResource cr)
	{
		// Owned, unsold or duplicate names (by name, not by object) are never priced or bought.
		if (cr.IsForSale && !cr.Owned && !list.Exists(r => r.name == cr.name)) {
			list.Add(cr);
		}
	}
	
	static bool IsOwned(string resourceName)
	{
		GameObject go = AtmoResources.Get(resourceName);
		CResource cr = go ? go.GetComponent<CResource>() : null;
		// Checks the same RightAbilityItem that ResourcesToBuy would buy for this name.
		return cr == null || cr.RightAbilityItem.Owned;
	}
	
	static bool FitsMyCharacter(CResource cr)
	{
		Customizer c = MyCustomizer;
		CharItem mci = c ? c.MainCharItem : null;
		CharItem ci = cr as CharItem;
		CSet cs = cr as CSet;
		// With no main body every CharItem fits; main-gender items fit always; the others must
		// match the worn body.
		if (ci) return mci == null || ci.IsMainGender || ci.Matches(mci, false);
		if (cs) return MyGenderFilter == null || cs.Matches(MyGenderFilter);
		return true;
	}
	
	static int CompareResources(CResource a, CResource b)
	{
		CharItem ca = a as CharItem;
		CharItem cb = b as CharItem;
		// Resources that are not CharItems count as priority 0.
		int result = (ca ? ca.CategoryPriority : 0).CompareTo(cb ? cb.CategoryPriority : 0);
		// Ordinal comparison is case-sensitive: "Zed" sorts before "axe".
		return result != 0 ? result : string.CompareOrdinal(a.Title, b.Title);
	}
	
	// -------------------------------
	// Dialog
	
	public static void CharacterCustomizationDialog(ref Rect area)
	{
		// Stamped first because the title below uses IsCustomizingMyCharacter, which needs
		// IsActive.
		lastDrawFrame = Time.frameCount;
		Customizer c = MyCustomizer;
		bool redCarpet = RedCarpet.IsActive;
		RedCarpetStep step = RedCarpet.Step;
		
		string title = redCarpet ? RedCarpet.RedCarpetStepString() : (IsCustomizingMyCharacter ? "CHARACTER STORE" : "CUSTOMIZE CHARACTER");
		GUILayoutEx.DrawTitle(area, title);
		GUILayoutEx.BeginDialog(area);
		
		// The registration steps take precedence, so the form shows even with no character.
		if (redCarpet && step >= RedCarpetStep.fillIn) {
			RegistrationForm();
		}
		else if (c == null) {
			GUILayout.Label("Waiting for the character" + Game.MsgPoints);
		}
		else if (redCarpet && step == RedCarpetStep.ccIntroduction) {
			GUILayout.Label("This is your character. Dress it up with the items of each step; you can change them anytime later.", Skins.AtmoSkin.Label14);
		}
		else {
			ItemsPanel(c, area);
		}
		
		GUILayoutEx.EndDialog(true);
		GUILayoutEx.BeginDialogButtonArea(area);
		if (redCarpet) RedCarpetButtons(step);
		else if (c) StoreButtons(c);
		GUILayoutEx.EndDialogButtonArea();
		
		// The close request comes from the draw after StaticUpdate finished the picture, never
		// during the save itself.
		if (state == CustomizationDialogState.saveDone) {
			state = CustomizationDialogState.none;
			requestCCDialogClose = true;
		}
	}
	
	static void ItemsPanel(Customizer c, Rect area)
	{
		if (Net.LoggedIn && !RedCarpet.IsActive) {
			GUILayout.Label("YOU HAVE: " + User.LocalPlayerInfo.atmoAccount.amount + " ATMOS, " + User.LocalPlayerInfo.stratoAccount.amount + " STRATOS", Skins.CCSkin.Atmos14);
		}
		
		GUILayout.BeginHorizontal();
		foreach (CIFilter f in filters) {
			// Switching tabs puts the scroll back at the top.
			if (GUILayoutEx.Button(f.title, Skins.CCSkin.CategoryButton, ButtonSound.yes, true, f == currentFilter)) {
				currentFilter = f;
				scroll = Vector2.zero;
			}
		}
		GUILayout.EndHorizontal();
		
		// Example: width 600 and items 100 wide give 540 / 106 = 5, clamped to 4 per row; width
		// 200 gives 1.
		int perRow = Mathf.Clamp((int)((area.width - 60) / (Skins.CCSkin.CCItem.fixedWidth + 6)), 1, 4);
		List<CResource> list = currentFilter.Resources;
		// The list is at least 120 high, however small the area is.
		scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(Mathf.Max(120, area.height - 330)));
		for (int i = 0; i < list.Count; i += perRow) {
			GUILayout.BeginHorizontal();
			for (int j = i; j < i + perRow && j < list.Count; j++) {
				DrawResource(c, list[j], ref area);
			}
			GUILayout.EndHorizontal();
		}
		if (list.Count == 0) {
			GUILayout.Label("Nothing here yet.");
		}
		GUILayout.EndScrollView();
		
		CResource hr = hoveredResource;
		if (hr) {
			GUILayout.Label(hr.Title, Skins.CCSkin.ItemTitle);
			GUILayout.Label(hr.description, Skins.CCSkin.ItemDescription);
			// The missing requirements are listed only for locked resources that have
			// dependencies.
			if (hr.IsLocked && hr.dependencies != null && hr.dependencies.Length > 0) {
				GUILayout.Label("Requires: " + string.Join(", ", hr.GetMissingDependenciesTitles()), Skins.CCSkin.ItemDescription);
			}
			// Time left shows only for timed resources that have a purchase time.
			if (hr.Duration > 0 && hr.PurchasedTimestamp > 0) {
				GUILayout.Label(hr.IsExpired ? "Expired" : "Time left: " + StringUtils.TimeFormat((int)hr.TimeLeft, true), Skins.CCSkin.ItemDescription);
			}
		}
	}
	
	static void DrawResource(Customizer c, CResource cr, ref Rect area)
	{
		CSet cs = cr as CSet;
		// A null or empty set never shows as equipped.
		bool equipped = cs ? cs.items != null && cs.items.Length > 0 && c.IsEquipped(cs.items, true) : c.IsEquipped(cr.name);
		bool inCart = cart.Contains(cr.name);
		bool wasInCart = inCart;
		
		// The widget may toggle inCart by reference; its return value reports a click.
		if (CustomWidgets.DrawCResource(equipped, ref inCart, cr, currentFilter, cr.GetGenderIcon(MyGenderFilter), cr.Title, ref area)) {
			if (cr is StoreItem) {
				// boosters are not worn: a click puts them in the cart
				inCart = !inCart && cr.IsForSale && !cr.Owned;
			}
			else {
				// A click toggles wearing; for a set, all its CharItems are put on or taken off
				// together.
				if (equipped) {
					if (cs) c.Unequip(cs.items);
					else c.TryToUnequip(cr.name);
				}
				else if (cs) {
					foreach (CharItem ci in cs.CharItems) c.Equip(ci.gameObject);
				}
				else c.Equip(cr.gameObject);
				c.RequestRefresh();
				// The animation receives the state from before the click.
				c.PlayCustomizedAnimation(cr, equipped);
			}
		}
		
		if (inCart != wasInCart) {
			if (inCart) cart.Add(cr.name);
			else cart.Remove(cr.name);
		}
	}
	
	static void StoreButtons(Customizer c)
	{
		List<CResource> toBuy = ResourcesToBuy;
		// Logged-out players see no cart or BUY button.
		if (toBuy.Count > 0 && Net.LoggedIn) {
			int atmos = 0, stratos = 0;
			foreach (CResource cr in toBuy) {
				if (cr.IsSellWithAtmos) atmos += cr.AtmoCost;
				else stratos += cr.StratoCost;
			}
			GUILayout.Label("CART: " + toBuy.Count + " (" + atmos + " ATMOS, " + stratos + " STRATOS)", Skins.CCSkin.ButtonLabel);
			// While a purchase is in flight BUY is replaced by a label, so offers are not sent
			// twice.
			if (state == CustomizationDialogState.marketBuying) {
				GUILayout.Label("Buying" + Game.MsgPoints);
			}
			else if (GUILayoutEx.Button("BUY", Skins.CCSkin.ButtonPurchase, ButtonSound.yes)) {
				state = CustomizationDialogState.marketBuying;
				purchaseError = string.Empty;
				Request.PurchaseOffers(GetOffersToBuy(), OnPurchaseSucceed, OnPurchaseFailed);
			}
		}
		if (purchaseError != string.Empty) {
			GUILayout.Label(purchaseError, Skins.CCSkin.CheckoutError);
		}
		
		// Any state other than none hides CANCEL and SAVE; during marketBuying no "Saving" label
		// is shown either.
		bool busy = state != CustomizationDialogState.none;
		if (!busy && GUILayoutEx.Button("CANCEL", Skins.CCSkin.ButtonCancel, ButtonSound.no)) {
			if (savedResources != string.Empty) c.SetResources(savedResources);
			cart.Clear();
			requestCCDialogClose = true;
		}
		if (busy && state != CustomizationDialogState.marketBuying) {
			GUILayout.Label("Saving" + Game.MsgPoints);
		}
		else if (!busy && GUILayoutEx.Button("SAVE", Skins.CCSkin.ButtonSave, ButtonSound.yes)) {
			Save(c);
		}
	}
	
	/// <summary>
	/// The player's outfit goes to the server (or the local settings) with the quick bar; an NPC
	/// edited from Design keeps it as its starting resources.
	/// </summary>
	static void Save(Customizer c)
	{
		// Unbought cart entries are dropped; unowned items still worn stay on the character.
		cart.Clear();
		if (!IsCustomizingMyCharacter) {
			c.SaveStartingResources();
			requestCCDialogClose = true;
			return;
		}
		
		state = CustomizationDialogState.saving;
		// The quick bar is saved when logged in or when live login is off.
		if (Net.LoggedIn || !Game.LiveLogin) {
			QuickBar.Save();
		}
		NetPlayer me = NetPlayer.Me;
		if (me) {
			me.SaveCharItems();
		}
		// nothing to upload: NetPlayer did not start the request
		if (!uploadingItems) {
			// Relies on uploadingItems being true by now whenever an upload started; otherwise the
			// picture would be taken before the upload ended.
			OnItemsUploadSucceed();
		}
	}
	
	static void OnPurchaseSucceed()
	{
		state = CustomizationDialogState.none;
		cart.Clear();
		// new balances, and the items and timed items that were bought
		Request.GetPlayerAccounts(User.LocalPlayerInfo);
		Game.playerItemsRequested = false;
		Game.multiplierItemsRequested = false;
	}
	
	static void OnPurchaseFailed()
	{
		// The cart is kept so BUY can be tried again; balances are fetched in case part of the
		// purchase went through.
		state = CustomizationDialogState.none;
		purchaseError = "The purchase could not be completed.";
		Request.GetPlayerAccounts(User.LocalPlayerInfo);
	}
	
	// -------------------------------
	// Red carpet
	
	static void RedCarpetButtons(RedCarpetStep step)
	{
		if (step == RedCarpetStep.fillInSucess) {
			// The button waits until buying, saving and any earlier map session fetch are done;
			// setting fetchingMapSession first hides it so the request is not sent twice.
			bool ready = !RedCarpet.buyNewUserItemsRequest && !RedCarpet.saveNewUserCharacterRequest && !RedCarpet.fetchingMapSession;
			if (ready && GUILayoutEx.Button("PLAY TUTORIAL", Skins.CCSkin.ButtonBig, ButtonSound.yes)) {
				RedCarpet.fetchingMapSession = true;
				Map.currentSession = new MapSessionInfo();
				Request.GetMapSession(User.LocalPlayerInfo, MainMenu.redCarpetMap, Map.currentSession, RedCarpet.OnFetchingMapSessionSuccesful, RedCarpet.OnFetchingMapSessionFailure);
				Popup.Create(RedCarpet.Instance, RedCarpet.FetchingMapSession, new Rect(Screen.width / 2 - 150, Screen.height / 2 - 75, 300, 150), DialogBehaviour.IsModal | DialogBehaviour.FadesBackground);
			}
			return;
		}
		
		if (GUILayoutEx.Button("BACK", Skins.CCSkin.ButtonBack, ButtonSound.no)) {
			// Relies on the enum order: from ccBasic or earlier, or with lite registration, back
			// to welcome; from fillInError to ccMelee; otherwise the previous step.
			RedCarpet.Step = step <= RedCarpetStep.ccBasic || Game.LiteRegistration ? RedCarpetStep.welcome : (step == RedCarpetStep.fillInError ? RedCarpetStep.ccMelee : step - 1);
			ClearCache();
		}
		
		// NEXT exists only before the form; a step that needs an item opens a popup instead of
		// moving on.
		if (step < RedCarpetStep.fillIn && GUILayoutEx.Button("NEXT", Skins.CCSkin.ButtonSimple, ButtonSound.yes)) {
			if (RedCarpet.StepRequieresItem && !HasStepItem()) {
				Popup.Create(RedCarpet.Instance, RedCarpet.SelectCustomItemDialog, new Rect(Screen.width / 2 - 150, Screen.height / 2 - 40, 300, 80), DialogBehaviour.ClosesOnLostFocus | DialogBehaviour.FadesBackground);
			}
			else {
				RedCarpet.Step = step + 1;
				ClearCache();
			}
		}
		else if (step >= RedCarpetStep.fillIn && GUILayoutEx.Button(Net.LoggedIn ? "CONTINUE" : "REGISTER", Skins.CCSkin.ButtonSimple, ButtonSound.yes)) {
			Register();
		}
	}
	
	/// <summary>
	/// The extra or the weapon that the current red carpet step asks for is worn.
	/// </summary>
	static bool HasStepItem()
	{
		Customizer c = MyCustomizer;
		if (c == null) return false;
		// The melee step needs a melee weapon; every other step needs any worn red carpet extra.
		if (RedCarpet.Step == RedCarpetStep.ccMelee) return c.IsMeleeEquipped;
		foreach (Transform child in c.transform) {
			CResource cr = child.GetComponent<CResource>();
			if (cr && cr.IsRCExtra) return true;
		}
		return false;
	}
	
	static void RegistrationForm()
	{
		// fillInErrors is a set of bit flags; each FormError shows its text when any of its bits
		// is set. Example: 17 (1 | 16) shows the username length and email messages.
		int e = RedCarpet.fillInErrors;
		bool error = RedCarpet.Step == RedCarpetStep.fillInError;
		
		if (RedCarpet.Step == RedCarpetStep.fillInSucess) {
			GUILayout.Label("Your account is ready, " + Net.LoginName + "! Now learn the ropes in the tutorial level.", Skins.AtmoSkin.Label14);
			if (RedCarpet.buyNewUserItemsRequest || RedCarpet.saveNewUserCharacterRequest) {
				GUILayout.Label("Saving your character" + Game.MsgPoints);
			}
			return;
		}
		
		GUILayout.Label(Net.LoggedIn ? "Choose the name the other players will see." : "Create your account to keep your character.", Skins.AtmoSkin.Label14);
		GUILayout.Space(10);
		
		// Filled with the login name only while the field is empty.
		if (Net.LoggedIn && RedCarpet.username == string.Empty) {
			RedCarpet.username = Net.LoginName;
		}
		GUILayout.Label("Username");
		GUI.SetNextControlName("rcUsername");
		// Trimmed on every frame, so leading and trailing spaces vanish as they are typed.
		RedCarpet.username = GUILayout.TextField(RedCarpet.username, Login.NAME_MAX_LENGTH, Skins.CCSkin.TextFieldRedCarpet).Trim();
		if (error) {
			FormError(e, 1, "The username must have 6 to " + Login.NAME_MAX_LENGTH + " characters.");
			FormError(e, 2, "The username has characters that are not allowed.");
			FormError(e, 4, "Please choose another username.");
			FormError(e, 8, "This username is taken.");
			FormError(e, 512 | 1024 | 2048 | 4096, "This account cannot change its name.");
		}
		
		if (!Net.LoggedIn) {
			GUILayout.Label("Password");
			GUI.SetNextControlName("rcPassword");
			RedCarpet.password = GUILayoutEx.PasswordField(RedCarpet.password, '*', Login.PASSWORD_MAX_LENGTH, Skins.CCSkin.TextFieldRedCarpet);
			if (error) {
				FormError(e, 0x080, "The password must have at least 6 characters.");
				FormError(e, 64, "This password is not valid.");
			}
			
			GUILayout.Label("Email");
			GUI.SetNextControlName("rcEmail");
			// Trimmed like the username but without a length limit; the password is not trimmed.
			RedCarpet.email = GUILayout.TextField(RedCarpet.email, Skins.CCSkin.TextFieldRedCarpet).Trim();
			if (error) {
				FormError(e, 16, "The email address is not valid.");
				FormError(e, 32, "This email address is already registered.");
			}
		}
		
		GUILayout.Space(10);
		agreedTOS = GUILayout.Toggle(agreedTOS, "I agree to the Terms of Service");
		if (error) FormError(e, 0x100, "Please accept the Terms of Service.");
	}
	
	static void FormError(int errors, int flags, string text)
	{
		if ((errors & flags) != 0) {
			GUILayout.Label(text, Skins.CCSkin.CheckoutError);
		}
	}
	
	/// <summary>
	/// A new player registers (RegisterUserRequest); a logged-in one going down the red carpet may
	/// choose another name. RedCarpet.OnRegisterSuccessful then buys, saves and marks the red
	/// carpet done.
	/// </summary>
	static void Register()
	{
		// Errors are cleared before ValidFillIn; an invalid form goes to the fillInError step,
		// which shows them.
		RedCarpet.fillInErrors = 0;
		if (!RedCarpet.ValidFillIn()) {
			RedCarpet.Step = RedCarpetStep.fillInError;
			return;
		}
		
		RedCarpet.closeDialogTimer = 0;
		if (REGISTER_USERS) {
			RedCarpet.registerNewUserRequest = true;
			if (!Net.LoggedIn) {
				// Three paths: a new player registers, a logged-in one with a new name renames,
				// and one keeping the name succeeds at once.
				Request.RegisterNewUser(RedCarpet.username, RedCarpet.password, RedCarpet.email, RedCarpet.OnRegisterSuccessful, RedCarpet.OnRegisterFailure);
			}
			else if (RedCarpet.username != Net.LoginName) {
				Request.ChangeUsername(User.LocalPlayerInfo, RedCarpet.username, RedCarpet.OnRegisterSuccessful, RedCarpet.OnRegisterFailure);
			}
			else {
				RedCarpet.OnRegisterSuccessful();
			}
		}
		// Opened for every valid form, even when REGISTER_USERS is false.
		Popup.Create(RedCarpet.Instance, RedCarpet.RegisteringAccountDialog, new Rect(Screen.width / 2 - 150, Screen.height / 2 - 90, 300, 180), DialogBehaviour.IsModal | DialogBehaviour.FadesBackground);
	}
	
	// -------------------------------
	// Item options
	
	static CResource optionsResource = null;
	
	/// <summary>
	/// Puts the resource on a key of the quick bar, or takes it off.
	/// </summary>
	public static void ShowItemOptionsDialog(CResource cr)
	{
		// Kept in a static field because the popup callback receives only the Popup; a null
		// resource closes the dialog.
		optionsResource = cr;
		Popup.Create(Interface.Instance, ItemOptionsDialog, new Rect(Screen.width / 2 - 130, Screen.height / 2 - 160, 260, 320), DialogBehaviour.IsModal | DialogBehaviour.ClosesOnLostFocus | DialogBehaviour.ESCClosesDialog, null, "ItemOptions");
	}
	
	static DialogAction ItemOptionsDialog(Popup popup)
	{
		DialogAction action = DialogAction.None;
		CResource cr = optionsResource;
		if (cr == null) return DialogAction.Close;
		
		GUILayoutEx.DrawTitle(popup.area, cr.Title);
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("Use it with the key:");
		// The resource's current slot, or -1 when it is not on the quick bar.
		int current = Array.IndexOf(QuickBar.Items, cr.name);
		for (int i = 1; i <= QuickBar.Items.Length; i++) {
			// Keys run 1 up to N-1, then 0: with 10 items, i = 10 gives slot 0, drawn last. The
			// current slot gets no button.
			int slot = i % QuickBar.Items.Length;
			if (slot != current && GUILayoutEx.Button("KEY " + slot, ButtonSound.yes)) {
				// Erasing first moves the resource rather than leaving it on two keys.
				QuickBar.Erase(cr.name);
				QuickBar.RequestInsert(slot, cr.name);
				action = DialogAction.Close;
			}
		}
		if (current >= 0 && GUILayoutEx.Button("REMOVE FROM QUICK BAR", ButtonSound.no)) {
			QuickBar.Erase(cr.name);
			action = DialogAction.Close;
		}
		GUILayoutEx.EndDialog(false);
		return action;
	}
}
