/*
 * Splits incoming remote data on semicolons and hands the parts to Collected subscribers.
 */
using UnityEngine;

public class Collector : MonoBehaviour {

	public event CollectorHandler Collected;

	public void Collect (Net.RemoteData rd){
		if (Collected != null){
			string[] s = rd.data.Split(';');
			Collected(s);
		}
	}
}
