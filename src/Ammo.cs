/*
 * Adds an ammo entry to the data its Collectable gathers on collection, so the pickup reports
 * which ammo type it gives and how much.
 */
using UnityEngine;

[AddComponentMenu("Atmo/Ammo")]
[RequireComponent(typeof(Collectable))]
public class Ammo : BaseProp
{
	public AmmoType ammoType;
	public bool showProperties = true;
	public override bool ShowProperties()
	{
		return showProperties || Game.DevMode;
	}

	[Hint("Ammo Amount", "How many ammo this items gives.", "1:999:1")]
	public int ammoAmount = 1;

	protected override void Awake()
	{
		base.Awake();

		Collectable collectable = GetComponent<Collectable>();
		collectable.DataCollector += OnDataCollect;
	}

	void OnDataCollect(System.Collections.Generic.List<string> stringValues)
	{
		// The type is sent as its integer value; type 2 with amount 5 yields "ammo=2=5".
		stringValues.Add("ammo" + '=' + (int)ammoType + '=' + ammoAmount);
	}
}
