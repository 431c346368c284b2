/*
 * Keeps an object, or a separate target transform, pinned to a character bone. The bone is chosen
 * either by name, searched under the customizer in OnCustomized, or from the BoneRoot entry
 * matching the slots marked physic in a CharSlots component. UpdateTransform does the placement
 * and is called from outside; until OnCustomized has run it does nothing.
 */
using System;
using UnityEngine;

[AddComponentMenu("Char/Attacher")]
public class Attacher : MonoBehaviour
{
	CSlots slots;
	Customizer customizer;
	BoneRoot br;

	public string boneName = string.Empty;

	[HideInInspector]
	public Transform target;
	Vector3 targetRestPosition;
	Quaternion targetRestRotation;

	Transform boneFound;

	/// <summary>
	/// Records the target's rest pose converted into the customizer's frame, the same way BoneRoot
	/// stores bone rest poses, so the two can be compared in UpdateTransform.
	/// </summary>
	void Awake()
	{
		if (target)
		{
			targetRestPosition = target.position;
			targetRestRotation = target.rotation;
			
			var customizer = (Customizer)gameObject.FindInParents(typeof(Customizer));
			
			if (customizer)
			{
				var customTransform = customizer.transform;
				
				if (customTransform)
				{
					targetRestPosition = customTransform.InverseTransformPoint(targetRestPosition);					
					targetRestRotation = targetRestRotation * Quaternion.Inverse(customTransform.rotation);
				}
			}
		}
	}

	void Start()
	{
		slots = GetComponent<CSlots>();

		// Falls back to the parent's slots; a missing slots component is only an error when no
		// bone name is set either.
		if (slots == null && transform.parent)
		{
			slots = transform.parent.GetComponent<CSlots>();
		}

		if (slots == null && boneName == string.Empty)
		{
			DebugEx.LogError("Attacher could not find slots: " + this.name, this);
		}	
	}

	void OnCustomized(Customizer c)
	{
		customizer = c;
		br = customizer ? (BoneRoot)customizer.GetComponentInChildren(typeof (BoneRoot)) : null;

		// A named bone is searched among all descendants, inactive ones included, and the first
		// name match is used.
		if (boneName != string.Empty)
		{
			boneFound = null;
			
			foreach (var t in customizer.GetComponentsInChildren<Transform>(true))
			{
				if (t.name == boneName)
				{
					boneFound = t;
					break;
				}
			}

			if (boneFound == null)
			{
				DebugEx.LogWarning("Attacher could not found this bone: " + boneName, this);
			}
		}

	}

	bool errorLogged;
	bool errorLoggedTarget;
	
	public void UpdateTransform()
	{
		if (customizer == null) return;
		
		// A named bone overrides slot-based placement, copying its world position and rotation but
		// not its scale.
		if (boneFound)
		{
			transform.position = boneFound.position;
			transform.rotation = boneFound.rotation;
		}
		else if (br && slots)
		{
			BoneRoot.BoneData bd = null;
			
			var charSlots = slots as CharSlots;

			if (charSlots)
			{
				// Slot priority: head, glasses, hair or hat pick the head bone, then right hand,
				// left hand, flag and lower body (hips), in that order.
				if (charSlots.head == SlotType.physic
						|| charSlots.glasses == SlotType.physic
						|| charSlots.hair == SlotType.physic
						|| charSlots.hat == SlotType.physic)
				{
					bd = br.head;
				}
				else if (charSlots.handRight == SlotType.physic)
				{
					bd = br.rightHand;
				}
				else if (charSlots.handLeft == SlotType.physic)
				{
					bd = br.leftHand;
				}
				else if (charSlots.flag == SlotType.physic)
				{
					bd = br.flag;
				}
				else if (charSlots.lowerBody == SlotType.physic)
				{
					bd = br.hips;
				}

				if (charSlots.head == SlotType.physic
						|| charSlots.glasses == SlotType.physic
						|| charSlots.hair == SlotType.physic
						|| charSlots.hat == SlotType.physic)
				{
					bd = br.head;
				}
				else if (charSlots.handRight == SlotType.physic)
				{
					bd = br.rightHand;
				}
				else if (charSlots.handLeft == SlotType.physic)
				{
					bd = br.leftHand;
				}
				else if (charSlots.flag == SlotType.physic)
				{
					bd = br.flag;
				}
				else if (charSlots.lowerBody == SlotType.physic)
				{
					bd = br.hips;
				}

				if (bd != null)
				{
					if (target)
					{
						// The deprecation error is logged once per component.
						if (!errorLoggedTarget)
						{
							errorLoggedTarget = true;
							DebugEx.LogError("Using deprecated Attacher mode on: " + name, this);
						}

						// Preserve the target's local orientation.
						Quaternion difference = targetRestRotation * bd.restRotationInv;
						target.rotation = bd.transform.rotation * difference;
						
						// Preserve the target's local distance from the bone.
						target.position = bd.transform.position + (target.rotation * (targetRestPosition - bd.restPosition));
						target.localScale = bd.Scale;
					}
					else
					{
						// Bone Position and Rotation include the bone's configured euler and
						// localPosition offsets.
						transform.position = bd.Position;
						transform.rotation = bd.Rotation;
						transform.localScale = bd.Scale;
					}
				}
				else if (!errorLogged)
				{
					DebugEx.LogError("Attacher could not find a BoneRoot for the current slots: " + name, this);
					errorLogged = true;
				}
			}
		}
	}
}
