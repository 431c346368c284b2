/*
 * Extends ShieldAura. After the base update, it hands itself to the protected instance's
 * Customizer as the granite effect every frame. On destroy, after the base cleanup, it clears that
 * effect with null.
 */
using UnityEngine;

public class Granite : ShieldAura 
{
	public Material material;
	public float runMultiplier = 0.5f;
	public float jumpMultiplier = 0.5f;
	
	void Awake()
	{
		Net.EnsureObserverdByReliable(this);
	}
	
	public override void Update()
	{
		base.Update();
		
		if (protectedInstance)
		{
			Customizer c = protectedInstance.GetComponent<Customizer>();
			
			if (c)
				c.SetGraniteEffect(this);
		}
	}	
	
	public override void OnDestroyEx()
	{
		base.OnDestroyEx();
		
		if (protectedInstance)
		{
			Customizer c = protectedInstance.GetComponent<Customizer>();
			
			if (c)
				c.SetGraniteEffect(null);
		}
	}
}
