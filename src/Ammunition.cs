using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class AmmoData {
	
	public string name;
	public AmmoType ammoType;
	public int max;
	public int mutationCost;
	public Texture2D icon;
	
	GUIStyle style;
	public GUIStyle Style {
		get {
			// The style is built once from the icon; a later icon change is not picked up.
			if (style == null) {
				style = new GUIStyle(Skins.AtmoSkin.AmmoPickStyle);
				style.normal.background = icon;
			}
			return style;
		}
	}
	
}

public class MutationTable {
	
	/// <summary>
	/// Cost of one unit of each ammo type in mutation ammo; types not in the table cost 1.
	/// </summary>
	static Dictionary<AmmoType, int> toMutation = new Dictionary<AmmoType, int>();
	static int ToMutation(AmmoType t) {
		if (toMutation.ContainsKey(t)) return toMutation[t];
		return 1;
	}
	
	public static void UpdateMutationTable(AmmoData[] ammunition) {
		foreach (AmmoData ad in ammunition) {
			// A duplicate ammo type or a second Ammunition instance running Awake
			// again overwrites the earlier cost.
			toMutation[ad.ammoType] = ad.mutationCost;
		}
	}
	
	/// Anropas på en som har ammo type = T och returnerar hur mycket som skall ammo type = mutation
	public static int GetRequiredMutationAmmoFor(AmmoType t, int amount) {
		// For example cost 3 and amount 4 needs 12 mutation ammo.
		int res = amount * ToMutation(t);
		return res;
	}
	
	/// Anropas på en som har ammo type = mutation och returnerar hur många st hon beojats ..
	public static int ConvertMutationAmmoTo(AmmoType t, int amount) {
		// Integer division rounds down: 10 mutation ammo at cost 3 gives 3 units.
		int res = amount / ToMutation(t);
		return res;
	}
	
}

public class Ammunition : MonoBehaviour {
	
	public AmmoData[] ammunition;
	
	static Ammunition instance;
	
	
	public static AmmoData[] Datas {
		// Without an instance an empty array is returned, so GetMaxAmmo returns 0.
		get { return instance ? instance.ammunition : new AmmoData[0]; }
	}
	
	public static int GetMaxAmmo(AmmoType type) {
		foreach(AmmoData ad in Datas) {
			if( ad.ammoType == type ) return ad.max;
		}
		
		DebugEx.LogWarning("AmmoType is not a defined Ammunition: "+type);
		return 0;
	}
	
	void Awake() {
		if(instance) DebugEx.LogError("There's already an instance of Ammunition");
		instance = this;
		
		MutationTable.UpdateMutationTable(ammunition);
	}
	
}
