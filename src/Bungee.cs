/*
 * Enemy that starts with attacking turned off and turns attacking on after being hit, but only
 * where its AI is locally owned.
 */
using UnityEngine;

public class Bungee : Enemy
{
	Hitable hitable;

	protected override void Start()
	{
		base.Start();
		
		ai.triesToAttack = false;
		
		hitable = GetComponent<Hitable>();
		hitable.Hitted += OnHitted;
	}
	
	public void OnHitted(HitableBase hitable, HitSourceInfo info, ref HitResultInfo result)
	{
		if(ai.isMine)
		{
			ai.triesToAttack = true;
		}
	}
}
