/*
 * Keeps a character's legacy Animation in sync over a byte stream and falls back to idle whenever
 * nothing plays. Awake builds a sorted name list whose indices are what OnSerializeCustomizer
 * writes and reads, so both ends need the same clip names.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;

[AddComponentMenu("Char/CharAnimSync")]
public class CharAnimSync : MonoBehaviourEx, CustomizerSerializable {
	private Animation anim;
	private List<string> animationNames;

	private void Awake() {
		anim = animation;
		animationNames = new List<string>();

		if ( anim ) {
			foreach (AnimationState animState in anim) {
				string aName = animState.name;
				animationNames.Add(aName);
				if ( aName.Contains("idle") ) {
					animState.wrapMode = WrapMode.Loop;		
				}
				else {
					animState.wrapMode = WrapMode.Once;
				}
			}
		}	
		// Sorting makes an index mean the same clip on every instance that has the same clip set.
		animationNames.Sort();
	}

	private void Update() {
		if ( anim && !anim.isPlaying ) {
			string idleName = AnimationEx.FindAnimation(anim, "idle", false);
			if ( string.IsNullOrEmpty(idleName) ) {
				DebugEx.LogError("idle animation not found");
				return;
			}
			anim.Play(idleName);
		}
	}

	public void Play(string containing) {
		if ( anim ) {
			string aName = AnimationEx.FindAnimation(anim, containing, false);
			if ( !string.IsNullOrEmpty(aName) ) {
				anim.CrossFade(aName, 0.05f);
			}
		}
	}
	
	public void OnSerializeCustomizer(MemoryStream stream, bool write) {
		if ( write ) {
			if ( anim ) {
				AnimationState playingAnim = AnimationEx.GetPlayingAnim(anim, -1);
				if ( playingAnim ) {
					// A name not in the list gives IndexOf -1, cast to 255, and 255+1 wraps to 0,
					// which the reader treats as stopped.
					byte animByte = (byte) animationNames.IndexOf(playingAnim.name);
					stream.WriteByte( (byte) (animByte+1) ); // Index 0 = Stopped, so these are all indexes+1
				}
				else
					stream.WriteByte( (byte) 0 );
			}
		}
		else {
			if ( anim ) {
				int b = stream.ReadByte();
				if ( b == 0 ) // anim stopped
					anim.Stop();
				else {
					string aName = animationNames[b - 1]; // Note that all indexes are +1, because that is how we are using index 0 - see above
					if ( !anim.IsPlaying(aName) )
						anim.CrossFade(aName,0.1f);
				}
			}
		}
	}
}
