/*
 * Immediate-mode GUI widgets for the level browser, map item tiles, profile and character
 * customization screens. Each widget reserves a rect through GUILayoutUtility and layers textures
 * and labels inside it at fixed pixel offsets. It then returns a clicked or toggled result, which
 * the caller must store and pass back on the next call. DrawLevelButton shares the static
 * hover-sound fields across every card drawn, so at most one hover sound plays per frame.
 * DrawCResource reads and writes customization and quick-bar state and can open item dialogs. The
 * component's Update animates the dots exposed by MsgPoints.
 */
using UnityEngine;
using System;

public class CustomWidgets : MonoBehaviour 
{
	/// <summary>
	/// Card rect that last forced a hover sound; a different hovered rect means the cursor has
	/// moved onto another card.
	/// </summary>
	public static Rect lastLevelCardHoverArea = RectEx.Zero;
	/// <summary>
	/// Time.frameCount of the last hover evaluation, which keeps evaluation to once per frame
	/// despite several OnGUI passes and many cards.
	/// </summary>
	public static int lastHoverFrame = 0;
	public static bool lastFrameRequestHoverSound = false; // constantly being called every frame it is hovered over!
	public static bool forceHoverSound = false; // play the hover sound no matter what
	/// <summary>
	/// Set by any hovered card since the last evaluation, and cleared there after being copied into
	/// lastFrameRequestHoverSound.
	/// </summary>
	public static bool requestHoverSound = false;
	/// <summary>
	/// Cycles between zero and three dots in Update.
	/// </summary>
	static string msgPoints = string.Empty;
	static float lastPointsTime = 0f;
	
	/// <summary>
	/// Draws one level card and returns true only on a mouse-down over it. This happens only for a
	/// real map (id above zero), while sounds are loaded and no popup or loading screen is shown.
	/// Fields of mapInfo pick the overlays; session may be null and otherwise supplies the won,
	/// lost or abandoned state.
	/// </summary>
	public static bool DrawLevelButton(MapInfo mapInfo, MapSessionInfo session)
	{
		// prepare some assets
		Texture2D thumb = mapInfo.ImageSmall != null ? mapInfo.ImageSmall : LevelBrowser.downloading_small_gray;
		GUIStyle levelCardStyle = Skins.LevelBrowserSkin.LevelThumbButton;
		
		// setup some rects
		Rect rect1 = GUILayoutUtility.GetRect(levelCardStyle.fixedWidth, levelCardStyle.fixedHeight, levelCardStyle);
		// Inner area is inset 8 px and shrunk 10 px; a 150x160 card at (0,0) gives (8,8,140,150).
		// The title and designer lines sit 90 and 106 px below its top.
		Rect rect2 = new Rect(rect1.x + 8, rect1.y + 8, rect1.width - 10, rect1.height - 10);
		Rect rect3 = new Rect(rect1.x + 12, rect1.y + 12, rect1.width - 10, rect1.height - 10);
		Rect ribbonRect = new Rect(rect1.x + 89, rect1.y + 8, rect1.width - 10, rect1.height - 10);
		Rect thumbTitleRect = new Rect(rect2.x + 6, rect2.y + 90, rect2.width, rect2.height);
		Rect thumbDesignerNameRect = new Rect(rect2.x + 6, rect2.y + 106, rect2.width, rect2.height);
		
		// begin doing stuff
		bool isHovered = rect1.Contains(Cursor.Position);
		if(isHovered && mapInfo.ImageSmall != null)
		{
			    // The hover background appears only once the image is loaded, so cards still
			    // downloading do not react visually.
			    GUI.Label(rect1, levelCardStyle.hover.background);
		}
		else GUI.Label(rect1, levelCardStyle.normal.background);
		GUI.Label(rect2, thumb); // the Texture
		if(mapInfo.ImageSmall != null)  // show map name & designer name
		{
			string name = !mapInfo.isDraft ? mapInfo.name : "Draft - " + mapInfo.name;
			GUI.Label(thumbTitleRect, name, Skins.LevelBrowserSkin.LevelBtnName);
			// An empty designerName is filled from the user lookup by designerId; if that is still
			// empty, "loading..." is shown instead.
			string designerName = mapInfo.designerName != string.Empty ? mapInfo.designerName : User.GetInfo(mapInfo.designerId).name;
			GUI.Label(thumbDesignerNameRect, designerName != string.Empty ? designerName : "loading...", Skins.LevelBrowserSkin.LevelBtnDesignerName);
		}
		else if(mapInfo.id > 0)
		{
			Rect rect = new Rect(rect2.x + 60, rect2.y + 100, rect2.width, rect2.height);
			// Without an image, a real map shows the animated dots where the title would be.
			GUI.Label(rect, Game.MsgPoints, Skins.AtmoSkin.Label14Bold);
		}
		
		if(mapInfo.id > 0)		// if it's a real map
		{
			// DRAW the RATING
			if(isHovered && mapInfo.rating != null && mapInfo.ImageSmall != null) // if it's loaded!
			{
				// the rating bar
				Rect ratingBar = new Rect(rect1.x + 8, rect1.y + rect1.height - 65, rect1.width - 16, 20);
				
				// difficulty ratings
				Rect difficultyRect = new Rect(ratingBar.x + ratingBar.width - 60, ratingBar.y + 4, 55, 11);
				
				// star ratings
				if(mapInfo.rating.starRating > 0)
				{
					// The rating bar spans the card minus 8 px on each side, 65 px above the
					// bottom edge, and is drawn only when the star rating is positive.
					GUILayoutEx.Box(ratingBar, string.Empty, Interface.RatingBackground, Interface.RatingBackground);
					Rect starRect = new Rect(ratingBar.x + 5, ratingBar.y + 5, ratingBar.width - 10, ratingBar.height);
					GUI.Label(starRect, mapInfo.rating.starRating.ToString(), Skins.LevelBrowserSkin.StarMiniLabel);
				}
				
				if(mapInfo.rating.difficultyRating > 0)
				{
					// Fractional difficulty is floored to pick the style; for example, 3.7 uses
					// style 3.
					GUI.Label(difficultyRect, string.Empty, LevelBrowser.DifficultyMiniStyle(Mathf.FloorToInt(mapInfo.rating.difficultyRating)));
				}
			}
			
			// *** SHOW IF MAP IS WON / LOST ***
			if(!Game.GuestMode && LevelBrowser.CurrentMode == LevelBrowserMode.Solo && mapInfo.ImageSmall != null)
			{
				string state = string.Empty;
				if(session != null)
				{
					state = session.state;
				}
				// Won is tested first, then lost, then abandoned, so a map matching several states
				// shows only the first icon.
				if(state == "WON" || MapCache.IsWonMap(mapInfo.id))
					GUI.Label(rect3, string.Empty, Skins.LevelBrowserSkin.WinIcon);
				else if(state == "LOST" || MapCache.IsLostMap(mapInfo.id))
					GUI.Label(rect3, string.Empty, Skins.LevelBrowserSkin.LoseIcon);
				else if(state == "ABANDONED" || MapCache.IsAbandonedMap(mapInfo.id))
					GUI.Label(rect3, string.Empty, Skins.LevelBrowserSkin.AbandonIcon);
			}
			
			// *** SHOW IF LOTD ***
			if(mapInfo.configInfo != null)
			{
				if(mapInfo.configInfo.isLOTD)
				{
					// A LOTD ribbon takes the place of the XP reward ribbon.
					GUI.Label(ribbonRect, string.Empty, Skins.LevelBrowserSkin.LotdIconSmall);
				}
				else if(mapInfo.configInfo.xpReward > 0)
				{
					GUI.Label(ribbonRect, string.Empty, Skins.LevelBrowserSkin.RewardXpIconSmall);
				}
			}
		}
		
		// debug download time
		if(Game.DevMode && mapInfo.downloadTime > 0.0f)
		{
			Rect downloadRect = new Rect(rect2.x + 85, rect2.y + 70, rect2.width, rect2.height);
			// Dev-only readout of download time, with up to three decimals.
			GUI.Label(downloadRect, mapInfo.downloadTime.ToString("0.###"), Skins.AtmoSkin.Label14);
		}
		
		
		// This guard also gates the return value, so clicks are swallowed while a popup or the
		// loading screen is up.
		if(mapInfo.id > 0 && Sounds.Buttons != null && !Popup.IsDrawingPopup && !LoadingScreen.IsShown) // request sounds
		{
			bool hasClicked = isHovered && Event.current.type == EventType.MouseDown;
			// During the Layout pass GetRect returns a 1x1 placeholder, and this check keeps that
			// rect out of lastLevelCardHoverArea and the per-frame evaluation.
			if(rect1.width > 1f && rect1.height > 1) // if rect is actually correct
			{
				
				
				// hover over level
				if(isHovered)
				{
					// Entering a different card forces a sound even if some card was hovered at
					// the previous evaluation, unless a request is already pending. This lets a
					// move between adjacent cards still play one sound.
					if(lastLevelCardHoverArea != rect1 && !requestHoverSound)
					{
						CustomWidgets.forceHoverSound = true;
						lastLevelCardHoverArea = rect1;
					}
					
					CustomWidgets.requestHoverSound = true;
				}
				
				// only play one hover sound per frame
				if(lastHoverFrame < Time.frameCount)
				{
					lastHoverFrame = Time.frameCount;
					
					// did request now, but not last frame, OR force hover case
					if(  (requestHoverSound && !lastFrameRequestHoverSound ) || (forceHoverSound) )
					{
						CustomWidgets.forceHoverSound = false;
						Sounds.Play(Sounds.Buttons.levelBrowserHover);
					}
					
					lastFrameRequestHoverSound = requestHoverSound;
					requestHoverSound = false;
				}
			}
			
			// play click sound on hover
			if(hasClicked)
			{
				// The click sound is not gated by the rect check; hasClicked is returned either
				// way.
				Sounds.Play(Sounds.Buttons.levelBrowserSelect);
			}
			return hasClicked;
		}
		
		return false;
	}

	/// <summary>
	/// Draws a map item tile that toggles isActive on a mouse-down over it and consumes that event.
	/// A layoutRect of (0,0,1,1) skips the extra visibility test; otherwise the cursor must also be
	/// inside layoutRect.
	/// </summary>
	public static bool DrawMapItemToggle(bool isActive, MapItem mi, Texture2D icon, string itemTooltip, Rect layoutRect)
	{
		// Items that are not Visible use the debug-styled tile.
		GUIStyle levelCardStyle = mi.Visible ? Skins.AtmoSkin.ButtonMapItem : Skins.AtmoSkin.ButtonMapItemDebug;

		// setup some rects
		Rect rect1 = GUILayoutUtility.GetRect(levelCardStyle.fixedWidth + 2, levelCardStyle.fixedHeight + 2, levelCardStyle, GUILayout.Width(levelCardStyle.fixedWidth + 2), GUILayout.Height(levelCardStyle.fixedHeight + 2));
		Rect rect2 = new Rect(rect1.x, rect1.y, rect1.width, rect1.height);
		Rect optionsRect = new Rect(rect1.x + 76, rect1.y + 80, rect1.width, rect1.height);
		Rect arrowRect = new Rect(optionsRect.x + 5, optionsRect.y + 5, optionsRect.width, optionsRect.height);
		
		// begin doing stuff
		bool isHovered = false;
		bool isOptionsHovered = false;
		if (rect1.Contains(Event.current.mousePosition))
		{
			// Input.mousePosition has its origin at the bottom left, so y is flipped with
			// Screen.height before comparing against the top-left-based layoutRect.
			if (layoutRect == new Rect(0, 0, 1, 1) || layoutRect.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)))
			{
				isHovered = true;
				if (optionsRect.Contains(Event.current.mousePosition))
					isOptionsHovered = true;
			}
		}
		Texture2D texSect1 = levelCardStyle.normal.background;
		GUI.Label(rect1, texSect1);

		if (icon != null)
		{
			// Centers the icon; a 104 px tile and a 64 px icon give a 20 px offset on each axis.
			rect2.x += Mathf.Abs(rect2.width - icon.width) / 2;
			rect2.y += Mathf.Abs(rect2.height - icon.height) / 2;
		}
		// Without an icon, the item name is shown with underscores turned into spaces.
		GUI.Label(rect2, icon != null ? new GUIContent(icon, itemTooltip) :
			new GUIContent(mi.name.Replace("_", " "), itemTooltip));

		if (isHovered && Event.current.type == EventType.MouseDown)
		{
			// Consuming the mouse-down keeps other controls under the cursor from also reacting to
			// it.
			Event.current.Use();

			isActive = !isActive;
		}

		// DIALOG OPTIONS BUTTON
		if (!isOptionsHovered)
			GUI.Label(optionsRect, Skins.CCSkin.ItemOptions.normal.background);
		else GUI.Label(optionsRect, Skins.CCSkin.ItemOptions.hover.background);
		// The options arrow sits 5 px inside the options area, which starts at 76,80 of the tile.
		GUI.Label(arrowRect, string.Empty, Skins.CCSkin.OptionsArrow);

		// other states
		GUI.Label(rect1, levelCardStyle.focused.background);

		return isActive;
	}
	
	// new way!
	public static bool DrawCustomToggle(bool isActive, string label, GUIStyle buttonStyle, bool enabled) {
        Rect rect = GUILayoutUtility.GetRect(buttonStyle.fixedWidth, buttonStyle.fixedHeight, buttonStyle);
        // The label text is nudged 5 px right and 2 px down.
        Rect rect2 = new Rect(rect.x + 5f, rect.y + 2f, rect.width, rect.height);
        float x = Event.current.mousePosition.x;
        float y = Event.current.mousePosition.y;
        bool isHovered = false;
        // The top edge is excluded (y strictly greater), while the other edges are included.
        if ((enabled && x >= rect.x) && ((x <= rect.x + rect.width) && ((y > rect.y) && (y <= rect.y + rect.height)))) {
            isHovered = true;
        }
        Texture2D background = buttonStyle.normal.background;
        Color textColor = buttonStyle.normal.textColor;
        // Active wins over hover, and hover applies only when the style defines a hover
        // background.
        if (isActive) {
            background = buttonStyle.active.background;
            textColor = buttonStyle.active.textColor;
        } else if (isHovered  && buttonStyle.hover.background != null) {
            background = buttonStyle.hover.background;
            textColor = buttonStyle.hover.textColor;
        }
        Color color = GUI.color;
        if (!enabled) {
            // Edits a copy of GUI.color and writes it back; below, alpha is set back to 1 rather
            // than to its earlier value.
            color.a = 0.5f;
            GUI.color = color;
        }
        // Copies the style so clearing its background leaves the shared skin style untouched; the
        // background is drawn separately as a texture label.
        GUIStyle style = new GUIStyle(buttonStyle);
        style.normal.background = null;
        style.normal.textColor = textColor;
        GUI.Label(rect, background);
        GUI.Label(rect2, label, style);
        if (!enabled) {
            color.a = 1f;
            GUI.color = color;
        }
		if (isHovered && Event.current.type == EventType.MouseDown) isActive = !isActive;
        return isActive;
    }
	
	// Character Customization
	public static bool DrawLevelStatButton(GUIStyle iconStyle, string label)
	{
		GUIStyle levelStatStyle = Skins.ProfileSkin.StateBackground;
		
		// setup some rects
		Rect rect1 = GUILayoutUtility.GetRect(levelStatStyle.fixedWidth, levelStatStyle.fixedHeight, levelStatStyle);
		Rect iconRect = new Rect(rect1.x + 10, rect1.y + 3, rect1.width, rect1.height);
		Rect titleRect = new Rect(rect1.x + 35, rect1.y + 2, rect1.width, rect1.height);
		
		// begin doing stuff
		bool isClicked = GUI.Button(rect1, string.Empty, levelStatStyle);
		
		GUI.Label(iconRect, new GUIContent(iconStyle.normal.background));
		GUI.Label(titleRect, label, Skins.AtmoSkin.Label15NoWrap);
		return isClicked;
		
	}
	
	/// <summary>
	/// Draws one customization tile for cr and returns true for a main click. A click on the cart
	/// icon flips inCart through the ref, and a click on the options area may open the item options
	/// dialog; neither counts as a main click. Number keys over the tile assign the item to
	/// quick-bar slots. layoutRect works as in DrawMapItemToggle.
	/// </summary>
	public static bool DrawCResource(bool isActive, ref bool inCart, CResource cr, Customization.CIFilter cf, Texture2D icon, string itemTooltip, ref Rect layoutRect)
	{
		// Hidden or dev-mode resources use the debug tile style.
		GUIStyle srcStyle = cr.hidden || cr.devMode ? Skins.CCSkin.CCItemDebug : Skins.CCSkin.CCItem;
		
		Rect rect1 = GUILayoutUtility.GetRect(srcStyle.fixedWidth + 2, srcStyle.fixedHeight + 2, srcStyle, GUILayout.Width(srcStyle.fixedWidth + 2), GUILayout.Height(srcStyle.fixedHeight + 2));
		Rect rect2 = new Rect(rect1.x, rect1.y, rect1.width, rect1.height);
		
		Rect clubIconRect = new Rect(rect1.x + 65, rect1.y + 18, rect1.width, rect1.height);
		Rect priceAtmoRect = new Rect(rect1.x + 60, rect1.y, rect1.width, rect1.height);
		// Starts at the same spot as the Atmo tag and is shifted left when both prices show.
		Rect priceStratosRect = new Rect(rect1.x + 60, rect1.y, rect1.width, rect1.height);
		Rect equippedRect = new Rect(rect1.x, rect1.y + 76, rect1.width, rect1.height);
		Rect optionsRect = new Rect(rect1.x + 76, rect1.y + 80, rect1.width, rect1.height);
		Rect arrowRect = new Rect(optionsRect.x + 5, optionsRect.y + 5, optionsRect.width, optionsRect.height);
		
		// the cart symbol rectangle
	    Rect cartRect = new Rect(
			rect1.x + rect1.width - 28,
			rect1.y + rect1.height - 30,
			20,
			27
		);
		
		// begin doing stuff
		bool isHovered = false;
		bool isOptionsHovered = false;
		bool isCartHovered = false;
		if(rect1.Contains(Event.current.mousePosition))
		{
			if(layoutRect == new Rect(0, 0, 1, 1) || layoutRect.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)))
			{
				isHovered = true;
				if(optionsRect.Contains(Event.current.mousePosition))
					isOptionsHovered = true;
				if(cartRect.Contains(Event.current.mousePosition))
					isCartHovered = true;
			}
		}
		bool isItemSale = cr.IsForSale && !cr.Owned;

		// if item can be upgraded in the store:
        CResource itemSale = cr;
		CharItem charItem = cr as CharItem;
		CSet charSet = cr as CSet;
		StoreItem storeItem = cr as StoreItem;

		bool isPerk = charItem != null && charItem.category == CharCategory.perk;
		if(isPerk)
		{
			CResource nextRank = charItem.NextRanked;
			// A perk not already on sale, whose next rank is an unowned CharItem with all
			// dependencies met, is treated as on sale and priced as that next rank.
			if(nextRank != null && nextRank is CharItem && !isItemSale && ((CharItem)nextRank).HasAllDependencies && !nextRank.Owned) // has next rank, is locked in profile
            {
				isItemSale = true;
                itemSale = nextRank;
			}
		}
		
		// The sale background applies to sets, store items and non-perk items; a perk gets it only
		// while unowned, so an owned perk offering an upgrade keeps the normal background.
		Texture2D texSect1 = isItemSale && (charSet != null || storeItem != null || (charItem != null && (!isPerk || !cr.Owned))) ? srcStyle.active.background : srcStyle.normal.background;
		if(isHovered && srcStyle.hover.background != null)
		{
				// The hover highlight is suppressed during the customization intro step of
				// RedCarpet.
				if(!RedCarpet.IsActive || RedCarpet.Step != RedCarpetStep.ccIntroduction)
				{
			    	texSect1 = srcStyle.hover.background;
				}
		}
		GUI.Label(rect1, texSect1);

		if(icon != null)
		{
			rect2.x += Mathf.Abs(rect2.width - icon.width) / 2;
			rect2.y += Mathf.Abs(rect2.height - icon.height) / 2;
		}
	    GUI.Label(rect2, icon != null ? new GUIContent(icon, itemTooltip) : new GUIContent(cr.name.Replace("_", " "), itemTooltip));
		
		bool isLocked = cr.IsLocked;
		if(isLocked) // special state
		{
			
			Rect lockPosRect = new Rect(rect1.x + 35, rect1.y + 30, rect1.width, rect1.height);
			// Locked items get a dimming overlay and a lock icon at 35,30.
			GUI.Label(rect1, string.Empty, Skins.CCSkin.LockedBackground);
			GUI.Label(lockPosRect, string.Empty, Skins.CCSkin.Lock);
		}
		
		
		if(isPerk) // special state for charItems with a rank
		{
			Rect perkIconRect = new Rect(rect1.x + 5, rect1.y + 20, rect1.width, rect1.height);

			int rankLevel = cr.RankLevel;

			if (rankLevel > 0)
			{
				// Draws three pips from top to bottom, 13 px apart, with the top pip standing for
				// rank 3. A pip is lit when its number is at most the rank and the item is owned.
				// An owned item at rank 2 lights the middle and bottom pips, and an unowned perk
				// shows all three off.
				for (int icon2 = 3; icon2 > 0; icon2--)
				{
					GUIStyle perkLevel = ((icon2 <= rankLevel)) && cr.Owned ? Skins.CCSkin.PerkLevelOn : Skins.CCSkin.PerkLevelOff;
					GUI.Box(perkIconRect, string.Empty, perkLevel);
					perkIconRect.y += 13;
				}
			}
		}
		
		if(isItemSale)
		{
			if(cf is Customization.CIFilterMyCharacter) // don't show prices on one item's select view
			{
				
			}
			else
			{
				int atmoPrice = 0, stratosPrice = 0;
				// Only the dual-currency case reads both offer tables; the single-currency
				// branches test itemSale and look up itemSale by name, and each lookup expects the name
				// to be present in that table.
				if(itemSale.IsSellWithAtmos && itemSale.IsSellWithStratos)
				{
					atmoPrice = RENSADEXItems.AtmosOffersForSale[itemSale.name].cost;
					stratosPrice = RENSADEXItems.StratosOffersForSale[itemSale.name].cost;
				}
				else if(itemSale.IsSellWithAtmos)
				{
					atmoPrice = RENSADEXItems.AtmosOffersForSale[itemSale.name].cost;
				}
				else if(itemSale.IsSellWithStratos)
				{
					stratosPrice = RENSADEXItems.StratosOffersForSale[itemSale.name].cost;
				}

                if(atmoPrice > 0) GUI.Label(priceAtmoRect, atmoPrice.ToString(), Skins.CCSkin.PriceTagAtmo);
                if(stratosPrice > 0)
				{
	                // With both currencies, the Stratos tag moves 35 px left of the Atmo one; for
	                // example, Atmo at x+60 and Stratos at x+25.
	                priceStratosRect.x -= atmoPrice > 0 ? 35 : 0;
	                GUI.Label(priceStratosRect, stratosPrice.ToString(), Skins.CCSkin.PriceTagStrato);
				}
			}
		}
		
		if(cr.IsPro) // DRAW CLUB SYMBOL
		{
			// Club icon for pro items, at 65,18.
			GUI.Label(clubIconRect, Skins.CCSkin.ClubIcon.normal.background);
		}
		
		if(isActive || inCart) // DRAW EQUIPPED or IN CART
		{
			// In-cart text wins over equipped, and a perk whose itemSale has PrevRanked set shows
			// UPGRADE instead.
			string doingState = inCart ? "IN CART" : "EQUIPPED";
			if(isPerk && itemSale.PrevRanked) doingState = "UPGRADE";
			if(!string.IsNullOrEmpty(doingState))
				GUI.Label(equippedRect, doingState, Skins.CCSkin.EquippedTag);
		}
		
		int slotActivated = -1;
		bool mainBtnClicked = false;
		if(isHovered)
		{
			// no hover interaction during the customization tutorial step
			if(!RedCarpet.IsActive || RedCarpet.Step != RedCarpetStep.ccIntroduction)
			{
				// While hovered, cr is written to Customization.hoveredResource on each draw; it
				// is not cleared here.
				Customization.hoveredResource = cr;
				
				if(Customization.IsCustomizingMyCharacter && cr.CanBeQuickEquipped(true) && Event.current.type == EventType.KeyDown)
				{
					if(Event.current.keyCode >= KeyCode.Alpha0 && Event.current.keyCode <= KeyCode.Alpha9)
					{
						// Alpha0 to Alpha9 map to slots 0 to 9, so pressing 3 gives slot 3; slots
						// at or beyond QuickBar.Items.Length are ignored.
						slotActivated = (int)Event.current.keyCode - (int)KeyCode.Alpha0;
						
						if(slotActivated >= 0 && slotActivated < QuickBar.Items.Length)
						{
							QuickBar.RequestInsert(slotActivated, cr.name);
						}
					}
				}
				

                // left clicking item
				if(Event.current.type == EventType.MouseDown && !isLocked)
				{
					// Consumes the mouse-down so only this tile reacts; locked items ignore clicks
					// entirely.
					Event.current.Use();
					
					// Owned items have no cart, so a click on the cart corner of an owned item
					// falls through to the checks below.
					if(isCartHovered && !cr.Owned) // cart option on item
					{
						inCart = !inCart;
					}
					else if(!inCart && isOptionsHovered && (!isItemSale || isPerk) && cr.CanBeQuickEquipped(true) && !RedCarpet.IsActive) // USE dialog options for this item
                    {
						Customization.ShowItemOptionsDialog(cr);
                    }
					else mainBtnClicked = true;
				}
			}
			
		}
		
		// special case: show control options when customizing my char too, for certain categories
		if(Customization.IsCustomizingMyCharacter && !RedCarpet.IsActive)
		{
			if(cr.CanBeQuickEquipped(true) && !inCart) // not going to be purchased
			{
				// Options appear for non-set items not on sale, or for owned perks that offer an
				// upgrade.
				if((charSet == null && !isItemSale) || ((isPerk && isItemSale && cr.Owned)))
				{
					//control options
					if(isOptionsHovered)
					{
						GUI.Label(optionsRect, Skins.CCSkin.ItemOptions.hover.background);
					}
					else GUI.Label(optionsRect, Skins.CCSkin.ItemOptions.normal.background);
					
					//look for equipped index
					int curIndex = Array.IndexOf<string>(QuickBar.Items, cr.name);
					if(curIndex >= 0)
					{
						GUI.Label(arrowRect, curIndex.ToString(), Skins.CCSkin.OptionsHotKey);
					}
					else
					{
						GUI.Label(arrowRect, string.Empty, Skins.CCSkin.OptionsArrow);
					}
				}
			}
			
			// cart option: if not owned && not locked
			if(!cr.Owned && !cr.IsLocked)
			{
				GUIStyle cartStyle = Skins.CCSkin.MiniCart;
				GUIContent cartContent;
				// The onHover and onNormal backgrounds mark the in-cart state, with a "Remove"
				// tooltip; the regular backgrounds offer "Add to Cart".
				if(inCart) cartContent = new GUIContent(isCartHovered ? cartStyle.onHover.background : cartStyle.onNormal.background, "Remove");
				else cartContent = new GUIContent(isCartHovered ? cartStyle.hover.background : cartStyle.normal.background, "Add to Cart");
				GUI.Label(cartRect, cartContent);
			}
		}

	    // other states
		GUI.Label(rect1, srcStyle.focused.background);
		
		return mainBtnClicked;
		
	}
	
	// custom EditableComboBox
	public static string EditableComboBox(string selected, int length, Popup.Draw windowfunc, MonoBehaviour mb, GUIStyle fieldStyle, GUIStyle dropdownBtnStyle, params GUILayoutOption[] options)
	{
		// draw field
		Rect lastRect = GUILayoutUtility.GetRect(new GUIContent(selected), Skins.LevelBrowserSkin.SearchField, options);
		Vector2 arrowSz = dropdownBtnStyle.CalcSize(new GUIContent(string.Empty));
		
		// Captured before the text field runs, because a control that consumes the event changes
		// Event.current.type to Used, and the focus check below needs the original type.
		EventType eventType = Event.current.type;

		// The arrow's natural width is carved off the right end, and the text field takes the
		// rest.
		Rect searchFieldRect = new Rect(lastRect.x, lastRect.y, lastRect.width - arrowSz.x, lastRect.height);
		GUI.SetNextControlName(LevelBrowser.searchFieldControlName);
		// Chat.maxChatLength is passed as the length limit.
		selected = GUIEx.TextField(
			searchFieldRect,
			selected, Chat.maxChatLength, Skins.LevelBrowserSkin.SearchField);

		// Draw the down arrow button
		if (GUI.Button(new Rect(lastRect.x + lastRect.width - arrowSz.x, lastRect.y, arrowSz.x, lastRect.height), string.Empty, dropdownBtnStyle)) {
			// Only y is converted to screen space for the popup position. The popup height is row
			// height times length, so 20 px rows and 5 rows give 100 px.
			Vector2 absPos = GUIUtility.GUIToScreenPoint(new Vector2(lastRect.x, lastRect.y));
			Popup.Create(mb, windowfunc, new Rect(lastRect.x, absPos.y + lastRect.height + 1, lastRect.width - arrowSz.x, fieldStyle.fixedHeight * length), DialogBehaviour.ClosesOnLostFocus, new EventType[] { EventType.ScrollWheel });
		}

		// control if we should close it
		if (eventType == EventType.MouseDown && Event.current.button == 0)
		{
			// A left click in the field focuses it and clears the text if it is exactly one of the
			// filter labels; a left click elsewhere drops keyboard focus.
			if(searchFieldRect.Contains(Event.current.mousePosition))
			{
				GUI.FocusControl(LevelBrowser.searchFieldControlName);
				if(Array.IndexOf<string>(LevelFilters.FiltersLabels, selected) >= 0)
					selected = string.Empty;
			}
			else GUIUtility.keyboardControl = 0;
		}

		return selected;
	}
	
	/// <summary>
	/// Fixed-size layout button with up to two centered text lines layered over it; returns the
	/// click.
	/// </summary>
	public static bool BigBlueButton(string bigText, string smallText, float width, float height)
	{
		bool validBigText = !string.IsNullOrEmpty(bigText), validSmallText = !string.IsNullOrEmpty(smallText);
		bool clicked = false;
		GUIStyle bbStyle = Skins.CCSkin.ButtonBig;
		clicked = GUILayout.Button(string.Empty, bbStyle, GUILayout.Width(width), GUILayout.Height(height));
		Rect lastRect = GUILayoutUtility.GetLastRect();
		// Copies the styles so alignment changes do not touch the shared skin styles.
		GUIStyle firstStyle = new GUIStyle(Skins.AtmoSkin.Label14Center);
		GUIStyle secondStyle = new GUIStyle(Skins.AtmoSkin.Label12);
		if(validBigText)
		{
			float offsetY = 0;
			if(validSmallText)
			{
				firstStyle.alignment = TextAnchor.UpperCenter;
				offsetY = 10;
			}
			else firstStyle.alignment = TextAnchor.MiddleCenter;
			Rect aplClubRect = new Rect(lastRect.x, lastRect.y + offsetY, lastRect.width, lastRect.height);
			GUI.Label(aplClubRect, new GUIContent(bigText), firstStyle);
		}
		if(validSmallText)
		{
			float offsetY = 0;
			if(validBigText)
			{
				firstStyle.alignment = TextAnchor.UpperCenter;
				offsetY = 25;
				secondStyle.alignment = TextAnchor.UpperCenter;
			}
			else secondStyle.alignment = TextAnchor.MiddleCenter;
			Rect aplClubDialogRect = new Rect(lastRect.x, lastRect.y + offsetY, lastRect.width, lastRect.height);
			GUI.Label(aplClubDialogRect, new GUIContent(smallText), secondStyle);
		}
		
		return clicked;
	}
	
	public static string MsgPoints {
		get {
			return CustomWidgets.msgPoints;
		}
	}

	/// <summary>
	/// Every 0.5 s of real time, adds a dot up to three and then resets: "", ".", "..", "...", then
	/// "" again, a 2 s cycle. It uses realtimeSinceStartup, so it keeps running when the time scale
	/// is zero.
	/// </summary>
	void Update () 
	{
		// points to look like it is loading
		if(Time.realtimeSinceStartup - lastPointsTime >= 0.5f)
		{
			lastPointsTime = Time.realtimeSinceStartup;
			
			if(msgPoints.Length + 1 <= 3)
				msgPoints += ".";
			else msgPoints = string.Empty;
		}
	}
}
