/*
 * Serializable pair of float bounds that offers a random value between them, their midpoint (2 and
 * 6 give 4), and a test for both bounds being zero.
 */
using System;

[Serializable]
public class MinMaxRange
{
	public float min;
	public float max;
	
	public MinMaxRange(float min, float max)
	{
		this.min = min;
		this.max = max;
	}
	
	public float Rnd {
		get {
		return UnityEngine.Random.Range(min, max);
		}
	}
	
	public float Average {
		get {
			return (min + max) * 0.5f;
		}
	}
	
	public bool IsZero {
		get {
			return min == 0 && max == 0;
		}
	}
}
