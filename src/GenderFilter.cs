/*
 * Records which genders a character item suits, through bool fields tagged with the Gender
 * attribute, and checks an item against the main filter, one with a BoneRoot found from it.
 * GenderValues and GenderNames both walk GetFields, so their entries line up by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class Gender : Attribute
{
	public string name;

	public Gender(string p_name)
	{
		name = p_name;
	}
}

[AddComponentMenu("Char/Gender Filter")]
public class GenderFilter : MonoBehaviour
{
	[Gender ("Male")]
	public bool genderMale = true;

	[Gender ("Female")]
	public bool genderFemale = true;

	public Texture2D customIcon = null;

	public bool IsMainGender
	{
		get
		{
			// True when ComponentEx.FindInParents finds a BoneRoot starting from this object.
			return ComponentEx.FindInParents(gameObject, typeof(BoneRoot)) != null;
		}
	}

	public bool[] GenderValues
	{
		get
		{
			List<bool> genderValues = new List<bool>();
			foreach (System.Reflection.FieldInfo fld in GetType().GetFields())
			{
				if (fld.IsDefined (typeof(Gender), true))
				{
					genderValues.Add ((bool)fld.GetValue (this));
				}
			}
			return genderValues.ToArray ();
		}
	}

	public string[] GenderNames
	{
		get
		{
			List<string> genderNames = new List<string>();
			foreach (System.Reflection.FieldInfo fld in GetType().GetFields())
			{
				foreach (Gender g in fld.GetCustomAttributes(typeof(Gender), false))
				{
					genderNames.Add (g.name);
				}
			}
			return genderNames.ToArray ();
		}
	}

	public bool Matches(GenderFilter mainGenderFilter)
	{
		// A main filter never matches anything itself.
		if (IsMainGender)
			return false;

		if (mainGenderFilter == null)
		{
			DebugEx.LogWarning("Trying to compare a GenderFilter with null", this);
			return false;
		}

		if (!mainGenderFilter.IsMainGender)
		{
			DebugEx.LogWarning("Trying to compare a GenderFilter with a non-main-gender GenderFilter", this);
			return false;
		}

		var genderValues = GenderValues;
		var mainGenderValues = mainGenderFilter.GenderValues;

		// Different counts of tagged fields mean the arrays can't be compared position by
		// position.
		if (genderValues.Length != mainGenderValues.Length)
		{
			return false;
		}

		// Every gender enabled on the main filter must be enabled here; extra ones here are
		// allowed. Main {true, false} matches {true, true} but not {false, true}.
		for (int i = 0; i < genderValues.Length; ++i)
		{
			if (mainGenderValues[i] && !genderValues[i])
			{
				return false;
			}
		}

		return true;
	}
}
