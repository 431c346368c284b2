/*
 * Drives a platform prop that repels bodies through its HitterCollider and answers activations
 * with sound, animation and a squash of its bones. A hit by a locally owned object sends Activate,
 * which stamps timeActivated, a value also streamed by OnSerializeNetworkViewEx. Update turns each
 * stamp change into a one-frame activated flag plus sound and animation, and LateUpdate squashes
 * the bones while that animation runs.
 */
using UnityEngine;

[RequireComponent(typeof(HitterCollider))]
public class JumpingPlatform : BaseProp
{
	/// <summary>
	/// Used as a 0.1 s gap between sounded activations, a crossfade length, an end-of-clip margin
	/// and a dot threshold.
	/// </summary>
	private const float ACTIVATION_TIMEOUT = 0.1f;

	public AudioClip jumpSound;

	[Hint("Throw Velocity", "Velocity it gives.", "3:20:0.5")]
	public float throwForce = 5.0f;
	/// <summary>
	/// Starts at -1 so the first Update copies throwForce into the colliders.
	/// </summary>
	private float lastThrowForce = -1.0f;

	private NetworkViewEx nvCache = null;
	private string currentAnim = string.Empty;

	/// <summary>
	/// Bone squash factor in 0..1; 1 leaves bones in place.
	/// </summary>
	private float k = 1.0f;
	public float k_delta = 0.5f;
	
	private float timeActivated;

	MapItem mi;

	Animation _anim;
	
	[Condition("Activated", "Has this platform been activated?")]
	[HideInInspector]
	public bool activated;
	
	float lastTimeActivated;

	public Transform[] bones;

	/// <summary>
	/// Awake this instance.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		Net.EnsureObserverdByReliable( this );

		// Find collider
		var col = GetComponentInChildren<HitterCollider>();

		// Setup collider
		col.contactHandler = new HitterColliderContactHandler( ContactHandler );
		col.hitableHandler = new HitterColliderHitableHandler( HitableHandler );
		col.HitableReporter += HitableHitted;

		mi = MapItem.FindInParents(gameObject);
		if ( mi ) {
			_anim = mi.GetComponentInChildren<Animation>();
		}
	}

	/// <summary>
	/// Determines whether this instance is mine.
	/// </summary>
	/// <returns>
	/// <c>true</c> if this instance is mine; otherwise, <c>false</c>.
	/// </returns>
	bool IsMine
	{
		get {
			nvCache = Net.FindObserverInChildren( this, nvCache );
			// Mine when no observer is found, when it is locally owned, or when neither client nor
			// server.
			return nvCache == null || Net.IsMine( nvCache ) || !NetworkEx.isClient && !NetworkEx.isServer;
		}
	}

	/// <summary>
	/// Contact handler
	/// </summary>
	/// <param name='contact'>
	/// </param>
	bool ContactHandler( ContactPoint contact )
	{
		if ( !mi )
			return false;
		
		float dot_up = Vector3.Dot( contact.normal, mi.transform.up );
		// Only contacts whose normal is within about 18 degrees of opposite the map item's up
		// pass.
		if( dot_up < -0.95f )
		{
			return true;
		}
		
		return false;
	}

	/// <summary>
	/// Hitable handler
	/// </summary>
	/// <param name='go'>
	/// </param>
	bool HitableHandler( GameObject go )
	{
		// Check owner
		if ( !Net.IsMine( go ) )
			return false;

		// Check collider
		if (go.collider == null || go.collider.isTrigger)
			return false;
		
		// Any object with nonzero gravity passes while throwForce is positive; otherwise only a
		// character holding jump does.
		if( throwForce * Gravitable.GetUsedGravity( go ).sqrMagnitude > 0 )
			return true;
		
		var bh = go.GetComponentInChildren<CharacterBehaviour>();
		return ( bh && bh.inputJump );
	}

	/// <summary>
	/// Hitable hitted.
	/// </summary>
	/// <param name='go'>
	/// </param>
	void HitableHitted( GameObject go )
	{
		// Check owner
		if ( !Net.IsMine(go) )
			return;

		var mapItem = MapItem.FindInParents( gameObject );
		Net.BroadcastRemoteMessage( mapItem, "Activate", string.Empty );
		
		var bh = go.GetComponentInChildren<CharacterBehaviour>();
		if ( bh ) {
			bh.DisableJumpUntilFall();
			// Dot above 0.1 means the two ups are within about 84 degrees; then jump speed is
			// added along the platform's up.
			if ( bh.inputJump && Vector3.Dot( transform.up, bh.transform.up ) > ACTIVATION_TIMEOUT ){
				Vector3 vec = transform.up * bh.JumpSpeed;
				bh.rigidbody.AddForce( vec, ForceMode.VelocityChange );
			}
		}
	}

	/// <summary>
	/// Activate the specified data.
	/// </summary>
	/// <param name='data'>
	/// Data.
	/// </param>
	void Activate( Net.RemoteData data )
	{
		timeActivated = Map.WorldTime;
	}

	void Update()
	{
		if( lastThrowForce != throwForce )
		{
			// Includes inactive colliders; gravity-based repulsion is zeroed so the push is
			// constant.
			var hitters = GetComponentsInChildren<HitterCollider>(true);
			foreach ( var h in hitters )
			{
				h.constantRepulsionForce = throwForce;
				h.gravityRepulsionForce = 0;
			}
			lastThrowForce = throwForce;
		}

		if ( _anim ) {
			if ( !_anim.isPlaying ) {
				var a = _anim.FindAnimation("idle");
				if ( a!=string.Empty )
					_anim.Play( a ); 
			} else {
				if ( currentAnim!=string.Empty ) {
					// When the triggered clip stops or is within 0.1 s of its end, blend to idle
					// and clear currentAnim, which releases the squash.
					if ( !_anim.IsPlaying(currentAnim) || _anim[currentAnim].time > _anim[currentAnim].clip.length-ACTIVATION_TIMEOUT ) {
						var a = _anim.FindAnimation("idle");
						if ( a!=string.Empty )
							_anim.CrossFade( a, ACTIVATION_TIMEOUT );
						currentAnim = string.Empty;
					} 
				}	
			}
		}

		//check signal
		activated = false;
		// Changes arriving by serialization count too; activated stays true for that one frame
		// only.
		if ( lastTimeActivated != timeActivated ) {
			activated = true;
			// A stamp not more than 0.1 s newer only sets activated, with no sound or animation.
			if ( timeActivated > lastTimeActivated + ACTIVATION_TIMEOUT ){
				AudioEx.PlayOneShot( audio, jumpSound );
				if ( _anim ) {
					var a = _anim.FindAnimation("idle",true);
					if ( a!=string.Empty ) {
						if ( _anim.IsPlaying(a) ) {
							_anim.Stop();
							_anim.Play(a,AnimationPlayMode.Stop);
						}  else {
							_anim.CrossFade(a, ACTIVATION_TIMEOUT);
						}
						currentAnim = a;
					}
				}
			}
			lastTimeActivated = timeActivated;
		}
	}

	void LateUpdate()
	{
		if (_anim) {
			if (currentAnim == string.Empty) {
				// Eases k back to 1 at rate 10/s, snapping to 1 once above 0.9.
				k = Mathf.Lerp(k, 1.0f, Mathf.Clamp01(Time.deltaTime * 10.0f));
				if ( k > 0.9f ) {
					k = 1.0f;
				}
			} else  {
				// Target k, capped at 1 before remapping: throwForce 5 and gravity 9.81 give
				// 500/962.4≈0.52; with k_delta 0.5, 1-0.5+0.26=0.76.
				var velocity = Mathf.Min( throwForce * 100f / ( 10f * Physics.gravity.sqrMagnitude ), 1f );
				velocity = 1f - k_delta + velocity * k_delta;

				k = Mathf.Lerp(
					k,
					velocity,
					Mathf.Clamp01( Time.deltaTime * 30.0f ) );
			}

			k = Mathf.Clamp01( k );
		}

		if ( !Mathf.Approximately( k, 1.0f ) )
		{
			var pivot = transform.position;
			var up = transform.up;
			var positions = new System.Collections.Generic.List<Vector3>();
			var good = true;
			foreach( var bone in bones )
			{
				if (bone == null) {
					DebugEx.LogWarning( "JumpingPlatform: transform is null" );
					good = false;
					break;
				}

				var v = bone.position - pivot;
				var dot = Vector3.Dot( v, up );
				// Pulls the bone toward the plane through the pivot by (1-k) of its height along
				// up: k 0.76 and height 1 move it down 0.24.
				var pos = bone.position - dot * (1.0f - k) * up;
				if ( dot > 0.5f ) {
				}
				positions.Add( pos );
			}
			// Positions are gathered first so a null bone leaves every bone unmoved.
			if ( good )
				for( int i=0; i<bones.Length; i++ )
					bones[i].position = positions[i];
		}
	}

	public override void OnSerializeNetworkViewEx( BitStreamEx stream, NetworkMessageInfoEx info )
	{
		// Only timeActivated is streamed; Update detects the change.
		stream.Serialize( ref timeActivated );
	}

	void Restore()
	{
		// Zeroing both stamps together keeps Update from seeing a change.
		timeActivated = 0;
		lastTimeActivated = 0;
		activated = false;
	}
}
