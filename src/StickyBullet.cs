/*
 * Component with one inspector string, stickyObjectName, and an empty OnDestroyEx handler.
 */
using UnityEngine;

public class StickyBullet : MonoBehaviour
{
	public string stickyObjectName = null;

	private void OnDestroyEx()
	{
	}
}
