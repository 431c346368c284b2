/*
 * Draws a jagged line from this object to a networked target instance or a fixed position,
 * rebuilding random segments every unpaused frame and syncing both targets.
 */
using UnityEngine;

[AddComponentMenu("Effects/Line Renderer Effect")]
public class LineRendererEffect : MonoBehaviourEx {
	public NetInstance targetInstance;
	public Vector3 targetPosition;

	private LineRenderer LR;
	private bool lastInstancePositionIsValid;
	private Vector3 lastInstancePosition;
	private int shouldBeEnabledCount;
	
	public float arcLength = 2.0f;
	public float arcVariation = 2.0f;
	public float inaccuracy = 1.0f;
	
	void Awake(){
		Net.EnsureObserverdByReliable(this);
		
		LR = GetComponent<LineRenderer>();
		if (LR) {
			LR.enabled = false;
		} else {
			DebugEx.LogError("LineRenderer not found!");
		}
	}
	
	void Update(){
		Vector3 currentTargetPosition;
		if(targetInstance){
			currentTargetPosition = targetInstance.transform.position;
			lastInstancePosition = currentTargetPosition;
			lastInstancePositionIsValid = true;
		}else if(lastInstancePositionIsValid){
			currentTargetPosition = lastInstancePosition;
			if(isMine)
				targetPosition = lastInstancePosition;
		}else{
			currentTargetPosition = targetPosition;
		}
		
		// A zero position counts as no target, which clears the line and resets the frame counter.
		if(LR && currentTargetPosition != Vector3.zero){
			if(!Map.IsPaused){
				Vector3 lastPos = transform.position;
				int i = 1;
				LR.SetVertexCount(1);
				LR.SetPosition(0, transform.position);
				// Adds segments until within 0.5 units of the target. Each length comes from
				// Random.Range(arcLength*arcVariation, arcLength); the defaults give bounds of 4
				// and 2.
				while (Vector3.Distance(currentTargetPosition, lastPos) > 0.5f) {
					LR.SetVertexCount(i+1);
					var dir = currentTargetPosition - lastPos;
					dir.Normalize();
					dir = Randomize(dir, inaccuracy);
					dir *= Random.Range(arcLength*arcVariation, arcLength) ;
					dir += lastPos;
					LR.SetPosition(i, dir);
					lastPos = dir;
					++i;
				}
				// Paused frames neither count nor reset, and the line shows only after more than
				// two drawn frames.
				++shouldBeEnabledCount;
			}
		}else{
			shouldBeEnabledCount = 0;
			LR.SetVertexCount(0);
		}
		LR.enabled = (shouldBeEnabledCount > 2);
	}
	
	/// <summary>
	/// Adds per-axis jitter up to inaccuracy2, then renormalizes, so the result is still a unit
	/// direction.
	/// </summary>
	private Vector3 Randomize(Vector3 v3, float inaccuracy2) {
		v3 += new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * inaccuracy2;
		v3.Normalize();
		return v3;
	}

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info) {
		stream.Serialize(ref targetInstance);
		stream.Serialize(ref targetPosition);
	}
}
