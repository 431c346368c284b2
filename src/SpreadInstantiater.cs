/*
 * Spawns count copies of a named resource at this transform the first time Apply runs, and a
 * second call returns an empty array. Before each copy after the first, the rotation drifts a
 * little further. Each copy gets this body's speed along the new forward direction.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("AtmoGameplay/SpreadInstantiater")]
public class SpreadInstantiater : MonoBehaviourEx
{
	public string resourceName = string.Empty;
	public int count = 1;
	public float precisionLoss = 0.1f;

	private bool applied = false;

	public GameObject[] Apply()
	{
		List<GameObject> result = new List<GameObject>();

		if(!applied)
		{
			Rigidbody rigidbody = base.rigidbody;

			for(int i = 0; i < count; i++)
			{
				GameObject go = AtmoResources.Instantiate(resourceName, base.transform, false);

				if(go)
				{
					result.Add(go);
					// The drift accumulates on this transform, so later copies can stray further
					// from the original aim.
					base.transform.rotation = MathfEx.RotateByPrecision(base.transform.rotation, precisionLoss);

					if(rigidbody)
					{
						//my speed in my old direction
						Rigidbody goRigidbody = go.rigidbody;

						if(goRigidbody)
						{
							goRigidbody.velocity = base.transform.forward * rigidbody.velocity.magnitude;
						}
					}

					// nao confia nao (A inst dos espalhadores eh interpolada e nao vai estar certa)
					if(!isMine)
					{
						// On non-owners the spawning transform is interpolated, so these copies
						// are kept out of explosion handling.
						Explodable.Ignore(go);
					}
				}
			}

			applied = true;
		}

		return result.ToArray();
	}

	private void Start()
	{
		Apply();
	}
}
