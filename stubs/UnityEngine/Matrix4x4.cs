// Stand-in for UnityEngine's Matrix4x4: 4x4 matrix (mRowColumn fields) with TRS, product and affine point transform.
using System;

namespace UnityEngine
{
	[Serializable]
	public struct Matrix4x4
	{
		public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

		public static Matrix4x4 identity { get { Matrix4x4 m = new Matrix4x4(); m.m00 = m.m11 = m.m22 = m.m33 = 1f; return m; } }

		public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
		{
			Vector3 c0 = q * new Vector3(s.x, 0f, 0f), c1 = q * new Vector3(0f, s.y, 0f), c2 = q * new Vector3(0f, 0f, s.z);
			Matrix4x4 m = new Matrix4x4();
			m.m00 = c0.x; m.m10 = c0.y; m.m20 = c0.z;
			m.m01 = c1.x; m.m11 = c1.y; m.m21 = c1.z;
			m.m02 = c2.x; m.m12 = c2.y; m.m22 = c2.z;
			m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z; m.m33 = 1f;
			return m;
		}

		public Vector3 MultiplyPoint3x4(Vector3 v)
		{
			return new Vector3(m00 * v.x + m01 * v.y + m02 * v.z + m03, m10 * v.x + m11 * v.y + m12 * v.z + m13, m20 * v.x + m21 * v.y + m22 * v.z + m23);
		}

		float[] Cells() { return new float[] { m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33 }; }

		public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
		{
			float[] a = lhs.Cells(), b = rhs.Cells(), c = new float[16];
			for (int r = 0; r < 4; r++)
				for (int k = 0; k < 4; k++)
					c[r + k * 4] = a[r] * b[k * 4] + a[r + 4] * b[k * 4 + 1] + a[r + 8] * b[k * 4 + 2] + a[r + 12] * b[k * 4 + 3];
			Matrix4x4 m;
			m.m00 = c[0]; m.m10 = c[1]; m.m20 = c[2]; m.m30 = c[3]; m.m01 = c[4]; m.m11 = c[5]; m.m21 = c[6]; m.m31 = c[7];
			m.m02 = c[8]; m.m12 = c[9]; m.m22 = c[10]; m.m32 = c[11]; m.m03 = c[12]; m.m13 = c[13]; m.m23 = c[14]; m.m33 = c[15];
			return m;
		}

		public override bool Equals(object other)
		{
			if (!(other is Matrix4x4)) return false;
			float[] a = Cells(), b = ((Matrix4x4)other).Cells();
			for (int i = 0; i < 16; i++) if (!a[i].Equals(b[i])) return false;
			return true;
		}
		public override int GetHashCode() { int h = 0; foreach (float f in Cells()) h = h * 31 ^ f.GetHashCode(); return h; }
		public override string ToString()
		{
			return string.Format("{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n{4:F5}\t{5:F5}\t{6:F5}\t{7:F5}\n{8:F5}\t{9:F5}\t{10:F5}\t{11:F5}\n{12:F5}\t{13:F5}\t{14:F5}\t{15:F5}\n",
				m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
		}
	}
}
