/*
 * Tags prefabs with the game contexts that use them, stored as boolean fields of
 * ResourceUsageFlags. Every set operation walks all public fields by reflection, so each public
 * field must be a bool, and a new field is picked up by all operations at once. Exportable keeps
 * one such set per object, offers static presets for common contexts, and AutoSetUsageFlags
 * derives its set from components found under the object, merging in the flags of grouped prefabs.
 * FindInParents climbs the transform hierarchy to the nearest Exportable.
 */
using UnityEngine;
using System;
using System.Reflection;
using System.Linq;
using System.Text;

[Serializable]
public class ResourceUsageFlags {
	public bool design       = false; // Game use only
	public bool gui          = false; // Used in GUI
	public bool mainMenu     = false; // Used in the main menu
	public bool levelBrowser = false; // Used in the level browser
	public bool ingame       = false; // Used in a levels
	public bool cc           = false; // Used in the CC
	public bool quickCC      = false; // Used in the Quick CC
	public bool ranged       = false; // Used by ranged
	public bool basicMap   	 = false;

	public ResourceUsageFlags() {
	}
	/// <summary>
	/// Sets the named public field to true; a name matching no public field makes GetField return
	/// null, so SetValue throws.
	/// </summary>
	public ResourceUsageFlags(string fieldName) {
		FieldInfo fieldInfo = GetType().GetField(fieldName);
		fieldInfo.SetValue(this, true);
	}
	/// <summary>
	/// Same per name, e.g. {"gui","ingame"} yields a set with just those two fields true.
	/// </summary>
	public ResourceUsageFlags(string[] fieldNames) {
		foreach (var fieldName in fieldNames) {
			FieldInfo fieldInfo = GetType().GetField(fieldName);
			fieldInfo.SetValue(this, true);
		}
	}

	public ResourceUsageFlags(bool initialValueForAll) {
		SetAll(initialValueForAll);
	}

	/// <summary>
	/// True only when every field is false, as for a fresh set.
	/// </summary>
	public bool IsEmpty {
		get {
			foreach (var field in GetType().GetFields()) {
				var value = (bool)field.GetValue(this);
				if (value)
					return false;
			}
			return true;
		}
	}

	/// <summary>
	/// In-place union: a field becomes true if it is true on either side.
	/// </summary>
	public void Or(ResourceUsageFlags other) {
		foreach (var field in GetType().GetFields()) {
			field.SetValue(this, (bool)field.GetValue(this) | (bool)field.GetValue(other));
		}
	}

	/// <summary>
	/// In-place intersection: a field stays true only if both sides have it.
	/// </summary>
	public void And(ResourceUsageFlags other) {
		foreach (var field in GetType().GetFields()) {
			field.SetValue(this, (bool)field.GetValue(this) & (bool)field.GetValue(other));
		}
	}

	/// <summary>
	/// True if at least one field is set in both, e.g. INGAME and CC overlap on gui.
	/// </summary>
	public bool ContainsAny(ResourceUsageFlags other) {
		foreach (var field in GetType().GetFields()) {
			if ((bool)field.GetValue(this) && (bool)field.GetValue(other))
				return true;
		}
		return false;
	}

	/// <summary>
	/// True when every field set in other is also set here, so an empty other always passes; DESIGN
	/// contains GUI but not COMMON, which adds basicMap.
	/// </summary>
	public bool ContainsAll(ResourceUsageFlags other) {
		foreach (var field in GetType().GetFields()) {
			if ((bool)field.GetValue(other) && !((bool)field.GetValue(this)))
				return false;
		}
		return true;
	}

	public void SetAll(bool value) {
		foreach (var field in GetType().GetFields()) {
			field.SetValue(this, value);
		}
	}

	/// <summary>
	/// Clears each field set in other and leaves the rest untouched.
	/// </summary>
	public void RemoveFlags(ResourceUsageFlags other) {
		foreach (var field in GetType().GetFields()) {
			if (((bool)field.GetValue(other))) {
				field.SetValue(this, false);
			}
		}
	}

	/// <summary>
	/// Comma-separated field names in GetFields order; with onlyTrueValues false every field
	/// appears as name=True or name=False.
	/// </summary>
	public string ToString(bool onlyTrueValues) {
		var builder = new StringBuilder();
		var needsComma = false;
		foreach (var field in GetType().GetFields()) {
			var value = (bool)field.GetValue(this);
			if (!onlyTrueValues || value) {
				if (needsComma) {
					builder.Append(", ");
				}

				builder.Append(field.Name);

				if (!onlyTrueValues) {
					builder.Append("=");
					builder.Append(value.ToString());
				}

				needsComma = true;
			}
		}
		return builder.ToString();
	}

	/// <summary>
	/// Lists only the set flags, so an empty set gives an empty string.
	/// </summary>
	public override string ToString() {
		return ToString(true);
	}
}


[AddComponentMenu("Taldevio/Exportable")]
public class Exportable : MonoBehaviour {
	public bool iPad = false;
	/// <summary>
	/// Stays null until assigned or filled by AutoSetUsageFlags.
	/// </summary>
	public ResourceUsageFlags usageFlags = null;

	/// <summary>
	/// Shared static instances, so Or, And, SetAll or RemoveFlags applied to one of them change it
	/// for every user.
	/// </summary>
	public static ResourceUsageFlags ALL           = new ResourceUsageFlags(true );
	public static ResourceUsageFlags DESIGN        = new ResourceUsageFlags(new [] {"gui","design","ingame"} );
	public static ResourceUsageFlags GUI           = new ResourceUsageFlags("gui");
	public static ResourceUsageFlags COMMON        = new ResourceUsageFlags(new [] {"gui","basicMap"} );
	public static ResourceUsageFlags MAIN_MENU     = new ResourceUsageFlags(new [] {"gui","mainMenu"} );
	public static ResourceUsageFlags LEVEL_BROWSER = new ResourceUsageFlags(new [] {"gui","levelBrowser"} );
	public static ResourceUsageFlags INGAME        = new ResourceUsageFlags(new [] {"gui","ingame"} );
	public static ResourceUsageFlags CC            = new ResourceUsageFlags(new [] {"gui","cc"} );
	public static ResourceUsageFlags QUICK_CC      = new ResourceUsageFlags(new [] {"gui","quickCC"} );
	
	/// <summary>
	/// Rebuilds the flags from this object and all children, inactive ones included. Design is
	/// always set, so the result is never empty.
	/// </summary>
	[ContextMenu("AutoSetUsageFlags")]
	public void AutoSetUsageFlags() {
		if (usageFlags == null)
			usageFlags = new ResourceUsageFlags();
		usageFlags.design       = true;
		usageFlags.gui          = GetComponentsInChildren<ButtonsSounds>(true).Length != 0 || GetComponentsInChildren<Skin>(true).Length != 0;
		usageFlags.mainMenu     = GetComponentsInChildren<MainMenuSounds>(true).Length != 0;
		usageFlags.levelBrowser = GetComponentsInChildren<LevelBrowserSounds>(true).Length != 0;
		// In-game use follows from a p_ name prefix, any listed gameplay component in the
		// children, or a few fixed object names.
		usageFlags.ingame       = name.StartsWith("p_") || 
				                  GetComponentsInChildren<Enemy>         (true).Length != 0 ||
				                  GetComponentsInChildren<NetPlayer>     (true).Length != 0 ||
								  GetComponentsInChildren<IngameSounds>  (true).Length != 0 ||
								  GetComponentsInChildren<WeaponSounds>  (true).Length != 0 ||
						 	      GetComponentsInChildren<Team>          (true).Length != 0 ||
								  GetComponentsInChildren<Nick>          (true).Length != 0 ||
								  GetComponentsInChildren<CharacterBehaviour>(true).Length != 0 ||
								  GetComponentsInChildren<FlagTeam>      (true).Length != 0 ||
								  GetComponentsInChildren<Lock>          (true).Length != 0 ||
								  GetComponentsInChildren<BoneRoot>      (true).Length != 0 ||
								  GetComponentsInChildren<CharAnimation> (true).Length != 0 ||
								  name == "laser_blue" ||
								  name == "myBomb" ||
								  name == "shadow" ||
								  name == "e_crow_egg" ||
								  name == "e_muka_shaman_projectile";
		usageFlags.cc           = GetComponentsInChildren<CResource>   (true).Length != 0;
		// Checks only this object, not its children: a BoneRoot here, or a PrefabGroup whose name
		// starts with one of the listed prefixes.
		usageFlags.quickCC      = GetComponent<BoneRoot>() ||
							      (GetComponent<PrefabGroup>() && 
							       (name.StartsWith("pg_ci_adventure") ||
							        name.StartsWith("pg_ci_face") ||
							        name.StartsWith("pg_ci_skin") ||
							        name.StartsWith("pg_ci_hairs")));
		usageFlags.ranged       = GetComponentsInChildren<Ranged>(true).Length != 0;
		
		// Ranged objects also count as in-game.
		usageFlags.ingame 		|= usageFlags.ranged;
		
		var cResource = GetComponent<CResource>();
		if (cResource != null && cResource.forceOwned) {
			usageFlags.quickCC = true;
		}
		
		// Members' flags are read as stored, not recomputed, so the merge reflects them only if
		// they were set first.
		var prefabGroup = GetComponent<PrefabGroup>();
		if (prefabGroup != null) {
			foreach (var prefab in prefabGroup.prefabs) {
				var exportable = prefab.GetComponent<Exportable>();
				if (exportable) {
					usageFlags.Or(exportable.usageFlags);
				}
			}
		}
	}

	/// <summary>
	/// Returns the Exportable on go or on its nearest ancestor, or null if none exists up to the
	/// root.
	/// </summary>
	public static Exportable FindInParents(GameObject go) {
	    for(var t = go.transform; t; t = t.parent) {
			var exportable = (Exportable)t.GetComponent(typeof(Exportable));
			if (exportable) {
				return exportable;
			}
		}
		return null;
	}
}
