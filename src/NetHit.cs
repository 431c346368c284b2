/*
 * Applies sphere (area) and ray damage to Hitable objects and rigidbodies, then mirrors each hit
 * to other peers so they can apply it to the objects they own. A local SphereDamage or RayDamage
 * call computes and applies hits at once and passes them to the sender's OnHitResults receivers.
 * When hit sync is on, it also sends an NH_S or NH_R RPC to all peers. Each peer repeats the
 * computation at a time moved back by latency, keeping only objects it owns. It returns its hits
 * with one NH_1 count RPC followed by one NH_2 per hit. Per-peer pending state collects these
 * until the expected count arrives and can be broadcast on the original sender.
 */
using System.Collections.Generic;
using System;

using UnityEngine;

/// <summary>
/// Hit other networked or not networked objects including ragdoll physics.
/// WEAPONS: Must use SendMessage(OnHitResults, results) or BroadcastMessage(OnHitResults, results).
/// HITABLES: Must have a NetworkViewEx and a Hitable derived script attached.
/// </summary>
public class NetHit : MonoBehaviour
{
	static NetHit instance;
	public GameObject debugParticlesLocal;
	public GameObject debugParticlesRemote;
	public GameObject debugRayLocal;
	public GameObject debugRayRemote;
	public AudioClip audioParticles;
	/// <summary>
	/// One hit on one Hitable. Local hits keep a direct reference; hits rebuilt from NH_2 carry
	/// only the view ID and the returned hit info.
	/// </summary>
	public class Result
	{
		public HitResultInfo hitInfo;
		public NetworkViewIDEx viewID;
		/// <summary>
		/// Null for results rebuilt from NH_2, which construct with null.
		/// </summary>
		protected Hitable hitted; // temporal cache

		public Result(Hitable hitted)
		{
			this.hitted = hitted;
		}

		/// <summary>
		/// Returns the cached Hitable when it is set; otherwise looks up the NetworkViewEx for
		/// viewID and takes its Hitable. Gives null when neither is found.
		/// </summary>
		public Hitable Hitted
		{
			get
			{
				if(hitted) return hitted;
				NetworkViewEx nv = NetworkViewEx.Find(viewID);
				Hitable h = null;
				if(nv) h = nv.GetComponent<Hitable>();
				return h;
			}
		}
	}

	/// <summary>
	/// Network view created in Awake with the NetHit scene ID; every NH_* RPC is sent through it.
	/// </summary>
	static NetworkViewEx rpcNV;
	/// <summary>
	/// Reference point read by ColliderComparison. It must be assigned before Array.Sort, because a
	/// comparison delegate cannot take extra arguments.
	/// </summary>
	static Vector3 colliderComparisonPosition;

	/// <summary>
	/// Working copy of one peer's pending result batch. LoadPending fills these fields and
	/// StorePending saves them back, so they only have meaning between those two calls.
	/// </summary>
	int resultsExpected;
	int resultCount;
	Result[] results;
	NetworkViewIDEx resultSenderID;
	string resultHandlerFunctionName;

	/// <summary>
	/// Saved per-peer state of an NH_1/NH_2 exchange, so replies from several peers can arrive
	/// interleaved without mixing.
	/// </summary>
	class PendingResults
	{
		public int resultsExpected;
		public int resultCount;
		public Result[] results;
		public NetworkViewIDEx resultSenderID;
		public string resultHandlerFunctionName;
	}

	/// <summary>
	/// Keyed by the peer that sent NH_1/NH_2.
	/// </summary>
	Dictionary<NetworkPlayerEx, PendingResults> pendingResults = new Dictionary<NetworkPlayerEx, PendingResults>();

	/// <summary>
	/// Copies the peer's saved batch into the working fields. For an unknown peer it loads an empty
	/// batch: expected 0 and results null.
	/// </summary>
	private void LoadPending(NetworkPlayerEx peer)
	{
		PendingResults p;
		if(!pendingResults.TryGetValue(peer, out p)) p = new PendingResults();
		resultsExpected = p.resultsExpected;
		resultCount = p.resultCount;
		results = p.results;
		resultSenderID = p.resultSenderID;
		resultHandlerFunctionName = p.resultHandlerFunctionName;
	}

	/// <summary>
	/// Saves the working fields as a new record under the peer. The record shares the same results
	/// array.
	/// </summary>
	private void StorePending(NetworkPlayerEx peer)
	{
		PendingResults p = new PendingResults();
		p.resultsExpected = resultsExpected;
		p.resultCount = resultCount;
		p.results = results;
		p.resultSenderID = resultSenderID;
		p.resultHandlerFunctionName = resultHandlerFunctionName;
		pendingResults[peer] = p;
	}

	/// <summary>
	/// Times each SphereDamageLocal call, from Start at entry to End before return.
	/// </summary>
	static Stamp sphereDamageLocalStamp = Stamp.New("NetHit.SphereDamageLocal", true);

	/// <summary>
	/// When true, NH_1/NH_2 replies go to every peer; otherwise only to the peer that requested the
	/// remote damage.
	/// </summary>
	static bool sendToAll = true;

	void Awake()
	{
		// Only one instance is allowed, because the static damage methods use instance and rpcNV.
		if(instance != null) DebugEx.LogError("There can be only one NetHit instance", this);
		instance = this;
		rpcNV = NetworkViewEx.Convert(this, NetworkViewEx.SceneIDs.NetHit);
		if(!rpcNV || rpcNV.observed != this) DebugEx.LogError("NetHit needs a NetworkView", this);
		// Puts NetHit RPCs in network group 3.
		rpcNV.group = 3;
	}

	/// <summary>
	/// Debug visual for sphere damage, shown only when DebugNetHits is on and a prefab is given.
	/// Emits about 400·π·r² particles: radius 0.5 gives (int)314.16 = 314. The first half sit on
	/// the sphere surface. The second half are scattered inside it and given outward velocities.
	/// </summary>
	public static void SpawnParticles(GameObject prefab, Vector3 damagePosition, float damage, string data, Vector3 impulsePosition, float impulse, float radius)
	{
		if(!prefab || !DebugEx.DebugNetHits) return;
		GameObject gob = (GameObject)Instantiate(prefab, damagePosition, Quaternion.identity);
		Particles.Add(gob);
		DebugEx.DropText(gob, string.Format("{0:F1} / {1:F1}", damage, impulse), false, false);
		ParticleEmitter pe = (ParticleEmitter)gob.GetComponent(typeof(ParticleEmitter));
		pe.Emit((int)((Mathf.PI * 400.0f) * radius * radius));
		pe.emit = false;
		Vector3 repulse = Vector3.zero;
		Vector3 repulseDir = Vector3.zero;
		// Particle push strength is a tenth of the impulse, e.g. impulse 100 gives speed 10.
		float repulseAmount = impulse * 0.1f;
		// An impulse source apart from the centre gives a one-sided spray; otherwise particles fly
		// radially outward.
		if(impulsePosition != damagePosition)
		{
			repulseDir = (damagePosition - impulsePosition).normalized;
			repulse = repulseDir * repulseAmount;
		}
		Particle[] particles = pe.particles;
		for(int i = 0; i < particles.Length; i++)
		{
			if(i < (particles.Length * 0.5f))
			{
			    Vector3 n = UnityEngine.Random.onUnitSphere;
			    particles[i].position = damagePosition + n * radius;
			}
			else
			{
				Vector3 n = UnityEngine.Random.insideUnitSphere;
			    particles[i].position = damagePosition + n * radius;
				if(impulsePosition != damagePosition)
				{
					// Only interior points more than 0.5 along the push direction move. Since dot
					// ≤ 1 inside the unit sphere, the factor ranges from 0 to 0.5 of repulse.
					particles[i].velocity = repulse * Mathf.Max(Vector3.Dot(n, repulseDir) - 0.5f, 0.0f) ;
				}
				else
				{
					particles[i].velocity = (particles[i].position - damagePosition).normalized * repulseAmount;
				}
			}
		}
		pe.particles = particles;
		Destroy(gob, 2.0f);
	}

	/// <summary>
	/// Debug line for ray damage. It ends at the first non-trigger hit, or else at distance capped
	/// at 1000 units.
	/// </summary>
	static void SpawnRay(GameObject prefab, Vector3 position, Vector3 direction, float distance, float penetration, float damage, string data, float impulse)
	{
		if(!prefab || !DebugEx.DebugNetHits) return;
		GameObject gob = (GameObject)Instantiate(prefab, position, Quaternion.identity);
		Particles.Add(gob);
		LineRenderer lr = (LineRenderer)gob.GetComponent(typeof(LineRenderer));
		if(lr)
		{
			lr.SetPosition(0, position);
			RaycastHit hit;
			if(RaycastHitEx.RaycastNonTrigger(position, direction, out hit, distance))
			{
				lr.SetPosition(1, hit.point);
			}
			else
			{
				lr.SetPosition(1, position + direction * Mathf.Min(distance, 1000.0f));
			}
		}
		Destroy(gob, 0.2f);
	}

	/// <summary>
	/// Entry point for area damage. A null handler name is rejected, while the default empty string
	/// means only OnHitResults is called. Local damage and broadcast happen before the RPC. The
	/// NH_S RPC carries the nearest remote NetInstance found (otherID) so peers can include it.
	/// </summary>
	public static void SphereDamage(Vector3 damagePosition, float damage, string data, Vector3 impulsePosition, float impulse, float radius, SphereDamageType sphereDamageType, NetInstance sender, string handlerFunctionName = "")
	{
		if(handlerFunctionName == null)
		{
			DebugEx.LogWarning("handlerFunctionName is null");
			return;
		}
		SpawnParticles(instance.debugParticlesLocal, damagePosition, damage, data, impulsePosition, impulse, radius);

		NetInstance otherNI;
		Result[] hits = SphereDamageLocal(damagePosition, damage, data, impulsePosition, impulse, radius, sphereDamageType, sender, false, Time.realtimeSinceStartup, out otherNI);

		BroadcastHitResults(sender, handlerFunctionName, hits);

		if(DebugEx.Instance.debugSynchronizeHits && NetworkEx.isClientOrServer)
		{
			// unassigned stands in when there is no sender; remote SendResults then skips
			// replying.
			NetworkViewIDEx senderID = sender ? sender.viewID : NetworkViewIDEx.unassigned  ;
			NetworkViewIDEx otherID = otherNI ? otherNI.viewID : NetworkViewIDEx.unassigned;
			rpcNV.RPC("NH_S", RPCMode.All, damagePosition, damage, data, impulsePosition, impulse, radius, (int) sphereDamageType, senderID, handlerFunctionName, otherID);
		}
	}

	/// <summary>
	/// Delivers results only on the instance this peer owns. OnHitResults is always sent, and the
	/// named handler is sent too when it is not empty. Each call is wrapped separately, so an
	/// exception in one receiver is logged and does not stop the other call.
	/// </summary>
	static void BroadcastHitResults(NetInstance ni, string handlerFunctionName, Result[] hr)
	{
		if(ni == null || !ni.isMine) return;
		try
		{
			ni.BroadcastMessage("OnHitResults", hr, SendMessageOptions.DontRequireReceiver);
		}
		catch(Exception e)
		{
			DebugEx.LogError("Exception broadcasting hit results on OnHitResults: " + e);
		}
		if(handlerFunctionName != string.Empty)
		{
			try
			{
				ni.BroadcastMessage(handlerFunctionName, hr, SendMessageOptions.DontRequireReceiver);
			}
			catch(Exception e)
			{
				DebugEx.LogError("Exception broadcasting hit results on " + handlerFunctionName + ": " + e);
			}
		}
	}

	/// <summary>
	/// Gathers colliders in the sphere, including ghost colliders, and sorts them nearest-first.
	/// Applies damage and impulse to those this peer owns. It also records in otherNI the nearest
	/// recently serialized object owned by someone else. time is passed to UpdateGhosts before
	/// gathering. forceHitNI forces that NetInstance's ghosts into the hit set.
	/// </summary>
	static Result[] SphereDamageLocal(Vector3 damagePosition, float damage, string data, Vector3 impulsePosition, float impulse, float radius, SphereDamageType sphereDamageType, NetInstance sender, bool mustContainNetworkView, float time, out NetInstance otherNI, NetInstance forceHitNI = null)
	{
		sphereDamageLocalStamp.Start();
		otherNI = null;
		float otherDistance = float.PositiveInfinity;
		List<Result> results = new List<Result>();
		// Ghost colliders are searched under the DebugEx object, inactive ones included.
		TransformHistory.UpdateGhosts(time);
		// Gather hit objects
		List<Collider> filteredColliders = new List<Collider>();
		// Collect regular colliders
		filteredColliders.AddRange(Physics.OverlapSphere(damagePosition, radius));
		// Collect ghost colliders
		GhostCollider[] ghostColliders = DebugEx.Instance.GetComponentsInChildren<GhostCollider>(true);
		// A ghost counts as hit when its centre lies inside the radius, or when it belongs to
		// forceHitNI. Otherwise it counts when a ray from the damage centre toward its centre
		// touches it within radius.
		foreach(GhostCollider ghostCollider in ghostColliders)
		{
			Collider ghostedCollider = ghostCollider.collider;
			// If we already have this collider, no need to use the ghost. Any ghosts we missed because of triggers will NOT be here.
			if(filteredColliders.Contains(ghostedCollider)) continue;
			// Ray reused for the fallback test against this ghost.
			Ray r = new Ray();
			r.origin = damagePosition;
			Vector3 d = GameObjectEx.Center(ghostedCollider) - damagePosition;
			// Dev-only visual: draws a 5-second primitive sized to the ghost's sphere or capsule.
			// Unity primitives have radius 0.5, hence the divide by 0.5.
			if(Game.DevMode && DebugEx.DebugNetHits)
			{
				GameObject co = null;
				SphereCollider sc = ghostedCollider as SphereCollider;
				if(sc) 
				{
					co = GameObject.CreatePrimitive(PrimitiveType.Sphere);
					Vector3 scale = Vector3.one * (sc.radius / 0.5f);
					co.transform.localScale = scale;
				}
				CapsuleCollider cc = ghostedCollider as CapsuleCollider;
				if(cc)
				{
					co = GameObject.CreatePrimitive(PrimitiveType.Capsule);
					Vector3 scale = Vector3.one ;
					scale.x = cc.radius / 0.5f;
					scale.z = scale.x;
					co.transform.localScale = scale;
				}
				if(co)
				{
					co.collider.isTrigger = true;
					Destroy(co.collider);
					co.transform.position = ghostedCollider.transform.position;
					co.transform.rotation = ghostedCollider.transform.rotation;
					Destroy(co, 5.0f);
				}
			}
			float dm = d.magnitude;
			if(dm < radius || ((forceHitNI) && forceHitNI == NetInstance.FindInParents(ghostCollider.th.gameObject)))
			{
				filteredColliders.Add(ghostedCollider);
				if(forceHitNI && forceHitNI == NetInstance.FindInParents(ghostCollider.th.gameObject))
				{
					DebugEx.DropText(ghostedCollider.gameObject, "FORCE HIT");
				}
			}
			else
			{
				r.direction = d / dm;
				RaycastHit rh;
				if(ghostCollider.collider.Raycast(r, out rh, radius)) filteredColliders.Add(ghostedCollider);
			}
		}
		// Sorting nearest-first lets closestOnly stop at the nearest owned hit, and lets otherNI
		// favour nearer objects.
		colliderComparisonPosition = damagePosition;
		Collider[] filteredCollidersArray = filteredColliders.ToArray();
		System.Array.Sort(filteredCollidersArray, ColliderComparison);
		// Apply damage to hit objects unless occluded
		foreach(Collider c in filteredCollidersArray)
		{
			// FilterCollider may swap a ghost for its tracked object, so the work below uses ac
			// and ago rather than c.
			Collider ac;
			GameObject ago;
			if(!FilterCollider(c, time, out ac, out ago)) continue;
			List<Vector3> cp = new List<Vector3>();
			Vector3 center = ac.bounds.center;
			Vector3 extents = ac.bounds.extents;

			// Nine probe points: the bounds centre and its eight corners.
			cp.Add(center);
			cp.Add(new Vector3(center.x + extents.x, center.y + extents.y, center.z + extents.z));
			cp.Add(new Vector3(center.x - extents.x, center.y + extents.y, center.z + extents.z));
			cp.Add(new Vector3(center.x + extents.x, center.y - extents.y, center.z + extents.z));
			cp.Add(new Vector3(center.x - extents.x, center.y - extents.y, center.z + extents.z));
			cp.Add(new Vector3(center.x + extents.x, center.y + extents.y, center.z - extents.z));
			cp.Add(new Vector3(center.x - extents.x, center.y + extents.y, center.z - extents.z));
			cp.Add(new Vector3(center.x + extents.x, center.y - extents.y, center.z - extents.z));
			cp.Add(new Vector3(center.x - extents.x, center.y - extents.y, center.z - extents.z));

			// occluded becomes true as soon as RaycastWallHit returns false for any probe point.
			// The collider is processed only in that case.
			bool occluded = false;
			foreach(Vector3 p in cp)
			{
				Vector3 v = p - damagePosition;
				float distance = v.magnitude;
				v /= distance;
				if(!RaycastHitEx.RaycastWallHit(damagePosition, v, distance, ac))
				{
					occluded = true;
					break;
				}
			}
			if(!occluded) continue;
			// Not owned here: only remembered as otherNI when its DataSync serialized within the
			// last 0.2 s and it is nearer than the previous candidate.
			if(!Net.IsMine(ago, mustContainNetworkView))
			{
				NetInstance ni = NetInstance.FindInParents(ago);
				if(ni)
				{
					DataSync ds = ago.GetComponent<DataSync>();
					if(ds && Time.realtimeSinceStartup < (ds.LastTimeSerialized + 0.2f))
					{
						float distance = Vector3.Distance(GameObjectEx.Center(ago), damagePosition);
						if(distance < otherDistance)
						{
							otherNI = ni;
							otherDistance = distance;
						}
					}
				}
			}
			else
			{
				// Owned here: damage and impulse start at full value and are scaled below for
				// allRadialDamage.
				float affectDamage = damage;
				float affectImpulse = impulse;
				Vector3 affectPosition = ac.ClosestPointOnBounds(damagePosition);
				// Compute slightly better affect position by using raycast from the explosion (helps compute real distance to target)
				Ray ray2 = new Ray();
				ray2.origin = damagePosition;
				Vector3 d2 = GameObjectEx.Center(ac) - damagePosition;
				float dm2 = d2.magnitude;
				// A collider centred exactly on the damage point gets the damage point itself as
				// its affect position, which avoids dividing by zero.
				if(Mathf.Approximately(dm2, 0))
				{
					affectPosition = damagePosition;
				}
				else
				{
					ray2.direction = d2 / dm2;
					RaycastHit rh;
					if(ac.Raycast(ray2, out rh, radius))
					{
						affectPosition = rh.point;
					}
					else
					{
						affectPosition = damagePosition;
					}
				}
				// Damage falls off linearly: radius 4, distance 1 gives intensity 0.75, so 100
				// damage becomes 75. The impulse range is the source-to-centre gap plus the
				// radius. A gap of 2 and a radius of 4 give 6, so a point 3 from the source gets
				// half the impulse.
				if(sphereDamageType == SphereDamageType.allRadialDamage)
				{
					float actualDistance = Vector3.Distance(affectPosition, damagePosition);
					float intensity = 1.0f - Mathf.Clamp01(actualDistance / radius);
					affectDamage = damage * intensity;
					// compute which part of computed impulse should be applied
					float totalRange = Vector3.Distance(impulsePosition, damagePosition) + radius; 
					float affectedRange = Vector3.Distance(affectPosition, impulsePosition); 
					float intensy = 1.0f - Mathf.Clamp01(affectedRange / totalRange);
					affectImpulse = impulse * intensy;
				}
				// The Hitable may sit on a parent. Its Hit return value becomes the result, and
				// its returned impulse replaces the one used for the rigidbody push.
				Hitable hw = ComponentEx.FindInParents<Hitable>(ago);
				if(hw)
				{
					HitSourceInfo hitSourceInfo;
					hitSourceInfo.position = impulsePosition;
					hitSourceInfo.damage = affectDamage;
					hitSourceInfo.data = data;
					hitSourceInfo.impulse = affectImpulse;
					hitSourceInfo.sender = sender;
					Result result = new Result(hw);
					NetworkViewEx nv = hw.GetComponent<NetworkViewEx>();
					if(nv)
					{
						result.viewID = nv.viewID;
					}
					else
					{
						result.viewID = NetworkViewIDEx.unassigned ;
						DebugEx.LogError("NetHit: Hitables without NetworkViewEx found: " + hw.name);
					}
					result.hitInfo = hw.Hit(hitSourceInfo);
					results.Add(result);
					affectImpulse = result.hitInfo.impulse;
				}
				// Only when data contains "explosion" and the collider centre is within 1.5 units
				// of the damage point.
				if(data.Contains("explosion") && dm2 < 1.5f)
				{
					MovingPlatform wmp = ComponentEx.FindInParents<MovingPlatform>(ago);
					if(wmp)
					{
						wmp.OnCollisionWith(null);
					}
				}
				// Pushes non-kinematic rigidbodies only when some impulse remains after the
				// Hitable's reply.
				Rigidbody rw = ComponentEx.FindInParents<Rigidbody>(ago);
				if(rw && !rw.isKinematic && affectImpulse > 0.0f)
				{
					// compute in which direction are we going, and add the damage to that
					Vector3 repulseDirection = affectPosition - impulsePosition;
				    // Under 0.1 units from the impulse source, the direction is taken toward the
				    // centre of mass instead. If that is also that short, no force is applied.
				    if(repulseDirection.sqrMagnitude < 0.01f) // back of the hitable
						repulseDirection = rw.worldCenterOfMass - impulsePosition;
					if(repulseDirection.sqrMagnitude > 0.01f) // avoid vector to clock incompatible
					{
						// project the damage vector to the repulsion vector so it isn't diverted to the missile center of mass
						repulseDirection = repulseDirection.normalized * affectImpulse;
						// Force magnitude is affectImpulse, applied at the affect position so it
						// can also add spin.
						rw.AddForceAtPosition(repulseDirection, affectPosition, ForceMode.Impulse);
					}
				}
				// Only processed owned colliders end the loop; skipped, filtered and non-owned
				// ones do not count.
				if(sphereDamageType == SphereDamageType.closestOnly) break; // exit on the first mine hit
			}
		}
		Result[] ret = results.ToArray();
		sphereDamageLocalStamp.End();
		return ret;
	}

	 /// <summary>
	 /// Chooses which collider and object a hit acts on. When ghost hits are allowed, characters
	 /// and ghost detectors are skipped. A ghost trigger maps to its TransformHistory's object, and
	 /// any other trigger is dropped. Otherwise all triggers are dropped. A null collider always
	 /// fails.
	 /// </summary>
	 static bool FilterCollider(Collider c, float time, out Collider affectedCollider, out GameObject affectedGameObject)
	{
		affectedCollider = null;
		affectedGameObject = null;
		if(!c) return false;
		if(DebugEx.Instance.debugAllowGhostHit)
		{
			if(c.GetComponent<CharacterBehaviour>() || c.GetComponent<GhostDetector>()) return false;
			if(c.isTrigger)
			{
				GhostCollider gc = c.GetComponent<GhostCollider>();
				if(!gc) return false;
				TransformHistory th = gc.th;
				if(!th)
				{
					DebugEx.LogError("GhostCollider does not have a TransformHistory", c);
					return false;
				}
				affectedCollider = c;
				affectedGameObject = th.gameObject;
				return true;
			}
		}
		else
		{
			if(c.isTrigger) return false;
		}
		affectedCollider = c;
		affectedGameObject = c.gameObject;
		return true;
	}

	 /// <summary>
	 /// Maps a GhostDetector to its ghost collider. It succeeds only when the tracked object is
	 /// owned here, and then repositions that ghost to time.
	 /// </summary>
	 static bool FindGhostOwner(Collider c, float time, out Collider affectedCollider, out GameObject affectedGameObject)
	{
		affectedCollider = null;
		affectedGameObject = null;
		GhostDetector wgd = c.GetComponent<GhostDetector>();
		if(!wgd) return false;
		GhostCollider wgc = wgd.ghostCollider;
		if(!wgc)
		{
			DebugEx.LogError("Ghost Detector does not have a GhostCollider", c);
			return false;
		}
		TransformHistory wth = wgc.th;
		if(!wth)
		{
			DebugEx.LogError("GhostCollider does not have a TransformHistory", c);
			return false;
		}
		// Don't bother when not ours
		if(!Net.IsMine(wth.gameObject)) return false;
		// Move collider to the time requested
		wth.RepositionGhost(time);
		affectedCollider = wgc.collider;
		affectedGameObject = wth.gameObject;
		return true;
	}

	/// <summary>
	/// Orders colliders by the distance of their centres from colliderComparisonPosition, nearest
	/// first.
	/// </summary>
	static int ColliderComparison(Collider c1, Collider c2)
	{
		float dist1 = Vector3.Distance(GameObjectEx.Center(c1), colliderComparisonPosition);
		float dist2 = Vector3.Distance(GameObjectEx.Center(c2), colliderComparisonPosition);
		if(dist1 > dist2) return 1;
		if(dist1 < dist2) return -1;
		return 0;
	}

    [RPC]
    void NH_S(Vector3 damagePosition, float damage, string data, Vector3 impulsePosition, float impulse, float radius, int sphereDamageType, NetworkViewID senderID, string handlerFunctionName, NetworkViewID otherID, NetworkMessageInfo info) { NH_S(damagePosition, damage, data, impulsePosition, impulse, radius, sphereDamageType, new NetworkViewIDEx(senderID), handlerFunctionName, new NetworkViewIDEx(otherID), new NetworkMessageInfoEx(info)); } 
	[RPCEx]
	void NH_S(Vector3 damagePosition, float damage, string data, Vector3 impulsePosition, float impulse, float radius, int sphereDamageType, NetworkViewIDEx senderID, string handlerFunctionName, NetworkViewIDEx otherID, NetworkMessageInfoEx info)
	{
		// RPCMode.All also reaches the caller, which already applied the damage locally in
		// SphereDamage.
		if(Net.IsMe(info.sender)) return;
		// Get the local object that caused impulse
		NetInstance niSender = NetInstance.Find(senderID);
		// Get the local object that had the best impact
		NetInstance niOther = NetInstance.Find(otherID);
		// Replays the damage against owned objects only, at the delayed time. It forces the hit on
		// the object the caller found nearest. The otherNI found here is not sent again.
		NetInstance otherNI;
		Result[] hits = SphereDamageLocal(damagePosition, damage, data, impulsePosition, impulse, radius, (SphereDamageType)sphereDamageType, niSender, true, GetDelayedTime(info), out otherNI, niOther);
		SendResults(hits, info.sender, senderID, handlerFunctionName);

		SpawnParticles(instance.debugParticlesRemote, damagePosition, damage, data, impulsePosition, impulse, radius);
	}

	/// <summary>
	/// Estimates when the shot happened on the caller's side as now minus twice the one-way delay.
	/// A message stamped 0.1 s ago moves the time back 0.2 s.
	/// </summary>
	static float GetDelayedTime(NetworkMessageInfoEx info)
	{
		float latency = (float)(NetworkEx.time - info.timestamp);
		latency *= 2.0f;
		return Time.realtimeSinceStartup - latency;
	}

	/// <summary>
	/// Sends nothing when there are no hits or no sender ID to deliver them to. One NH_1 announcing
	/// the count always precedes the NH_2 messages.
	/// </summary>
	static void SendResults(Result[] hits, NetworkPlayerEx who, NetworkViewIDEx senderID, string handlerFunctionName)
	{
		if(hits.Length == 0 || senderID == NetworkViewIDEx.unassigned) return;
		if(sendToAll)
		{
			rpcNV.RPC("NH_1", RPCMode.All, hits.Length, senderID, handlerFunctionName);
			foreach(Result hit in hits)
			{
				rpcNV.RPC("NH_2", RPCMode.All, hit.hitInfo.damage, hit.hitInfo.impulse, hit.hitInfo.score, hit.hitInfo.Flags, hit.viewID);
			}
		}
		else
		{
			rpcNV.RPC("NH_1", who, hits.Length, senderID, handlerFunctionName);
			foreach(Result hit in hits)
			{
				rpcNV.RPC("NH_2", who, hit.hitInfo.damage, hit.hitInfo.impulse, hit.hitInfo.score, hit.hitInfo.Flags, hit.viewID);
			}
		}
	}

    [RPC]
    void NH_1(int resultsExpected, NetworkViewID senderID, string handlerFunctionName, NetworkMessageInfo info) { NH_1(resultsExpected, new NetworkViewIDEx(senderID), handlerFunctionName, new NetworkMessageInfoEx(info)); }
	[RPCEx]
	void NH_1(int resultsExpected, NetworkViewIDEx senderID, string handlerFunctionName, NetworkMessageInfoEx info)
	{
		// A zero count is accepted, but any later NH_2 from that peer is then rejected as surplus.
		if(resultsExpected < 0)
		{
			DebugEx.LogError("Invalid hit result count: " + resultsExpected, this);
			return;
		}
		this.resultsExpected = resultsExpected;
		resultCount = 0;
		// The array grows lazily in NH_2. Replacing it here drops any unfinished batch from the
		// same peer.
		results = new Result[0];
		resultSenderID = senderID;
		resultHandlerFunctionName = handlerFunctionName;
		StorePending(info.sender);
	}

    [RPC]
    void NH_2(float damage, float impulse, int score, int flags, NetworkViewID viewID, NetworkMessageInfo info) { NH_2(damage, impulse, score, flags, new NetworkViewIDEx(viewID), new NetworkMessageInfoEx(info)); }
	[RPCEx]
	void NH_2(float damage, float impulse, int score, int flags, NetworkViewIDEx viewID, NetworkMessageInfoEx info)
	{
		// An NH_2 with no prior NH_1 loads expected 0 and is rejected by the check below.
		LoadPending(info.sender);
		if(resultCount >= resultsExpected)
		{
			DebugEx.LogError("Receiving more hit results than expected", this);
			return;
		}
		// Capacity doubles from at least 4 and never exceeds the expected count. For 10 expected
		// results it grows 0 → 4 → 8 → 10, so the array is exactly full when the batch completes.
		if(resultCount >= results.Length)
		{
			Array.Resize(ref results, Math.Min(resultsExpected, Math.Max(4, results.Length * 2)));
		}
		results[resultCount] = new Result(null);
		results[resultCount].hitInfo.damage = damage;
		results[resultCount].hitInfo.impulse = impulse;
		results[resultCount].hitInfo.score = score;
		results[resultCount].hitInfo.Flags = flags;
		results[resultCount].viewID = viewID;
		resultCount++;
		// Only the completed batch is broadcast, and only if the sender's instance is owned here.
		if(resultCount == resultsExpected)
		{
			NetInstance senderInstance = NetInstance.Find(resultSenderID);
			BroadcastHitResults(senderInstance, resultHandlerFunctionName, results);
		}
		StorePending(info.sender);
	}

	/// <summary>
	/// Entry point for ray damage. The order is the same as SphereDamage: debug line, local hits,
	/// broadcast, then the NH_R RPC to all peers when hit sync is on.
	/// </summary>
	public static void RayDamage(Vector3 position, Vector3 direction, float distance, float penetration, float damage, string data, float impulse, NetInstance sender, string handlerFunctionName)
	{
		if(handlerFunctionName == null)
		{
			DebugEx.LogWarning("handlerFunctionName is null");
			return;
		}
		SpawnRay(instance.debugRayLocal, position, direction, distance, penetration, damage, data, impulse);

		Result[] hits = RayDamageLocal(position, direction, distance, penetration, damage, data, impulse, sender, false, Time.realtimeSinceStartup);

		BroadcastHitResults(sender, handlerFunctionName, hits);
		if(DebugEx.Instance.debugSynchronizeHits)
		{
			if(NetworkEx.isClient || NetworkEx.isServer)
			{
				NetworkViewIDEx senderID = sender ? sender.viewID : NetworkViewIDEx.unassigned ;
				rpcNV.RPC("NH_R", RPCMode.All, position, direction, distance, penetration, damage, data, impulse, senderID, handlerFunctionName);
			}
		}
	}

	/// <summary>
	/// Walks every ray hit in order from the start point. Each collider that passes FilterCollider
	/// uses up one unit of penetration, owned or not. Penetration 1.5 therefore reaches two
	/// colliders: 1.5 → 0.5 → -0.5, then it stops. Only owned objects take damage and force.
	/// </summary>
	static Result[] RayDamageLocal(Vector3 position, Vector3 direction, float distance, float penetration, float damage, string data, float impulse, NetInstance sender, bool mustContainNetworkView, float time)
	{
		List<Result> results = new List<Result>();
		TransformHistory.UpdateGhosts(time);
		// Gather hit objects
		RaycastHit[] hitsData = RaycastHitEx.RaycastAllSorted(position, direction, distance);
		foreach(RaycastHit hitData in hitsData)
		{
			Collider ac;
			GameObject ago;
			if(!FilterCollider(hitData.collider, time, out ac, out ago)) continue;
			if(penetration <= 0.0f) break;
			penetration -= 1.0f;
			if(!Net.IsMine(ago, mustContainNetworkView)) continue;

			float affectImpulse = impulse;
			Hitable hw = ComponentEx.FindInParents<Hitable>(ago);
			if(hw)
			{
				HitSourceInfo hitSourceInfo;
				hitSourceInfo.position = hitData.point;
				hitSourceInfo.damage = damage;
				hitSourceInfo.data = data;
				hitSourceInfo.impulse = affectImpulse;
				hitSourceInfo.sender = sender;
				Result result = new Result(hw);
				NetworkViewEx nv = hw.GetComponent<NetworkViewEx>();
				if(nv)
				{
					result.viewID = nv.viewID;
				}
				else
				{
					result.viewID = NetworkViewIDEx.unassigned ;
					DebugEx.LogError("NetHit: Hitables without NetworkViewEx found: " + hw.name);
				}
				result.hitInfo = hw.Hit(hitSourceInfo);
				results.Add(result);
				affectImpulse = result.hitInfo.impulse;
			}
			Rigidbody rw = ComponentEx.FindInParents<Rigidbody>(ago);
			if(rw && !rw.isKinematic && affectImpulse > 0.0f)
			{
				// The push is along the ray direction, scaled by the impulse the Hitable returned.
				// direction is not normalized here.
				rw.AddForceAtPosition(direction * affectImpulse, hitData.point, ForceMode.Impulse);
			}
		}
		return results.ToArray();
	}

    [RPC]
    void NH_R(Vector3 position, Vector3 direction, float distance, float penetration, float damage, string data, float impulse, NetworkViewID senderID, string handlerFunctionName, NetworkMessageInfo info) { NH_R(position, direction, distance, penetration, damage, data, impulse, new NetworkViewIDEx(senderID), handlerFunctionName, new NetworkMessageInfoEx(info)); }
	[RPCEx]
	void NH_R(Vector3 position, Vector3 direction, float distance, float penetration, float damage, string data, float impulse, NetworkViewIDEx senderID, string handlerFunctionName, NetworkMessageInfoEx info)
	{
		// Skips the caller's own copy of the broadcast RPC, since it already applied these hits.
		if(Net.IsMe(info.sender)) return;
		// Get the local object that caused impulse
		NetInstance ni = NetInstance.Find(senderID);
		// Owned objects only, at the latency-adjusted time; the hits go back through SendResults.
		Result[] hits = RayDamageLocal(position, direction, distance, penetration, damage, data, impulse, ni, true, GetDelayedTime(info));
		SendResults(hits, info.sender, senderID, handlerFunctionName);
		SpawnRay(instance.debugRayRemote, position, direction, distance, penetration, damage, data, impulse);
	}
}
