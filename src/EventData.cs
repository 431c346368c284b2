/*
 * Serializable record of one animation event that converts to a Unity AnimationEvent and back. Its
 * string payload goes through AnimationEventEx, and the events it creates need no receiver.
 */
using UnityEngine;
using System;

[Serializable]
public class EventData {
	
	public float time;
	public string functionName;
	public string data;
	
	public AnimationEvent CreateAnimationEventData() {
		AnimationEvent e = new AnimationEvent();
		e.time = time;
		AnimationEventEx.SetStringParameter( e, data );
		e.functionName = functionName;
		e.messageOptions = SendMessageOptions.DontRequireReceiver;
		return e;
	}
	
	public void Set(AnimationEvent e) {
		time = e.time;
		functionName = e.functionName;
		data = AnimationEventEx.GetStringParameter( e );
	}
}
