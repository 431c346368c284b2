/*
 * Represents a placeable resource by its name plus a set of field values read from its prefab's
 * BaseProp components, and converts it to and from a text form: the name, then '@', then fields
 * separated by ':'. The prefab is loaded lazily through AtmoResources. Properties parsed from text
 * wait in propertiesToParse until the prefab is available, and are then merged into the field list
 * by the next GetProperties or CheckReady call. Apply writes each field back onto a GameObject's
 * BaseProp components. The music and skybox subclasses add cached, sorted lists of eligible
 * resource names, and Parse variants that return null when the prefab can't be loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class BPInstance
{
	string resourceName;
	GameObject prefab;
	/// <summary>
	/// Field values for this instance; null until filled from the prefab, or from the GameObject
	/// passed to the constructor.
	/// </summary>
	FieldValue[] properties;
	/// <summary>
	/// Raw entries from ParseProperties, held until a prefab exists and set back to null once they
	/// are applied.
	/// </summary>
	string[] propertiesToParse;

	public BPInstance(string resourceName)
	{
		this.resourceName = resourceName;
	}
	public BPInstance(GameObject go)
	{
		this.resourceName = AtmoResources.GetResourceName(go);
		this.properties = BaseProp.GetAllFieldValues(go, true);
	}

	/// <summary>
	/// Loads the prefab on first access and caches it; while it stays null, every access tries the
	/// load again.
	/// </summary>
	public GameObject Prefab
	{
		get
		{
			if (prefab == null)
			{
				prefab = AtmoResources.Get(resourceName);
			}
			return prefab;
		}
	}

	public string Name
	{
		get
		{
			return resourceName;
		}
	}

	/// <summary>
	/// Depending on the flag, returns null or an empty array when the prefab can't be loaded;
	/// otherwise reads the field values from the prefab once, then overlays any pending parsed
	/// entries.
	/// </summary>
	public FieldValue[] GetProperties(bool returnNullIfResourceUnavailable)
	{
		GameObject prefab = Prefab;
		if (prefab == null)
		{
			if (returnNullIfResourceUnavailable)
			{
				return null;
			}
			else
			{
				DebugEx.LogWarning(string.Concat("Trying to get properties from a BPInstance with null prefab: ", resourceName));
				return new FieldValue[0];
			}
		}
		if (properties == null)
		{
			properties = BaseProp.GetAllFieldValues(prefab, true);
		}

		ApplyPropertiesToSet();

		return properties;
	}

	public bool CheckReady()
	{
		if (Prefab == null)
		{
			// Requests the resource again and reports not ready, so callers keep polling until
			// Prefab loads.
			AtmoResources.Get(resourceName, 100, true, "BPInstance");
			return false;
		}
		else
		{
			ApplyPropertiesToSet();
			return true;
		}
	}

	private void ApplyPropertiesToSet()
	{
		if (propertiesToParse != null)
		{
			string[] temp = propertiesToParse;
			// Cleared before GetProperties is called, because GetProperties calls back into this
			// method; without the clear the two would recurse forever.
			propertiesToParse = null;
			
			FieldValue[] props = GetProperties(false);
			foreach (string nameAndValue in temp)
			{
				for (int i = 0, len = props.Length; i < len; i++)
				{
					// Each pending entry replaces every field whose member name it starts with as
					// a whole word.
					if (props[i] != null && StartsWithMember(nameAndValue, props[i].memberInfo.Name))
					{
						// Prefixes the reflected type's name so FieldBase.Parse receives 'Type.'
						// followed by the entry; a null result still replaces the field, leaving a
						// null slot.
						string toParse = props[i].memberInfo.ReflectedType.Name + '.' + nameAndValue;
						FieldValue fv = (FieldValue)FieldBase.Parse(toParse);
						if (fv == null)
						{
							DebugEx.LogWarning("BaseProp: FieldBase.Parse returned null for: " + toParse);
						}
						props[i] = fv;
					}
				}
			}
		}
	}

	/// <summary>
	/// True when memberName is a prefix of nameAndValue that ends at a character which can't be
	/// part of a name: member 'fog' matches the entry 'fog' but not 'fogDensity', because the next
	/// character 'D' is a letter.
	/// </summary>
	private static bool StartsWithMember(string nameAndValue, string memberName)
	{
		if (!nameAndValue.StartsWith(memberName, StringComparison.Ordinal))
		{
			return false;
		}
		if (nameAndValue.Length == memberName.Length)
		{
			return true;
		}
		char next = nameAndValue[memberName.Length];
		return !char.IsLetterOrDigit(next) && next != '_';
	}

	public override string ToString() 
	{	
		// Produces 'name@field:field:', writing each non-null field with its own ToString followed
		// by ':'; Parse reads this form back.
		string result = Name + '@';

		foreach (FieldValue field in GetProperties(false))
		{
			if (field != null)
			{
				result += ((FieldValue)field).ToString() + ':';
			}
		}
		
		return result;
	}

	/// <summary>
	/// The copy builds its field list from the prefab of the same name, then takes this instance's
	/// values index by index.
	/// </summary>
	public BPInstance Copy()
	{
		BPInstance copy = new BPInstance(Name);
		for (int i = 0; i < GetProperties(false).Length; i++)
		{
			copy.GetProperties(false)[i].value = GetProperties(false)[i].value;
		}
		return copy;
	}

	/// <summary>
	/// Sets only the first field whose Name equals fieldName; when nothing matches, all fields stay
	/// unchanged.
	/// </summary>
	public static void SetValue(BPInstance bpi, string fieldName, object value)
	{
		foreach (FieldValue field in bpi.GetProperties(false))
		{
			if (field.Name == fieldName)
			{
				field.value = value;
				break;
			}
		}
	}
	
	public void ParseProperties(string[] parsed)
	{
		// Splits the part after '@' on ':', dropping empty pieces such as the trailing one that
		// ToString leaves; with no part after '@', nothing is pending.
		propertiesToParse = parsed.Length > 1 ? parsed[1].Split(new char[]{':'}, StringSplitOptions.RemoveEmptyEntries) : null;
	}

	public static BPInstance Parse(string toParse) 
	{
		string[] splitted = toParse.Split(new char[]{'@'}, StringSplitOptions.RemoveEmptyEntries);
		BPInstance result = new BPInstance(splitted[0]);		
		result.ParseProperties(splitted);

		return result;
	}

	public void Apply(GameObject go)
	{
		if (go == null)
		{
			return;
		}
		foreach (FieldValue fieldValue in GetProperties(false))
		{
			if (fieldValue == null)
			{
				continue;
			}
			bool applied = false;
			// Offers the field's text to each BaseProp under go, inactive ones included, and stops
			// at the first whose Parse accepts it.
			foreach (BaseProp p in go.GetComponentsInChildren(typeof(BaseProp), true))
			{
				if (p == null)
				{
					continue;
				}
				applied |= p.Parse(fieldValue.ToString());
				if (applied)
				{
					break;
				}
			}
			
			if (!applied)
	        {
	            DebugEx.LogWarning("Couldn't parse FieldValue: " + fieldValue.ToString());
	        }
		}
	}

	public static string[] GetResourcesList()
	{
		return new string[]{};		// Just make this not abstract so I don't have to override GetResourcesList in ALL BPIs subclasses.
	}
}


public class BPIAmbient : BPInstance
{
	public BPIAmbient(string resourceName) : base(resourceName)
	{ }
	public BPIAmbient(GameObject go) : base(go)
	{ }
}


public class BPIMusic : BPIAmbient
{
	public BPIMusic(string resourceName) : base(resourceName)
	{ }
	public BPIMusic(GameObject go) : base(go)
	{ }

	private static string[] resourceList = null;
	/// <summary>
	/// Built on the first call and cached in a static field: keeps only loadable resources with a
	/// MusicItem somewhere under them and a visible MapItem on the root, sorted by
	/// Design.ResourceComparison.
	/// </summary>
	public static new string[] GetResourcesList()
	{
		if (resourceList == null)
		{
			string[] possibleResourcesNames = AtmoResources.GetResourcesNames();
			List<string> listOnlyWithCorrectResources = new List<string>();
			foreach (string resourceName in possibleResourcesNames)
			{
				GameObject resource = AtmoResources.Get(resourceName);
				if (resource)
				{
					if (resource.GetComponentsInChildren<MusicItem>(true).Length == 0)
					{
						continue;
					}
					MapItem mapItem = resource.GetComponent<MapItem>();
					if (mapItem == null)
					{
						DebugEx.LogWarning("MapItem wasn't found on skybox resource.");
					}
					else if (mapItem.Visible)
					{
						listOnlyWithCorrectResources.Add(resource.name);
					}
				}
			}
			resourceList = listOnlyWithCorrectResources.ToArray();
			Array.Sort(resourceList, Design.ResourceComparison);
		}
		return resourceList;
	}


	public new static BPIMusic Parse(string toParse)
	{
		string[] splitted = toParse.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
		BPIMusic result = new BPIMusic(splitted[0]);
		// Unlike the base Parse, returns null when the prefab can't be loaded, so no pending
		// properties are kept for it.
		if (result.Prefab == null)
		{
			DebugEx.LogWarning("Prefab is null. Trying to parse: " + splitted[0]);
			return null;
		}
		result.ParseProperties(splitted);

		return result;
	}
}

public class BPISkybox : BPIAmbient
{
	public BPISkybox(string resourceName) : base(resourceName)
	{ }
	public BPISkybox(GameObject go) : base(go)
	{ }
	
	private static string[] resourceList = null;
	/// <summary>
	/// Uses the same filter, cache and sort as the music list, but requires SkyboxItem components
	/// instead.
	/// </summary>
	public static new string[] GetResourcesList()
	{
		if (resourceList == null)
		{
			string[] possibleResourcesNames = AtmoResources.GetResourcesNames();
			List<string> resourcesWithMapItems = new List<string>();
			foreach (string resourceName in possibleResourcesNames)
			{
				GameObject resource = AtmoResources.Get(resourceName);
				if (resource)
				{
					if (resource.GetComponentsInChildren<SkyboxItem>(true).Length == 0)
					{
						continue;
					}

					MapItem mapItem = resource.GetComponent<MapItem>();
					if (mapItem == null)
					{
						DebugEx.LogWarning("MapItem wasn't found on skybox resource.");
					}
					else if (mapItem.Visible)
					{
						resourcesWithMapItems.Add(resource.name);
					}
				}
			}
			resourceList = resourcesWithMapItems.ToArray();
			Array.Sort(resourceList, Design.ResourceComparison);
		}
		return resourceList;
	}

	public new static BPISkybox Parse(string toParse)
	{
		string[] splitted = toParse.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
		BPISkybox result = new BPISkybox(splitted[0]);
		if (result.Prefab == null)
		{
			DebugEx.LogWarning("Prefab is null. Trying to parse: " + splitted[0]);
			return null;
		}
		result.ParseProperties(splitted);

		return result;
	}
}
