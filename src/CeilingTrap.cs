/*
 * Moves a hazard back and forth along its parent's down axis in a cosine cycle while its map item
 * is in the map, sliding the rigidbody from the position captured in Awake. Awake also hooks the
 * required HitterCollider, so a contact counts only when its normal points mostly along the
 * parent's up axis.
 */
using UnityEngine;

[RequireComponent(typeof(HitterCollider))]
public class CeilingTrap : Hazard
{
	[Hint("Speed", "How fast it moves.", "0:10:0.1")]
	public float fallSpeed;

	[Hint("Fall Length", "How much it falls.", "0:10:0.25")]
	public float fallLength;
	
	[Hint("Start Offset", "Starting position of the spike trap. 0.0 is highest point, 1.0 is lowest point.", "0:1:0.05")]
	public float startOffset;
	
	Vector3 startPosition;
	
	MapItem mapItem;
	
	MapItem MapItem
	{
		get{
			if(mapItem == null)
				mapItem = global::MapItem.FindInParents(gameObject);
			return mapItem;
		}
	}
	
	protected override void Awake()
	{
		base.Awake();
		startPosition = transform.position;
		HitterCollider hc = (HitterCollider)GetComponent(typeof(HitterCollider));
		hc.contactHandler = ContactHandler;
	}

	void Restore()
	{
		transform.position = startPosition;
	}
	
	bool ContactHandler(ContactPoint contact)
	{
		return Vector3.Dot(contact.normal, transform.parent.up) > 0.1f;
	}
	
	void FixedUpdate()
	{
		if(MapItem != null && mapItem.IsInMap)
		{
			if(fallLength > 0.0f)
			{
				float len = fallLength;
				float len2 = len*0.5f;
				float speed = fallSpeed/len2;
				// offset runs from 0 to fallLength. With fallLength 2 and startOffset 0, len2 is 1
				// and offset is 1 - cos(...), so it is 0 at the phase start and 2 half a cycle
				// later; startOffset shifts the phase by a fraction of a full turn.
				float offset = len2 - Mathf.Cos(Map.WorldTime * speed + startOffset*Mathf.PI*2) * len2;
				rigidbody.MovePosition(startPosition - transform.parent.up * offset);
			}else
			{
				rigidbody.MovePosition(startPosition);
			}
		}
	}
}
