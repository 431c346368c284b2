using UnityEngine;

public class Soul : MonoBehaviour
{
	public bool canBeFollowed = true;
	public GameObject attachedTo = null;

	private float lastAttachedTime = 0.0f;
	private Collider myCollider = null;

	public Vector3 lastGravityUsed = Vector3.zero;
	public Vector3 LastGravityUsed{ get { return lastGravityUsed; } }
	
	private void Awake()
	{
		// Collider is cached because the loop in Update shadows the collider property.
		myCollider = collider;

		// importing horror: gravity area suposes there is a gravity.
		// eh muito facil criar souls sem gravidades. ent particulas
		// dessas souls vao cair eternamente. gravidade desse soul
		// deve ser valida durante o tempo de vida dele, entao bote
		// uma gravidade minima default
		lastGravityUsed = Physics.gravity;
	}

	private void Update()
	{
		if(attachedTo)
		{
			lastAttachedTime = Time.time;
			transform.position = attachedTo.transform.position;
			transform.rotation = attachedTo.transform.rotation;
			lastGravityUsed = Gravitable.GetUsedGravity(attachedTo);
		}
		else if(Time.time > lastAttachedTime + 5.0f)
		{
			GameObjectEx.Destroy(gameObject);
		}
		else
		{
			// While detached, probes a 0.1 radius sphere and reports our collider to any area
			// condition it touches.
			foreach(Collider collider in Physics.OverlapSphere(transform.position, 0.1f))
			{
				ColliderAreaCondition colliderAreaCondition = collider.GetComponent<ColliderAreaCondition>();

				if(colliderAreaCondition)
				{
					colliderAreaCondition.CollideWith(myCollider);
				}
			}
		}
	}
}
