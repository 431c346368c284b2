/*
 * Editor-only harness for poking at a legacy Animation component. Start samples an optional pose
 * and records the corrected bone's rotation. Update counts states and, whenever the list is empty,
 * registers filter clips and sets default layer, wrap and weight by state name. LateUpdate
 * overrides the chosen bone's rotation and draws debug output, and OnGUI draws one row of live
 * controls per listed state. Start, also run by Reset or the context menu, clears the list so the
 * next Update rebuilds it and reapplies the defaults; hiding every row does the same.
 */
using UnityEngine;
using System.Collections.Generic;

// This script is used temporarilly to test some animation states and settings
[AddComponentMenu("Debug/AnimTest")]
public class AnimTest : MonoBehaviour
{
	public enum FixType { none, copyTransformRotation, useT}
	public Animation observed;

    public GameObject Observed
    {
        get
        {
            return observed ? observed.gameObject : gameObject;
        }
    }	
	public bool showGUI = true;
	public bool showTransforms = true;
	public bool showText = true;	

	public Vector3 textPosition = Vector3.up*1;
	public float textSize = 1;

	Vector2 scroll;
	float fadeLenght = 0.2f;

	/// <summary>
	/// States shown as GUI rows, sorted by name; rows removed with Hide stay out until the list is
	/// rebuilt.
	/// </summary>
	List<AnimationState> list = new List<AnimationState>();

	public FixType fixType;
	public AnimationClip clipT;
	public string boneName = string.Empty;
	
	public Vector3 extraEuler = Vector3.zero;
	/// <summary>
	/// Bone rotation in the observed root's frame, captured in Start and applied by the useT fix.
	/// </summary>
	public Quaternion auxRotation = Quaternion.identity;
	public List<AnimationClip> filter = new List<AnimationClip>();

    Transform Bone
    {
        get
        {
            // Searches the whole hierarchy, inactive objects included, on every access and returns
            // the first name match, or null when boneName is empty or nothing matches.
            Transform bone = null;
            if (!string.IsNullOrEmpty(boneName))
                foreach (Transform tt in Observed.GetComponentsInChildren<Transform>(true))
                    if (tt.name == boneName)
                    {
                        bone = tt;
                        break;
                    }
            return bone;
        }
    }

    Animation anim;
    int states;

	[ContextMenu("Start")]
	void Start()
	{
		if (!Application.isEditor) return;
		// Sampling clipT at time 0 first makes auxRotation record the bone as posed by that clip
		// rather than its current pose.
		if(clipT) Observed.SampleAnimation (clipT, 0);

		Transform t = Bone;
		if (t)
		{
			Quaternion inv = Quaternion.Inverse(Observed.transform.rotation);
			auxRotation = inv*t.rotation;
		}
		anim = Observed.GetComponentInChildren<Animation>();
		list.Clear();
	}
	
	

	void Update()
	{
		if (!Application.isEditor)
		return;
		states = 0;
		if (anim)
		foreach(AnimationState s in anim)
		{
			if(s) states++;
		}

		if (list.Count == 0 && anim)
		{
			list.Clear();
			foreach(AnimationClip clip in filter)
			{
				// Filter clips missing from the Animation are added under their own name, so their
				// states exist when the loop below enumerates them.
				if (!anim.GetClip(clip.name))
					anim.AddClip(clip, clip.name);

				Debug.Log("Adding clip: " + clip.name, clip);
			}

			foreach(AnimationState s in anim)
			{
                // An empty filter lists every state; otherwise only states whose clip is in the
                // filter are listed. The defaults below still go to all states.
                if (filter.Count == 0 || filter.Contains(s.clip)) 
				list.Add(s);

				AnimationState state = s;
				// Branch order matters: a name starting with aim wins over run or walk, and a name
				// containing both run and walk counts as run. Aim states sit on layer 1 above the
				// layer 0 locomotion; run starts at weight 0 and walk at 1. All other states are
				// disabled.
				if (state.name.StartsWith("aim"))
				{
					state.layer = 1;
					state.wrapMode = WrapMode.ClampForever;
					state.enabled = true;
					if (state.name.Contains("forward"))
					state.weight = 1;
				}
				else if(state.name.Contains("run"))
				{
					state.layer = 0;
					state.wrapMode = WrapMode.Loop;
					state.enabled = true;
					state.weight = 0;
				}
				else if (state.name.Contains("walk"))
				{
					state.layer = 0;
					state.wrapMode = WrapMode.Loop;
					state.enabled = true;
					state.weight = 1;
				}
				else
				{
					state.layer = 0;
					state.wrapMode = WrapMode.ClampForever;
					state.enabled = false;
				}
			}

			list.Sort(new System.Comparison<AnimationState>(AnimationStateComparison));
		}
	}	

	void LateUpdate ()
	{
		if (!Application.isEditor) return;
		
		Transform t = Bone;
		if (t)
		{
			switch(fixType)
			{
				// Done in LateUpdate so the override is written after animation has posed the bone
				// this frame; both fixes start from this component's transform, not Observed.
				case FixType.copyTransformRotation: t.rotation = transform.rotation * Quaternion.Euler(extraEuler); break;
				case FixType.useT: t.rotation = transform.rotation * auxRotation; break;
			}
		}		

		if (showTransforms)
		DebugEx.DrawTransforms(transform);

		if (showText)
		{
			gameObject.LogAnimations();
			gameObject.SetTextPosition(textPosition);
			gameObject.SetTextSize(textSize);
		}
	}

	static int AnimationStateComparison(AnimationState a, AnimationState b)
	{
		return a.name.CompareTo(b.name);
	}

	void OnGUI ()
	{
		if (!Application.isEditor) return;
		
		if (!showGUI) return;

		if (!anim)
		{
			GUILayout.Label("No animation found");
			return;
		}
		GUILayout.BeginHorizontal (GUILayout.Width (500));
		GUILayout.Label ("States: " + states);
		fadeLenght = GUILayout.HorizontalSlider (fadeLenght, 0, 1, GUILayout.Width (100));

		if (GUILayout.Button ("Reset"))
			Start ();
		if (GUILayout.Button ("StopAll"))
			anim.Stop ();

		GUILayout.EndHorizontal ();

		scroll = GUILayout.BeginScrollView (scroll);
		GUILayout.BeginVertical ();

		// Hide clicks are collected and removed after the loop, because removing from list while
		// foreach enumerates it throws InvalidOperationException.
		List<AnimationState> hide = new List<AnimationState>();
		foreach(AnimationState state in list)
		{
			GUILayout.BeginHorizontal (GUILayout.Width (500));
			GUILayout.Label ("" + state.name, GUILayout.Width (200));

			if (GUILayout.Button ("Play"))
				anim.Play (state.name, AnimationPlayMode.Mix);

			if (GUILayout.Button ("CrossFade"))
				anim.CrossFade (state.name, fadeLenght);

			if (GUILayout.Button ("Stop"))
				anim.Stop (state.name);

			if (GUILayout.Button ("Hide"))
				hide.Add(state);

			if (GUILayout.Button ("ToFilter"))
			if (!filter.Contains(state.clip)) filter.Add(state.clip);

			// The four toggles act as a radio group: clicking an unchecked one switches to its
			// mode, while clicking the checked one returns false and keeps the current mode.
			state.wrapMode = GUILayout.Toggle (state.wrapMode == WrapMode.Default, string.Empty) ? WrapMode.Default : state.wrapMode;
			state.wrapMode = GUILayout.Toggle (state.wrapMode == WrapMode.Once, string.Empty) ? WrapMode.Once : state.wrapMode;
			state.wrapMode = GUILayout.Toggle (state.wrapMode == WrapMode.Loop, string.Empty) ? WrapMode.Loop : state.wrapMode;
			state.wrapMode = GUILayout.Toggle (state.wrapMode == WrapMode.ClampForever, string.Empty) ? WrapMode.ClampForever : state.wrapMode;
			GUILayout.Label (string.Empty + state.wrapMode, GUILayout.Width (100));

			state.blendMode = GUILayout.Toggle (state.blendMode == AnimationBlendMode.Blend, string.Empty) ? AnimationBlendMode.Blend : state.blendMode;
			state.blendMode = GUILayout.Toggle (state.blendMode == AnimationBlendMode.Additive, string.Empty) ? AnimationBlendMode.Additive : state.blendMode;
			GUILayout.Label (string.Empty + state.blendMode, GUILayout.Width (60));

			int layer;
			// Text that doesn't parse as an integer, such as an empty field while typing, leaves
			// the layer unchanged.
			if (int.TryParse (GUILayout.TextField (string.Empty + state.layer, GUILayout.Width (40)), out layer))
				state.layer = layer;

			state.enabled = GUILayout.Toggle (state.enabled, state.enabled ? "Enabled" : "Disabled", GUILayout.Width(100));

			GUILayout.Label (string.Empty + state.time, GUILayout.Width (100));
			state.weight = GUILayout.HorizontalSlider (state.weight, 0, 1, GUILayout.Width (100));
			GUILayout.Space (100);
			
			GUILayout.FlexibleSpace ();
			GUILayout.EndHorizontal ();
		}
		GUILayout.EndVertical ();
		GUILayout.EndScrollView ();

		foreach(AnimationState state in hide)
		list.Remove(state);
	}
}
