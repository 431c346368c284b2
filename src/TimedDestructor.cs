/*
 * Counts up the time this object has been alive and, once it passes timeToDestroy, destroys it
 * over the network on the owner. Other peers only hide its renderer and disable the component
 * while they wait for that destruction.
 */
using UnityEngine;

[AddComponentMenu("AtmoGameplay/Timed Destructor")]
public class TimedDestructor : MonoBehaviourEx
{
	private float aliveTime = 0.0f;

	public float timeToDestroy = 7.0f;
	public float AliveTime { get { return aliveTime; } }
	public float AliveTime01 { get { return aliveTime / timeToDestroy; } }

	public float TimeLeft { get { return timeToDestroy - aliveTime; } }
	public float TimeLeft01 { get { return TimeLeft / timeToDestroy; } }

	private void Update()
	{
		aliveTime += Time.deltaTime;

		if(aliveTime > timeToDestroy)
		{
			if(!isMine)
			{
				if(renderer != null)
				{
					renderer.enabled = false;
				}

				enabled = false;

				return;
			}

			Net.Destroy(gameObject);
		}
	}

	#region ReadOnly

	/// <summary>
	/// Suppresses explosion and destroyed effects so that this forced removal shows no destruction
	/// visuals.
	/// </summary>
	private void Restore()
	{
		if(isMine)
		{
			Explodable.Ignore(this.gameObject);
			DestroyedEffect.Ignore(this.gameObject);

			Net.Destroy(gameObject);
		}
	}

	#endregion
}
