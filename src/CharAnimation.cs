/*
 * A char item whose activation plays dance animations by name. A command resolves either to the
 * item's fixed command or to a substring search over animationNames. Every path ends in
 * ActivateAnimation, which hands the name to the customizer's CharacterAnimationHandler only for a
 * locally owned object.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[AddComponentMenu("Char/CharAnimation")]
[RequireComponent(typeof(ActivableAnimation))]
public class CharAnimation : CharItem {
	private static CharAnimation[] charAnimations = null;
	public string command;
	public string[] animationNames;
	
	public static CharAnimation[] CharAnimations {
		get {
			// Built once from the loaded char resources and not refreshed afterwards.
			if ( charAnimations == null ) {
				List<CharAnimation> anims = new List<CharAnimation>();
				foreach ( CResource r in AtmoResources.GetCharResources() ) {
					if ( (r as CharAnimation) )
						anims.Add(r as CharAnimation);
				}
				charAnimations = anims.ToArray();
			}
			return charAnimations;
		}
	}
	
	public bool HasAnimation(string animName) {
		for ( int i = 0; i < animationNames.Length; i++ ) {
			if ( animationNames[i] == animName ) {
				return true;
			}
		}
		return false;
	}

	public bool ActivaterRandomAnimation(Customizer customizer) {
		// Would be better to know if the animaion is not currently the one playing
		// That would gurantee that we always get a new one.
		if (animationNames.Length > 0) {
			// Random.Range with int arguments excludes the upper bound, so any index from 0 to
			// Length-1 can be picked.
			string animation = animationNames[UnityEngine.Random.Range(0, animationNames.Length)];
			return ActivateAnimation(animation, customizer);
		}

		return false;
	}
	
	public bool ActivateAnimation(string animName, Customizer customizer) {
		if (Net.IsMine(gameObject)) {
			CharacterAnimationHandler animationHandler = customizer.GetComponent<CharacterAnimationHandler>();
			if ( animationHandler ) {
				if ( animationHandler.PlayDance(animName) ) {
					return true;
				}
				DebugEx.LogWarning("CharAnimation could not play the animation: "+animName, this);
				return false;
			}

		}
		return false;
	}
	
	public bool ActivateCommand(string cmd, Customizer customizer) {
		// If the character resurce does not specify a command. try to make a match.
		if ( command == null || command == string.Empty ) {
			return ActivateContaining(cmd,customizer);
		}
		else if ( command == cmd ) {
			// Returns true on a command match even if no activable item reports success.
			Activate(customizer);
			return true;
		}
		return false;
	}
	
	public bool ActivateContaining(string animNamePart, Customizer customizer) {
		if ( animNamePart == null || animNamePart == string.Empty )
			return false;

		// The first name that contains the part wins, in array order, and later matches are never
		// tried.
		foreach ( string animName in animationNames ) {
			if ( animName.Contains(animNamePart) ) {
				return ActivateAnimation(animName, customizer);
			}
		}
		return false;
	}
}
