/*
 * Groups GUIStyle references for the design screen's buttons, list items, help bar and text fields
 * behind a static Instance. The first DesignSkin to run Awake is kept, later ones only log an
 * error, and Instance is null before that first Awake.
 */
using UnityEngine;

public class DesignSkin: Skin{
	
	public GUIStyle DescArea;
	public GUIStyle DraftScrollView;
	public GUIStyle GroupSmallButton;
	public GUIStyle HelpBarToggle;
	public GUIStyle HelpBarBackground;
    public GUIStyle PreviewFogButton;
	public GUIStyle LinkLabel;
	public GUIStyle ListItem;
	public GUIStyle Label12CenterAlpha;
	public GUIStyle OptionsButton;
	public GUIStyle PreviewSunButton;
	public GUIStyle SelectedListItem;
	public GUIStyle ShowTriggerButton;
	public GUIStyle ShowGizmosButton;
	public GUIStyle TextField;
	public GUIStyle VisibilityGroupButton;

	//Singleton
    private static DesignSkin instance;
    public static DesignSkin Instance { get { return instance; } }

    private void Awake()
    {
        if (instance != null)
        {
            DebugEx.LogError("instance of DesignSkin already exists");
            return;
        }
        instance = this;
    }
}
