/*
 * Adds ammunition, reloading and shot pacing to Weapon for ranged weapons. When
 * DebugEx.ReloadAndClips is set, ammo sits in a clip. That clip is stored on the owning NetPlayer
 * as a user variable, or in a local counter when usePlayerAmmo is false, and Reload refills it
 * from the player's stock. Otherwise shots draw straight from the stock. Reload starts
 * reloadAnimation, and the refill happens later in OnReloadTime, and only if that animation is
 * still the requested one. UpdateTrigger starts a shot animation while the trigger is held, and
 * the reloadTimeLeft countdown spaces the shots apart.
 */
using UnityEngine;

public class Ranged : Weapon
{
	public Texture2D sniperSight = null;
	public AmmoType ammoType = AmmoType.none;
	public float reloadTime = 0.5f;
	public string reloadAnimation = string.Empty;
	public float modifiedFOV = 45f;
	[HideInInspector]
	public bool usePlayerAmmo = true;
	public int clipSize = 3;
	[HideInInspector]
	public int order = 0;

	/// <summary>
	/// Counts down in UpdateTrigger and is reset to reloadTime after every shot animation starts,
	/// so IsReloading is also true during the gap between shots.
	/// </summary>
	protected float reloadTimeLeft = 0f;
	public float precisionLoss = 0f;
	public float recoveryGain = 0f;

	/// <summary>
	/// Lets Owner cache the NetPlayer.Find result, a null result included, so the search runs at
	/// most once per component.
	/// </summary>
	private bool npOwnerInitialized = false;
	private NetPlayer npOwner = null;
	/// <summary>
	/// Clip count used when usePlayerAmmo is false; it starts at 0, so such a weapon needs a
	/// ReloadClip before it can fire in clip mode.
	/// </summary>
	private int ammoInClipAux = 0;

	public override bool IsShoulderMode
	{
		get
		{
			return true;
		}
	}

	public bool IsReloading
	{
		get
		{
			return reloadTimeLeft > 0f;
		}
	}

	protected override void Restore()
	{
		base.Restore();
		reloadTimeLeft = 0f;
	}

	public void Reload()
	{
		if(!isMine)
		{
			DebugEx.LogError("Trying to Reload a weapon that is not mine: " + name, this);
			return;
		}

		if(AmmoInStock <= 0)
		{
			DebugEx.LogWarning("Trying to reload, but there is no ammo left in stock.", this);
			return;
		}

		if(AmmoInClip == clipSize)
			return;

		if(DebugEx.ReloadAndClips)
		{
			if(cah != null && string.IsNullOrEmpty(reloadAnimation) == false)
			{
				// The reload only starts if no requested animation is playing and the character is
				// neither hanging nor on a ladder; a null cb blocks it.
				if(cah.IsPlayingRequestedAnim == false && cb != null && cb.IsHanging == false && cb.IsOnLadder == false && cah.Play(reloadAnimation))
				{
					PlayReload();
				}
			}
			else
			{
				DebugEx.LogWarning("Reload animation not defined. Doing it instantly.", this);
				ReloadClip();
			}
		}
	}

	public void OnReloadTime()
	{
		if(!isMine)
			return;

		// Checking RequestedAnim means a reload interrupted by another animation never refills the
		// clip.
		if(cah != null && cah.RequestedAnim == reloadAnimation)
			ReloadClip();
	}

	protected NetPlayer Owner
	{
		get
		{
			if(npOwnerInitialized == false)
			{
				npOwnerInitialized = true;
				npOwner = NetPlayer.Find(gameObject);
			}

			return npOwner;
		}
	}

	public float AmmoInStock
	{
		get
		{
			// In clip mode, non-player ammo reports a stock of 99; without clips the stock is the
			// same as what is loaded.
			if(DebugEx.ReloadAndClips)
			{
				if(usePlayerAmmo)
				{
					NetPlayer np = Owner;
					if(np != null)
					{
						return GetAmmoInStock(np);
					}

					DebugEx.LogError("Requesting AmmoInStock, but there is no player: " + name, this);

					return 0;
				}

				return 99;
			}
			else
			{
				return AmmoLoaded;
			}
		}
	}

	public float AmmoLoaded
	{
		get
		{
			if(DebugEx.ReloadAndClips)
			{
				// AmmoLoaded is what can be fired right now: the clip in clip mode, or the whole
				// player stock otherwise.
				return (usePlayerAmmo)? GetAmmoInClip(Owner) : ammoInClipAux;
			}
			else
			{
				return usePlayerAmmo? GetAmmoInStock(Owner) : 99;
			}
		}
	}

	public float GetAmmoInStock(NetPlayer np)
	{
		if(np != null)
			return np.GetAmmo(ammoType, true);

		DebugEx.LogError("Trying to GetAmmo of a null NetPlayer in: " + name, this);

		return 0;
	}

	public int AmmoInClip
	{
		get
		{
			return GetAmmoInClip(Owner);
		}

		set
		{
			SetAmmoInClip(Owner, value);
		}
	}

	private string ClipUserVariable
	{
		get
		{
			// The key depends only on the weapon's name, so two weapons with the same name read
			// and write the same clip count.
			return "clip:" + name;
		}
	}

	public int GetAmmoInClip(NetPlayer np)
	{
		if(np != null)
		{
			object r = np.GetUserVariable(ClipUserVariable);
			if(r != null)
			{
				return (int)r;
			}
		}
		else
		{
			DebugEx.LogError("Tying to get AmmoInClip of an item without Owner: " + name, this);
		}

		return 0;
	}

	public void SetAmmoInClip(NetPlayer np, int v)
	{
		if(np != null)
		{
			np.SetUserVariable(ClipUserVariable, v);
		}
		else
		{
			DebugEx.LogError("Tying to set AmmoInClip of an item without Owner: " + name, this);
		}
	}

	/// <summary>
	/// Returns false and changes nothing when there is not enough ammo; without clips, a weapon
	/// that does not use player ammo always succeeds.
	/// </summary>
	protected bool ConsumeAmmo(int amount)
	{
		if(DebugEx.ReloadAndClips)
		{
			if(usePlayerAmmo)
			{
				if(AmmoInClip < amount)
					return false;
				else
					AmmoInClip -= amount;

				return true;
			}
			else
			{
				if(ammoInClipAux < amount)
					return false;
				else
					ammoInClipAux -= amount;

				return true;
			}
		}
		else
		{
			if(usePlayerAmmo)
			{
				NetPlayer np = Owner;
				if(np != null)
				{
					return np.ConsumeAmmo(ammoType, amount, false);
				}
				else
				{
					return false;
				}
			}
			else
			{
				return true;
			}
		}
	}

	private bool ReloadClip()
	{
		if(DebugEx.ReloadAndClips)
		{
			if(usePlayerAmmo)
			{
				// Example: clipSize 3, AmmoInClip 1, stock 5 gives min(2, 5) = 2 rounds to move.
				int reloaded = Mathf.Min((clipSize - AmmoInClip), (int)AmmoInStock);

				if(reloaded <= 0)
					return false;

				NetPlayer np = Owner;
				if(np != null)
				{
					// Lowers the amount one at a time until the NetPlayer accepts it, and gives up
					// once it would go below zero.
					while(np.ConsumeAmmo(ammoType, reloaded, true) == false)
					{
						reloaded--;
						if(reloaded < 0)
						{
							DebugEx.LogError("Could not consume " + ammoType.ToString() + "", this);
							return false;
						}
					}
				}
				else
				{
					DebugEx.LogError("Trying to reload clip but the NetPlayer is null. " + name, this);
					return false;
				}

				AmmoInClip += reloaded;

				return true;
			}
			else
			{
				// Non-player ammo refills to full at once and returns false if the clip was
				// already full.
				if(ammoInClipAux == clipSize)
					return false;
				else
					ammoInClipAux = clipSize;

				return true;
			}
		}
		else
		{
			return false;
		}
	}

	public override void UpdateTrigger()
	{
		reloadTimeLeft = Mathf.Max(reloadTimeLeft - Time.deltaTime, 0f);

		// A shot needs the trigger held, no cooldown, no firing sequence in progress and no reload
		// animation playing.
		if(triggerDown && IsReloading == false && InUse() == false && cah != null && cah.IsPlaying(AnimationTag.reload) == false)
		{
			CharacterBehaviour cb = (CharacterBehaviour) gameObject.FindInParents(typeof(CharacterBehaviour));
			bool canReload = true;
			if(cb != null)
			{
				if(cb.IsClimbing || cb.IsHanging || cb.IsOnLadder)
					canReload = false;
			}

			// PlayAnim(true) may restart the same animation, and for Ranged it sets the hit time
			// directly, so a subclass can fire in this same call.
			if(canReload && AmmoLoaded >= 1 && PlayAnim(true))
			{
				reloadTimeLeft = reloadTime;
			}
		}

		// Debug drawing: the shot origin and direction in magenta, the right hand and its forward
		// axis in yellow.
		if(Game.DevMode)
		{
			DebugEx.DrawPoint(Position, 0.1f, Color.magenta);
			Debug.DrawRay(Position, Direction * 10f, Color.magenta);

			BoneRoot boneRoot = customizer.BoneRoot;
			if(boneRoot != null)
			{
				DebugEx.DrawPoint(boneRoot.rightHand.Position, 0.1f, Color.yellow);
				Debug.DrawRay(boneRoot.rightHand.Position, MathfEx.QuaternionForward(boneRoot.rightHand.Rotation) * 10f, Color.yellow);
			}
		}
	}

	protected void InstantiateShootParticles()
	{
		PlayShootAnimation();
	}
}
