/*
 * Scrolls the iShield material's _Offset from 0 toward 1 at iSpeed per second, wrapping; Awake
 * gives iShield its own material copy to animate.
 */
using UnityEngine;

using HideInInspector = UnityEngine.HideInInspector;

public class UvAnimation : MonoBehaviour
{
	public GameObject iShield;
	public float iSpeed;
	[HideInInspector]
	public Material mMaterial;
	float mTime;

	void Awake ()
	{
		mMaterial = new Material (iShield.renderer.sharedMaterial);
		iShield.renderer.material = mMaterial;
		mTime = 0;
	}
	void Update ()
	{
		
		mTime += Time.deltaTime * iSpeed;
		mMaterial.SetFloat("_Offset", Mathf.Repeat (mTime, 1.0f));
	}
}
