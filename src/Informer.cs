/*
 * Shows infoContent in a modal popup while showMessageTrigger is on and the cursor is locked.
 * Update creates the popup once. After a 3-second real-time delay it auto-scrolls the text, and it
 * stamps infoHideTimer when the trigger goes off. InfoDialog draws the text, measures its height
 * for the scroll limit, and closes the popup once the trigger has been off longer than visibleTime
 * or the cursor unlocks. scrollPosition and showInfoTimer are static and shared by all informers.
 * Restore destroys the popup and clears Read, which re-enables PropScale.
 */
using UnityEngine;

public class Informer : BaseProp
{
	private const float INFO_AREA_HEIGHT = 150f;
	private const float INFO_AREA_WIDTH = 360f;

    /// <summary>
    /// Seconds of Map.WorldTime that the popup stays open after the trigger turns off.
    /// </summary>
    private static float visibleTime = 1f;

	[Hint("Message", "This is what will appear in a dialog window when the player touches the info sticker (500 chars max).", "500:154:1")]
	public string infoContent = string.Empty;
	private static Vector2 scrollPosition = Vector2.zero;

	[HintTitled("Show Message Trigger", "This triggers the message to show on screen."), Local, DefaultCondition("onStay")]
	public Trigger showMessageTrigger = new Trigger();

	/// <summary>
	/// Holds -1 while the trigger is on. Otherwise it holds the world time at which the trigger
	/// turned off.
	/// </summary>
	private float infoHideTimer = -1;
	private static float showInfoTimer = 0f;

	[Condition("Showing", "Is it being shown?"), Local, HideInInspector]
	public bool showing = false;

	private float maxContentHeight = 0f;

	protected override void Awake()
	{
		base.Awake();
	}

	protected void Restore()
	{
		Object.Destroy(gameObject.GetComponent(typeof(Popup)));
		Read = false;
	}

	bool read;
	private bool Read
	{
		get
		{
			return read;
		}
		set
		{
			// Read set to true disables every PropScale in the children, inactive ones included.
			// False enables them again.
			foreach (PropScale propScale in GetComponentsInChildren(typeof(PropScale), true))
			{
				propScale.enabled = !value;
			}
			read = value;
		}
	}

	protected void Update()
	{
		showing = false;

		if (!string.IsNullOrEmpty(infoContent))
		
		{
			if (showMessageTrigger.On && Cursor.Lock)
			{
				showing = true;

				if (GetComponent(typeof(Popup)) == null)
				{
					scrollPosition = Vector2.zero;
					// Auto-scroll starts 3 real-time seconds after the popup opens.
					showInfoTimer = Time.realtimeSinceStartup + 3f;
					Popup.Create(this, InfoDialog, RectEx.Zero, DialogBehaviour.IsModal | DialogBehaviour.KeepsCursorLocked);
				}
				else if (showInfoTimer < Time.realtimeSinceStartup)
				{
					float scrollSpeed = 10f;
					if (InputEx.Use)
					{
						scrollSpeed *= 3f;
					}

					// The lower clamp bound is the current value, so scrolling never goes back up.
					// The upper bound is the hidden content height. Example: content 250 and area
					// 150 stop the scroll at 100, moving 10 units/s, or 30 while InputEx.Use is
					// held.
					scrollPosition.y = Mathf.Clamp(scrollPosition.y + TimeEx.UpdateDeltaTime * scrollSpeed, scrollPosition.y, Mathf.Max(maxContentHeight - INFO_AREA_HEIGHT, 0f));
				}
				infoHideTimer = -1f;
			}
			else
			if (infoHideTimer < 0)
			{
				infoHideTimer = Map.WorldTime;
			}
		}
	}

	DialogAction InfoDialog(Popup popup)
	{
		if (!Ingame.IsActive)
		{
			return DialogAction.Close;
		}

		DialogAction result = DialogAction.None;

		// Centered horizontally and lifted above the bottom bar, whose height depends on
		// Options.BottomBarSelectedSize.
		popup.area = new Rect((Screen.width - INFO_AREA_WIDTH) / 2f, Screen.height - INFO_AREA_HEIGHT - 55f - Options.BottomBarSelectedSize * 15f, INFO_AREA_WIDTH, INFO_AREA_HEIGHT);

		GUILayout.BeginVertical(Skins.AtmoSkin.BoxDialog, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));

		GUILayout.BeginArea(new Rect(5f, 5f, popup.area.width - 10f, popup.area.height - 10f));

		// Scrolling works by offsetting the content area upward by scrollPosition.y.
		Rect contentRect = new Rect(0f, -scrollPosition.y, popup.area.width - 10f, maxContentHeight);

		GUILayout.BeginArea(contentRect);
		GUILayoutEx.DrawColoredText(new Rect(0f, 0f, contentRect.width, popup.area.height), StringUtils.UnScapeChars(infoContent), GUI.color.a, Color.clear, Skins.AtmoSkin.LabelInformer);

		float contentHeight = GUILayoutUtility.GetLastRect().height;

		// keep the height only when it is actually bigger than the height of an empty rectangle
		maxContentHeight = contentHeight > 1f ? contentHeight + 10f : maxContentHeight;
		GUILayout.EndArea();
		GUILayout.EndArea();
		GUILayout.EndVertical();

		// The infoHideTimer > 0 test excludes the -1 "still on" state, so only a real off-period
		// counts toward visibleTime.
		if (((Map.WorldTime - infoHideTimer > visibleTime) && (infoHideTimer > 0)) || !Cursor.Lock)
		{
			result = DialogAction.Close;
			// Read is set only when the popup closes while Cursor.LockForSomeFrames holds.
			if (Cursor.LockForSomeFrames)
			{
				Read = true;
			}
		}

		return result;
	}
}
