/*
 * Shared base for enemies. Awake spawns the optional model prefab as a child, wires animation
 * handling and subscribes to Hitable hits. The hit handler turns damage into score. Animation hit
 * events run through OnHitTime, which subclasses override; the default is a sphere hit sent over
 * the network, and only the owning instance (isMine) deals it. The destroy hooks report to the
 * Rulebook unless the enemy went back to its spawner.
 */
using UnityEngine;

public class Enemy : BaseProp {
    private GameObject modelInstance;
    protected GameObject ModelInstance { get { return modelInstance; } }
    public GameObject modelPrefab;

    [HideInInspector, HintNoSerializedOnMap]
    public int rewardGiven = 0;

    public float Damage {
        // Reads the Hazard on each call, so a Hazard added or changed later is seen; without one
        // the damage is 20.
        get {
            Hazard h = GetComponent<Hazard>();
            return h ? h.damage : 20f;
        }
    }
    public CharacterAnimationHandler AnimationHandler { get { return cah; } }
    protected CharacterAnimationHandler cah;

    protected CharacterAI ai;
    protected AnimationEventHandler aeh;
    private CharacterBehaviour cb;
    AnimationSync animSync = null;
    Spawnable spawnable;
    public bool canBeBlocked = false;
    [HintTitled("Is Boss", "Determine if the enemy is boss or not.")]
    public bool isBoss = false;
    [Hint("Score Reward", "Rewards the player with an amount of points when the enemy is killed.", "0:10000:1")]
    public int scoreReward = 0;
    protected override void Awake() {
        base.Awake();
        cb = GetComponent<CharacterBehaviour>();
        cah = GetComponent<CharacterAnimationHandler>();
        spawnable = GetComponent<Spawnable>();
        if (modelPrefab) {
            // The prefab's own position acts as a local offset, rotated into this enemy's facing.
            modelInstance = (GameObject)Object.Instantiate(modelPrefab, this.transform.position + transform.TransformDirection(modelPrefab.transform.position), this.transform.rotation);
            modelInstance.transform.parent = transform;

            foreach (SkinnedMeshRenderer smr in modelInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                smr.updateWhenOffscreen = true;
            }

            Animation a = modelInstance.animation;
            // Only a model with an Animation that has no AnimationSync yet gets one.
            if (a && !modelInstance.GetComponent<AnimationSync>()) {
                animSync = modelInstance.AddComponent<AnimationSync>();
                animSync.ObservedAnimation = a;
            }
            // A CharacterAnimationHandler must be on this object whenever modelPrefab is set.
            cah.Anim = modelInstance.GetComponentInChildren<AnimationEventHandler>();
            cah.PlayImmediatly(AnimationTag.appear);
        }
        ai = GetComponent<CharacterAI>();
        aeh = GetComponentInChildren<AnimationEventHandler>();

        Hitable h = GetComponent<Hitable>();
        if (h) {
            h.Hitted += OnHitted;
        }
    }

    void OnHitted(HitableBase hitable, HitSourceInfo info, ref HitResultInfo result) {
        int reward = 0;
        if (result.killed) {
            // A kill pays the full scaled reward minus what earlier hits already paid. Example:
            // multiplier 1, scoreReward 100 and 50 start hit points; a 10-damage hit pays
            // round(100*10/50)=20, then the killing hit pays 100-20=80, 100 in total.
            reward = (int)(Rulebook.EnemyScoreMult * scoreReward - rewardGiven);
        } else if (!Rulebook.EnemyGivesPointsOnKillOnly) {
            reward = (int)Mathf.Round(Rulebook.EnemyScoreMult * scoreReward * result.damage / hitable.StartHitPoints);
            rewardGiven += reward;
        }

        result.score = reward;
    }

    protected virtual void Start() {
        HealthBar hb = GetComponent<HealthBar>();
        if (hb) {
            hb.Hide();
        }
    }

    public void PreDestroy() {
        // An enemy that went back to its spawner leaves without its destroyed effect.
        if (spawnable && spawnable.ReturnedToSpawner) {
            DestroyedEffect.Ignore(gameObject);
        }
    }

    public void OnDestroyEx() {
        // Only enemies truly destroyed, and not sent back to a spawner, are counted and trigger a
        // spawner refresh.
        if (spawnable == null || !spawnable.ReturnedToSpawner) {
            Rulebook.RequestSpawnersRefresh();
            Rulebook.CollectEnemyDestroyed(this);
        }
    }

    protected virtual void Update() {
        // In dev mode a CharacterBehaviour must be present, since cb is used unchecked.
        if (Game.DevMode) {
            cb.disableCollision = DebugEx.Instance.debugDisableEnemiesCBCollision;
            cb.fastCollision = DebugEx.Instance.debugEnemiesFastCBCollision;
        }
    }

	//Remove Collisions
	protected void OnRemoveCollision(AnimationEvent ae) {		
		// Inactive children are included, so every collider becomes a trigger without gravity and
		// the body no longer collides.
		Collider[] cs = GetComponentsInChildren<Collider>(true);
		foreach (Collider c in cs) {
			c.isTrigger = true;
			Gravitable.SetGravity(c.gameObject, false); 
		}		
	}
	
	//use to send general attack hit message
	protected void DefaultHitTime(AnimationEvent ae) {
        if (!isMine) {
            return;
        }
        // The defaults are set first, and the event's string parameter may override any of them.
        // With 20 damage, the default impulse is 400.
        var hitTimeData = new StringUtils.HitTimeData();
        hitTimeData.damage = Damage;
        hitTimeData.impulse = Damage * 20f;
        hitTimeData.radius = 1f;
        hitTimeData.position = Vector3.zero;
        hitTimeData.direction = Vector3.zero;

        StringUtils.ParseHitTime(ae.GetStringParameter(), ref hitTimeData);
        // The parsed position is an offset turned by this transform's rotation and placed from the
        // AI center.
        hitTimeData.position = transform.TransformDirection(hitTimeData.position) + ai.Center;
        // The impulse starts halfway between the AI center and the transform's origin.
        Vector3 impulsePoint = (ai.Center + transform.position) * 0.5f;
        // The damage tag is "melee", or "meleeunblockable" when the parsed data says so.
        NetHit.SphereDamage(hitTimeData.position, hitTimeData.damage, "melee" + (hitTimeData.unblockable ? "unblockable" : string.Empty), impulsePoint, hitTimeData.impulse, hitTimeData.radius, SphereDamageType.allConstantDamage, ai.NetInstance);
        ai.PlayAttackSound();
    }
    
    public virtual void OnHitTime(AnimationEvent e) {
        if (!isMine) {
            return;
        }
        DefaultHitTime(e);
    }

}
