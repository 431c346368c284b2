/*
 * A pike warrior that builds a charge collider in Awake. It is a capsule along the facing, 1.4
 * units in front of the center, on layer 2 and inactive. It has a gravity-free rigidbody fixed to
 * this enemy by a FixedJoint and a HitterCollider with "pike" data, and it is handed to the
 * CharacterAI as chargeGO. Start then sets the collider's default damage from Damage.
 */
using UnityEngine;

public class MukaPikeWarrior : Muka {
    private GameObject chargeCollider;

    protected override void Awake() {
        base.Awake();
		
		
        GameObject go = new GameObject("charge collider");
		CapsuleCollider str_collider = go.AddComponent(typeof(CapsuleCollider)) as CapsuleCollider;
		str_collider.radius = 0.2f;
		str_collider.height = 1.5f;
		str_collider.center = Vector3.zero;
		// In Unity's capsule axes, 2 means Z, so the capsule points forward.
		str_collider.direction = 2;
		go.layer = 2;
		go.transform.rotation = transform.rotation;
		go.transform.position = gameObject.Center() + transform.forward*1.4f;
		go.transform.parent = transform;
      
		GameObjectEx.SetActiveRecursively(go, false);
		Rigidbody str_rigidbody =  go.AddComponent(typeof(Rigidbody)) as Rigidbody;
		str_rigidbody.mass = 5f;
		str_rigidbody.useGravity = false;
		
		FixedJoint joint = go.AddComponent(typeof(FixedJoint)) as FixedJoint;
		// The joint needs a Rigidbody on this enemy.
		joint.connectedBody= rigidbody;
		
		HitterCollider hc = go.AddComponent(typeof(HitterCollider)) as HitterCollider;
		hc.damageData = "pike";

		CharacterAI ai = GetComponent<CharacterAI>();
		ai.chargeGO = go;		
		chargeCollider = go;
    }

    protected override void Start() {
        base.Start();
        // Damage is read in Start, after every Awake, so a Hazard already present by then sets its
        // value.
        HitterCollider hc = chargeCollider.GetComponent<HitterCollider>();
        if (hc) {
            hc.defaultDamage = Damage;
        }
    }
}
