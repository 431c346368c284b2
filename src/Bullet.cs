/*
 * Hides every child renderer when the bullet wakes and shows them again on its first Update, so it
 * stays invisible until one frame has run.
 */
using UnityEngine;

public class Bullet : Projectile
{
    int frameCount = 0;

	protected override void Awake()
	{
		base.Awake();

        foreach(var r in GetComponentsInChildren<Renderer>())
        {
            r.enabled = false;
        }
	}
    protected override void Update()
    {
        base.Update();

        ++frameCount;
        if(frameCount == 1)
        {
            foreach(var r in GetComponentsInChildren<Renderer>())
            {
                r.enabled = true;
            }
        }
    }
}
