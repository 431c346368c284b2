/*
 * Times the respawn of a prop after it is collected or killed. Either event starts a countdown in
 * world time. On the owning side, Update sets respawnTimeReached and raises Respawned once, on the
 * frame the flag turns true. The flag stays true until Restore clears it.
 */
using UnityEngine;

public class Respawn : BaseProp
{
	[Hint("Respawn Time", "How many seconds for the item to respawn. 0 means never.", "0:180:0.5")]
	public float respawnTime;

	protected float nextRespawnTime;

	[Condition("Respawn Time Reached", "Active when the respawn time has been reached")]
	public bool respawnTimeReached;

	public event RespawnHandler Respawned;

	protected override void Awake()
	{
		base.Awake();
		Collectable component = GetComponent<Collectable>();
		if ((bool)component)
		{
			component.Collected += OnCollected;
		}
		Hitable component2 = GetComponent<Hitable>();
		if ((bool)component2)
		{
			component2.Killed += OnKilled;
		}
		this.Respawned += OnRespawn;
	}

	private void Restore()
	{
		nextRespawnTime = 0f;
		respawnTimeReached = false;
	}

	private void Update()
	{
		if (isMine)
		{
			bool flag = respawnTimeReached;
			// A nextRespawnTime of 0 means no countdown has started. A respawnTime of 0 keeps the
			// flag false.
			respawnTimeReached = respawnTime > 0f && nextRespawnTime != 0f && Map.WorldTime >= nextRespawnTime;
			if (!flag && respawnTimeReached && this.Respawned != null)
			{
				this.Respawned();
			}
		}
	}

	private void OnCollected(bool collected, Collector collector)
	{
		if (collected)
		{
			StartRespawnCount();
		}
	}

	private void OnKilled()
	{
		StartRespawnCount();
	}

	public void StartRespawnCount()
	{
		// A countdown that is still pending is not restarted. Example: with respawnTime 10, a
		// collect at time 5 sets 15. A kill at time 8 leaves it at 15.
		if (!(nextRespawnTime >= Map.WorldTime))
		{
			nextRespawnTime = Map.WorldTime + respawnTime;
		}
	}

	private void OnRespawn()
	{
	}
}
