/*
 * Holds the divider, logo and progress styles for the loading view. The first LoadingSkin to run
 * Awake becomes Instance.
 */
using UnityEngine;


public class LoadingSkin : Skin
{
    public GUIStyle HDivider;

    public GUIStyle LogoLabel;

    public GUIStyle ProgressLabel;

    //Singleton
    private static LoadingSkin instance;
    public static LoadingSkin Instance { get { return instance; } }

    private void Awake()
    {
        if (instance != null)
        {
            DebugEx.LogError("instance of LoadingSkin already exists");
            return;
        }
        instance = this;
    }
}
