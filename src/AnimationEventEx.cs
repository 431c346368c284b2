using UnityEngine;

// This class is intended to get around a Unity bug / Makes no sense API

public class AnimationEventEx : MonoBehaviour
{
	/// <summary>
	/// Static pass-throughs that only get and set the event's stringParameter.
	/// </summary>
	static public string GetStringParameter (AnimationEvent ae)
	{
		return ae.stringParameter;
	}
	static public void SetStringParameter (AnimationEvent ae, string value)
	{
		ae.stringParameter = value;
	}
}
