/*
 * Shows or hides a character part depending on whether its flags are compatible with the
 * customizer's main filter of the same kind. Subclasses declare bool fields marked with CAFilter
 * and say how to get the main filter. OnPreCustomized compares the two and sets the object active
 * or inactive.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[AddComponentMenu("Char/Char Filter")]
public class CFilter : MonoBehaviour
{
	public bool isMainFilter;

	public virtual CFilter GetMainFilterFromCustomizer(Customizer c)
	{
		return null;
	}

	public virtual bool GetDefaultFilterValue()
	{
		return false;
	}

	public bool[] Values
	{
		get
		{
			var list = new List<bool>();
			foreach (FieldInfo field in GetType().GetFields())
			{
				if (field.IsDefined(typeof(CAFilter), true))
				{
					list.Add((bool)field.GetValue(this));
				}
			}
			return list.ToArray();
		}
	}

	public string[] Names
	{
		get
		{
			var list = new List<string>();
			foreach (FieldInfo field in GetType().GetFields())
			{
				foreach (CAFilter ca in field.GetCustomAttributes(typeof(CAFilter), false))
				{
					list.Add(ca.name);
				}
			}
			return list.ToArray();
		}
	}

	/// <summary>
	/// Every flag set on the main filter must also be set here: main [Normal off, Medium on, Long
	/// off] matches [on, on, off] but not [on, off, off]. A main filter never matches, and with no
	/// main filter the subclass default decides.
	/// </summary>
	public bool Matches(CFilter filter)
	{
		if (isMainFilter) return false;

		if (filter == null)
		{
			return GetDefaultFilterValue();
		}
		
		if (!filter.isMainFilter)
		{
			DebugEx.LogWarning("Trying to compare a CharFilter with a non-main-filter", this);
			return false;
		}

		var values = Values;
		var filterValues = filter.Values;
		if (values.Length != filterValues.Length)
		{
			return false;
		}

		for (var i=0; i<values.Length; i++)
		{
			if (filterValues[i] && !values[i])
			{
				return false;
			}
		}
		return true;
	}

	void OnPreCustomized(Customizer c)
	{
		if (isMainFilter) return;

		var mainFilter = GetMainFilterFromCustomizer(c);
		if (mainFilter == null)
		{
			var item = gameObject.FindInParents<CharItem>();
			DebugEx.LogWarning("mainFilter is null: in game object: " + this.name + " in item: " + (item != null ? item.name : string.Empty), this);
		}

		// The main filter itself always stays active.
		var active = this == mainFilter || Matches(mainFilter);

		GameObjectEx.SetActiveRecursively(gameObject, active);
	}
}
