/*
 * Locates a character's key bones by name and keeps their rest poses so other components can
 * attach to them or bend them. Awake resolves every public BoneData field and array through
 * reflection. UpdateRotations blends spine and arm bones toward an aim rotation. Start samples a
 * reference pose and records the middle bone's offset for FixRotation to restore.
 */
using System;
using System.Reflection;
using UnityEngine;

[AddComponentMenu("Char/BoneRoot")]
public class BoneRoot : MainGender
{
	[System.Serializable]
	public class BoneData
	{
		public string name;
		public Vector3 euler;
		public Vector3 localPosition;

		[HideInInspector]
		public Transform transform;
		[HideInInspector]
		public Vector3 restPosition;
		[HideInInspector]
		public Quaternion restRotation;
		[HideInInspector]
		public Quaternion restRotationInv;
		[HideInInspector]
		public Vector3 restScale;
		public float weight = 1f;

		public Vector3 Position
		{
			get { return (transform ? transform.position : Vector3.zero) + Rotation * localPosition; }
		}

		public Quaternion Rotation
		{
			get { return transform ? transform.rotation * Quaternion.Euler(euler) : Quaternion.Euler(euler); }
		}
		
		public Vector3 Scale
		{
			get { return transform ? transform.lossyScale : Vector3.one; }
		}
		
		public Quaternion Euler
		{
			get { return Quaternion.Euler(euler); }
		}
	}

	public BoneData head;
	public BoneData leftHand;
	public BoneData rightHand;
	public BoneData hips;
	public BoneData flag;
	public BoneData[] spine;
	public BoneData[] rightArm;
	public Transform grabTransform;
	public AnimationClip clipInT; // this clip should sample just two keys 0 and xx at time 0
	public float height = 1.3f;
	public String middleBoneName = string.Empty;
	
	public Transform middleBone;

	public Quaternion fixRotation;

	void Awake()
	{
		if (DebugEx.Instance != null && DebugEx.Instance.debugSkipInitializations)
		{
			return;
		}

		// Reflection covers every public field, so a new BoneData or BoneData[] field is
		// initialised without further code.
		foreach (var field in this.GetType().GetFields())
		{
			if (field.FieldType == typeof (BoneData))
			{
				var obj = (BoneData)field.GetValue(this);
				UpdateBoneData(obj);
			}
			else if (field.FieldType == typeof (BoneData[]))
			{
				var objs = (BoneData[])field.GetValue(this);
				foreach (var obj in objs)
				{
					UpdateBoneData(obj);
				}
			}
		}
	}

	void UpdateBoneData(BoneData bd)
	{
		bd.transform = this.Find(bd.name);

		if (bd.transform == null)
		{
			DebugEx.LogWarning("BoneRoot transform not found: "+bd.name);
			return;
		}
		
		// Rest position and rotation are re-expressed relative to the customizer when one is
		// above, matching how Attacher stores its target rest pose.
		bd.restPosition = bd.transform.position;
		bd.restRotation = bd.transform.rotation;
		bd.restScale = bd.transform.lossyScale;

		var customizer = (Customizer)gameObject.FindInParents(typeof(Customizer));

		if (customizer)
		{
			var customTransform = customizer.transform;
			bd.restPosition = customTransform.InverseTransformPoint(bd.restPosition);					
			bd.restRotation = bd.restRotation * Quaternion.Inverse(customTransform.rotation);
		}

		bd.restRotationInv = Quaternion.Inverse(bd.restRotation);
		// restScale holds the reciprocal of the rest lossy scale, so a rest scale of 2 becomes
		// 0.5.
		bd.restScale.x = 1f / bd.restScale.x;
		bd.restScale.y = 1f / bd.restScale.y;
		bd.restScale.z = 1f / bd.restScale.z;
	}
	
	Transform Find(string name)
	{
		foreach (var transform in this.GetComponentsInChildren(typeof (Transform)))
		{
			if (transform.name == name)
			{
				return (Transform)transform;
			}
		}
		return null;
	}
	
	public void UpdateRotations(Quaternion target, bool arms)
	{
		if (DebugEx.Instance != null && DebugEx.Instance.debugSkipInitializations)
		{
			return;
		}

		UpdateRotations(spine, target);
		if (arms)
		{
			UpdateRotations(rightArm, target);
		}
	}
	
	public static void UpdateRotations(BoneData[] datas, Quaternion target)
	{
		if (DebugEx.Instance != null && DebugEx.Instance.debugSkipInitializations)
		{
			return;
		}

		for (int i = 0, imax = datas.Length; i < imax; ++i)
		{
			var bone = datas[i].transform;
			if (bone)
			{
				// Weight 1 snaps the bone to target times its euler offset, weight 0 leaves it as
				// is, and 0.5 moves it halfway.
				bone.rotation = Quaternion.Lerp(bone.rotation, target * datas[i].Euler, datas[i].weight);
			}
		}
	}

	public void Start()
	{
		if (clipInT)
		{
			// Sampling clipInT at time 0 puts the skeleton in its reference pose before the middle
			// bone offset is measured.
			gameObject.SampleAnimation(clipInT, 0.0f);
		}
		else if (DebugEx.AnimationAiming)
		{
			DebugEx.LogError("clipInT not defined", this);			
		}
		
		middleBone = GameObjectEx.FindInChildren(transform, middleBoneName);
		if (middleBone)
		{
			Quaternion invertRotation = Quaternion.Inverse(transform.rotation);
			// fixRotation is the middle bone's rotation relative to this root, so FixRotation
			// restores it whatever the root's current rotation.
			fixRotation = invertRotation * middleBone.rotation;
		}
		else
		{
			DebugEx.LogError("MiddleBone not found: " + middleBoneName, this);
		}
	}
	
	public void FixRotation()
	{
		if (middleBone)
		{
			middleBone.rotation = transform.rotation * fixRotation;
		}
	}
}
