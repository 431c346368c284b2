/*
 * Plays random idle variations on a character. On the owning instance a timer fires every
 * minFrequency to maxFrequency seconds and broadcasts a CIAnim message with a chosen name. The
 * handler cross-fades to that animation and queues idle behind it.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Char/CIAnimator")]
public class CIAnimator : MonoBehaviour
{
	public float minFrequency = 5.0f;
	public float maxFrequency = 30.0f;
	public string[] randomAnimNames;

	public AudioClip[] clips;

	static string IDLE = "idle";

	float nextAnimTime;

	Animation anim;

	bool isMine;

	void Awake()
	{
		Net.RegisterClips(clips);
	}
	void OnCustomized(Customizer customizer)
	{
		anim = (Animation)GetComponentInChildren(typeof(Animation));
		if (anim && anim[IDLE] != null)
		{
			anim.Play(IDLE);
		}

		isMine = Net.IsMine(gameObject);
		RecalculateNextTime();
	}

	void RecalculateNextTime()
	{
		nextAnimTime = Time.time + Random.Range(minFrequency, maxFrequency);
	}

	void Update()
	{
		// nextAnimTime stays 0 until OnCustomized runs, which keeps the timer off before then.
		if (anim && isMine && nextAnimTime != 0.0f)
		{
			if (Time.time > nextAnimTime)
			{
				var animName = GetRandomAnimName();
				if (animName != string.Empty)
				{
					Net.BroadcastRemoteMessage(gameObject, "CIAnim", animName, true);
				}
				RecalculateNextTime();
			}

			if (!anim.isPlaying && anim[IDLE] != null)
			{
				anim.Play(IDLE);
			}
		}
	}

	void CIAnim(Net.RemoteData rd)
	{
		if (anim)
		{
			string animName = rd.data;
			
			// Stopping first restarts an animation that is already playing instead of continuing
			// it.
			if (anim.IsPlaying(animName))
			{
				anim.Stop();
			}
			anim.CrossFade(animName, 0.1f);

			if (anim[IDLE] != null)
			{				
				anim.PlayQueued(IDLE, QueueMode.CompleteOthers);
			}
		}
	}

	string GetRandomAnimName()
	{
		// With no names configured, it picks uniformly among the Animation's states other than
		// idle, and returns empty when there are none.
		if (randomAnimNames.Length == 0)
		{
			if (anim)
			{
				var tokens = new List<string>();
				foreach (AnimationState state in anim)
				{
					if (!tokens.Contains(state.name) && state.name != CIAnimator.IDLE)
					{
						tokens.Add(state.name);
					}

				}

				if (tokens.Count > 0)
				{
					return tokens[UnityEngine.Random.Range(0, tokens.Count)];
				}
			}
			return string.Empty;
		}
		else
		{
			return randomAnimNames[UnityEngine.Random.Range(0, randomAnimNames.Length)];
		}
	}
}
