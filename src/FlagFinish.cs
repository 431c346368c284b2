/*
 * Finish flag: the local player sees it opaque and with particles when the rulebook lets them, and
 * half-transparent otherwise. Under the find-finish rule, touching it marks the local player as
 * having found it; skips keeps the chat message to once per character until Restore clears the
 * list.
 */
using UnityEngine;
using System.Collections.Generic;

public class FlagFinish : Flag 
{
	List<Component> skips = new List<Component>();
	
	protected override void Restore ()
	{
		base.Restore ();
		skips.Clear();
	}
	
	protected override void Update()
	{
		if(Ingame.IsActive)
		{
			NetPlayer np = NetPlayer.Me;
			if(np)
			{
				if(Rulebook.ShowFinishFlag(np))
				{
					EmitParticles(true);
					// Only the first material's colour is checked to tell whether the swap is
					// already done, so shaders and colours are rewritten once per state change
					// rather than every frame.
					if(!ColorEx.Equals(renderer.material.color, Color.white))
						foreach(Material m in renderer.materials)
					{
						if(m.shader.name != "Diffuse")
							m.shader = Shader.Find("Diffuse");
						m.color = Color.white;
					}
				}else
				{
					EmitParticles(false);
					if(ColorEx.Equals(renderer.material.color, Color.white))
						foreach(Material m in renderer.materials)
					{
						if(m.shader.name != "Transparent/Diffuse")
							m.shader = Shader.Find("Transparent/Diffuse");
						m.color = new Color(1,1,1,0.5f);
					}
				}
			}
		}
		else if(Design.IsActive)
			RestoreMaterials();
	}
	
	void OnTriggerStay(Collider other)
	{
		if(Rulebook.RuleFindFinish)
		{
			CharacterUserInput cui = (CharacterUserInput)other.GetComponent(typeof(CharacterUserInput));
			if(cui && !skips.Contains(cui))
			{
				NetPlayer np = cui.NetPlayer;
				if(np && np.IsMine)
				{
					if(Rulebook.ShowFinishFlag(np))
					{
						np.FoundFinishFlag = true;
						Chat.SendMessage(string.Empty, np.Nick+" found the finish flag!");
						skips.Add(cui);
						EmitParticles(true);
					}
				}
			}
		}
	}
}
