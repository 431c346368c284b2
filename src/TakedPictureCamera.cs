/*
 * Stores a camera placement and converts it to and from an eight-field '#'-separated string, with
 * FieldBase converting each field. Parse returns a struct with validValues false, rather than
 * throwing, when the field count is wrong or a numeric field fails.
 */
using System;
using UnityEngine;

public struct TakedPictureCamera {
	public Quaternion rotation;
	public Vector3 gridNormal;
	public Vector3 targetPosition;
	public float angleX;
	public float angleY;
	public float distance;
	public int floor;
	public bool validValues;


	public TakedPictureCamera(TakedPictureCamera toCopyValue) {
		rotation = toCopyValue.rotation;
		gridNormal = toCopyValue.gridNormal;
		targetPosition = toCopyValue.targetPosition;
		angleX = toCopyValue.angleX;
		angleY = toCopyValue.angleY;
		distance = toCopyValue.distance;
		floor = toCopyValue.floor;
		validValues = toCopyValue.validValues;
	}

	public override string ToString() {
		string trans = string.Empty;
		trans += FieldBase.ToStringQuaternion(rotation);
		trans += '#';
		trans += FieldBase.ToStringVector3(gridNormal);
		trans += '#';
		trans += FieldBase.ToStringVector3(targetPosition);
		trans += '#';
		// Angles and distance are rounded before writing, so an angle of 36.6 reads back from the
		// string as 37.
		trans += FieldBase.ToStringFloat( Mathf.Round(angleX));
		trans += '#';
		trans += FieldBase.ToStringFloat( Mathf.Round(angleY));
		trans += '#';
		trans += FieldBase.ToStringFloat( Mathf.Round(distance));
		trans += '#';
		trans += FieldBase.ToStringInt(floor);
		trans += '#';
		// bool.ToString writes True or False, the exact text Parse compares against.
		trans += validValues.ToString();

		return trans;
	}

	public static TakedPictureCamera Parse(string value) {
		TakedPictureCamera tpc = new TakedPictureCamera();
		string[] vals = value.Split('#');
		// Any field count other than eight gives a default struct with validValues false.
		if(vals.Length != 8) {
			DebugEx.LogWarning("There was an error when parsing TakedPictureCamera Data, the map may be old.");
			tpc.validValues = false;
			return tpc;
		}
		int index = 0;
		// Rotation and vectors are parsed without a success check; only the numeric fields below
		// can stop parsing early.
		tpc.rotation = FieldBase.ParseQuaternion(vals[index]);
		tpc.gridNormal = FieldBase.ParseVector3(vals[++index]);
		tpc.targetPosition = FieldBase.ParseVector3(vals[++index]);

		float d;
		if(FieldBase.TryParseFloat(vals[++index], out d))
			tpc.angleX = d;
		else {
			DebugEx.LogError("TakedPictureCamera: error parsing X"); tpc.validValues = false; return tpc;
		}
		if(FieldBase.TryParseFloat(vals[++index], out d))
			tpc.angleY = d;
		else {
			DebugEx.LogError("TakedPictureCamera: error parsing Y"); tpc.validValues = false; return tpc;
		}
		if(FieldBase.TryParseFloat(vals[++index], out d))
			tpc.distance = d;
		else {
			DebugEx.LogError("TakedPictureCamera: error parsing distance"); tpc.validValues = false; return tpc;
		}

		int i;
		if(FieldBase.TryParseInt(vals[++index], out i))
			tpc.floor = i;
		else {
			DebugEx.LogError("TakedPictureCamera: error parsing floor"); tpc.validValues = false; return tpc;
		}
		
		// Only the exact text True sets the flag; anything else leaves it false.
		tpc.validValues = vals[++index] == "True";

		return tpc;
	}
}
