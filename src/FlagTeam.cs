/*
 * Team flag for capture-the-flag. The owning instance (isMine) runs the rules, tracks the carrier
 * and rest position, and streams both to other peers, which only apply the received position in
 * Update. Pickup goes through the Collectable's Filter, which refuses the flag to its own team but
 * uses that touch to score a carried enemy flag or return a dropped one; OnCollected then records
 * the enemy carrier. The static teamFlags list gathers the owned team flags so a capture at one
 * flag's start point can find the flag the player carries.
 */
using UnityEngine;
using System.Collections.Generic;

public class FlagTeam : Flag 
{
	public string team;

	/// <summary>
	/// Last CanBeVisible result, so the map item's visibility is refreshed only when it changes.
	/// </summary>
	bool lastCanBeVisible = false;
	
	/// <summary>
	/// Shared by all team flags; filled from Update on the owning side and emptied in Restore.
	/// </summary>
	public static List<FlagTeam> teamFlags;
	
	public override bool CanBeVisible()
	{
		return base.CanBeVisible() && !Taken;
	}
	
	protected override void Restore ()
	{
		base.Restore ();
		// Only the owner resets carrier state; other peers receive the start position through
		// serialization.
		if(isMine)
		{
			if(teamFlags != null)
			{
				teamFlags.Clear();
				teamFlags = null;
			}
			position = startPosition;
			carrier = null;
			hadCarrier = false;
		}
	}
	
	void OnDisable()
	{
		if(collectable)
		{
			// Unhooks the handlers added in Awake so a disabled flag no longer filters or receives
			// pickups.
			collectable.Filter -= CollectFilter;
			collectable.Collected -= OnCollected;
		}

		if(isMine && teamFlags != null && teamFlags.Contains(this))
		{
			teamFlags.Remove(this);
		}	
	}

	[HintPrivate] public string ciResourceName;
	
	/// <summary>
	/// Seconds a dropped flag waits before Update returns it to its start position.
	/// </summary>
	const float FLAG_RESPAWN_TIME = 10.0f;

	NetInstance carrier = null;

	Vector3 lastCarrierPosition;

	/// <summary>
	/// Where the flag should sit; OnCollected sets it to Vector3.zero while the flag is carried.
	/// </summary>
	Vector3 position = Vector3.zero;

	Vector3 startPosition;

	float droppedTime;

	Collectable collectable;

	/// <summary>
	/// Time.time of the pickup; Update starts checking the carrier's equipment once more than 5
	/// seconds have passed since it.
	/// </summary>
	float lastSafetyCheckTime;

	/// <summary>
	/// Whether the previous UpdateCarrier saw a carrier; a change from true to a null carrier is
	/// how a drop is detected.
	/// </summary>
	bool hadCarrier = false;
	
	protected override void Awake()
	{
		base.Awake();
		Net.EnsureObserverdByReliable(this);

		collectable = GetComponent<Collectable>();
		if(collectable)
		{
			collectable.Filter += CollectFilter;
			collectable.Collected += OnCollected;
		}else
		{
			DebugEx.LogWarning("FlagTeam should have a Collectable component.", this);
		}
	}
	
	public override void OnInstantiate(bool mine)
	{
		base.OnInstantiate(mine);
		
		// The rest position is captured here and copied to position, which Update writes to the
		// transform every frame.
		startPosition = transform.position;
		position = startPosition;
	}
	
	public bool Taken
	{
		get{ return carrier != null; }
	}
	
	/// <summary>
	/// Returns true only for an alive, team-assigned player of another team who can equip the flag
	/// item once the rulebook is ready. A same-team touch never returns true but acts: at the start
	/// point it scores any flag this player carries, and away from it, it sends the flag home.
	/// </summary>
	bool CollectFilter(Collector collector)
	{
		if(!CanBeVisible()) return false;
		
		if(gameObject == null)
		{
			DebugEx.LogError("FlagTeam has been destroyed but CollectFilter is still reported.", this);
			return false;
		}
		Afiliable af = collector.GetComponent<Afiliable>();
		NetInstance ni = NetInstance.FindInParents(collector.gameObject);
		// ni is checked for null before it is dereferenced.
		if(!af || !ni || af.TeamId == NetworkViewIDEx.unassigned)
			return false;
		Customizer customizer = ni.GetComponentInChildren<Customizer>();
		Hitable h = ni.GetComponent<Hitable>();
		if(h != null && !h.Alive)
			return false;
		if(team != af.TeamName)
		{
			if(!Rulebook.IsReady)
				return false;
			if(customizer == null || !customizer.CanEquip(ciResourceName))
				return false;
			return true;
		}else
		{
			if(IsAtStartPoint)
			{
				if(customizer && teamFlags != null)
				{
					foreach(FlagTeam ft in teamFlags)
					{
						if(ft == null)
							continue;
						// A capture needs the toucher to be the recorded carrier and to still have
						// that flag's item equipped.
						if(ft.carrier == ni && customizer.IsEquipped(ft.ciResourceName))
						{
							if(ft.isMine)
							{
								// flag has been captured
								string n = Team.GetTeamColorString(ft.team)+ft.team+"^^";
								Chat.SendMessage(string.Empty, n+" flag has been captured!");
								ft.position = startPosition;
								ft.carrier = null;
								ft.hadCarrier = false;
								ft.collectable.Restore();
								Net.BroadcastRemoteMessage(ni, "Unequip", ft.ciResourceName, false);
								NetPlayer player = NetPlayer.Find(ni);
								if(player)
								{
									NetEvent.Send(NetEventType.flag_captured, player);
									player.AddFlagCaptured(1);
								}
							}else
							{
								DebugEx.LogWarning("All flags should belong to server.", ft);
							}
						}
					}
				}
				return false;
			}else
			{
				NetPlayer player = NetPlayer.Find(ni);
				NetEvent.Send(NetEventType.flag_recovered, player);
				// Touching your own dropped flag returns it home; Update moves the transform there
				// on the next frame.
				position = startPosition;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Unity's Vector3 == compares within a small tolerance, so the flag counts as home once Update
	/// has written startPosition to the transform.
	/// </summary>
	public bool IsAtStartPoint
	{
		get{ return transform.position == startPosition; }
	}
	
	/// <summary>
	/// Acts on the owner only, for a real collection more than one second into map time. It
	/// rechecks the collector's team and ability to equip, then records the carrier, its centre as
	/// the last known position and a zero rest position. Finally it announces the pickup in chat
	/// and as a network event.
	/// </summary>
	void OnCollected(bool collected, Collector collector)
	{
		if(gameObject == null)
		{
			DebugEx.LogError("FlagTeam has been destroyed but OnCollected is still reported.", this);
			return;
		}
		if(!collected || !isMine || !collector)
			return;

		if(Map.WorldTime < 1.0f)
			return;

		Afiliable af = collector.GetComponent<Afiliable>();

		NetInstance ni = NetInstance.FindInParents(collector.gameObject);
		Customizer customizer = ni.GetComponentInChildren<Customizer>();
		if(!af || !ni || af.TeamId == NetworkViewIDEx.unassigned)
		{
			DebugEx.LogError("Flag has been collected but it shouldn't (1) Collector: "+collector.name, collector);
			return;
		}
		if(!customizer || !customizer.CanEquip(ciResourceName))
		{
			DebugEx.LogError("Flag has been collected but it shouldn't (2) Collector: "+collector.name, collector);
			return;
		}
		carrier = ni;
		lastSafetyCheckTime = Time.time;
		lastCarrierPosition = ni.gameObject.Center();

		position = Vector3.zero;
				
		NetPlayer np = NetPlayer.Find(ni);
		string c = Team.GetTeamColorString(team)+team.ToString()+"^^";
		if(np)
		{
			string nc = np.Nick;
			if(np.Team)
				nc = Team.GetTeamColorString(np.Team.teamName)+np.Nick+"^^";
			Chat.SendMessage(string.Empty, nc+" has the "+c+" team flag!");
			
			NetEvent.Send(NetEventType.flag_taken, np);
		}else
		{
			Chat.SendMessage(string.Empty, "Something has the "+c+" team flag!");
			DebugEx.LogWarning("Flag taken by no NetPlayer.", this);
		}
	}
	
	/// <summary>
	/// UpdateCarrier runs first so a drop is turned into a rest position before it is sent; carrier
	/// and the three position components must be serialized in the same order on send and receive.
	/// </summary>
	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		UpdateCarrier();
		stream.Serialize(ref carrier);
		stream.Serialize(ref position.x);
		stream.Serialize(ref position.y);
		stream.Serialize(ref position.z);
	}
	
	/// <summary>
	/// Called from both serialization and Update; hadCarrier is refreshed at the end, so a drop is
	/// handled once, by whichever call first sees the carrier become null.
	/// </summary>
	void UpdateCarrier()
	{
		if(isMine && hadCarrier && carrier == null)
		{
			// Flag has been dropped (due to charactres death).
			position = lastCarrierPosition;
			if(Map.IsOutOfBounds(lastCarrierPosition))
			{
				// Doesn't respawn if dropped in a bottomless area
				droppedTime = 0.0f;
			}else
			{
				droppedTime = Time.time;
			}
			collectable.Restore();
		}
		hadCarrier = carrier != null;
	}
	
	protected override void Update()
	{
		if(isMine)
		{
			// The list is created on one frame, and this flag is added on a later one.
			if(teamFlags == null)
			{
				teamFlags = new List<FlagTeam>();
			}else if(!teamFlags.Contains(this))
				teamFlags.Add(this);
			
			// Logic gets called once on the server
			UpdateCarrier();
			if(carrier)
			{
				Hitable playerBase = carrier.GetComponent<Hitable>();
				bool isAlive = playerBase == null || playerBase.Alive;
				
				lastCarrierPosition = carrier.gameObject.Center();
				
				// After 5 seconds from pickup, or at once if the carrier died, the carrier must
				// still have the item equipped or it loses the flag; clearing carrier makes the
				// next UpdateCarrier treat this as a drop at lastCarrierPosition.
				if(Time.time - lastSafetyCheckTime > 5.0f || !isAlive)
				{
					// iOS devices sometimes loose track of their inventory items,
					// and go on a never ending loop of "pick & unequip"
					Customizer c = carrier.GetComponent<Customizer>();
					if(c == null || !c.IsEquipped(ciResourceName) || !isAlive)
					{
						Net.BroadcastRemoteMessage(carrier.gameObject, "Unequip", ciResourceName, false);
						carrier = null;
					}
				}
			}else
			{
				// Sets the flag to it's initial position after some time.
				if(Time.time - droppedTime > FLAG_RESPAWN_TIME)
				{
					position = startPosition;
				}
			}
		}
		
		// Every peer applies position each frame; on non-owners it is the value last received over
		// the network.
		transform.position = position;
		
		bool cbv = CanBeVisible();
		if(cbv != lastCanBeVisible)
			MapItem.UpdateVisibility(gameObject);
		lastCanBeVisible = cbv;
	}
	
	void OnVisibilityUpdated(Renderer r)
	{
		// Lights stay on while the renderer is enabled or the flag is carried, and drop to zero
		// intensity otherwise.
		bool value = r.enabled || Taken;
		LightEffect[] les = GetComponentsInChildren<LightEffect>(true);
		foreach(LightEffect le in les)
			le.intensity = value ? 1.0f : 0.0f;
	}
}
