// Stand-in for UnityEngine's Random: uniform values, ranges, unit-sphere points and rotations (System.Random underneath).
using System;

namespace UnityEngine
{
	public sealed class Random
	{
		/// <summary>
		/// This generator is built once with the default seed and can't be reseeded, whereas
		/// Unity's Random has a settable seed property.
		/// </summary>
		static readonly System.Random s_Rng = new System.Random();

		// In [0, 1], both ends included, as Unity's.
		public static float value { get { return (float)(s_Rng.Next(0x1000000 + 1) / (double)0x1000000); } }

		public static float Range(float min, float max) { return min + (max - min) * value; }
		public static int Range(int min, int max)
		{
			if (max > min) return min + s_Rng.Next(max - min);
			if (max < min) return min - s_Rng.Next(min - max);
			return min;
		}
		public static Vector3 insideUnitSphere
		{
			get
			{
				Vector3 v;
				do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f);
				return v;
			}
		}
		public static Vector3 onUnitSphere
		{
			get
			{
				Vector3 v;
				do v = insideUnitSphere; while (v.sqrMagnitude < 1E-06f);
				return v.normalized;
			}
		}
		public static Quaternion rotation
		{
			get
			{
				// Uniform random unit quaternion (Shoemake).
				double u1 = s_Rng.NextDouble(), u2 = s_Rng.NextDouble() * 2 * Math.PI, u3 = s_Rng.NextDouble() * 2 * Math.PI;
				double a = Math.Sqrt(1 - u1), b = Math.Sqrt(u1);
				return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
			}
		}
	}
}
