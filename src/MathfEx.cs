using UnityEngine;

/// <summary>
/// Math helpers missing from Mathf: the local axes of a rotation, snapping to the grid axes, NaN
/// guards and a few Vector3/Rect utilities.
/// </summary>
public static class MathfEx
{
	/// <summary>The rotation's local up (rotation * Vector3.up).</summary>
	public static Vector3 QuaternionUp(this Quaternion q)
	{
		return q * Vector3.up;
	}

	public static Vector3 QuaternionForward(this Quaternion q)
	{
		return q * Vector3.forward;
	}

	public static Vector3 QuaternionRight(this Quaternion q)
	{
		return q * Vector3.right;
	}

	public static void QuaternionNormalize(ref Quaternion q)
	{
		float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
		if (m > 0f)
		{
			q = new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
		}
	}

	/// <summary>
	/// A NaN value is logged with the context and replaced by identity; returns false when it was
	/// replaced.
	/// </summary>
	public static bool SanityCheck(ref Quaternion q, string context)
	{
		if (float.IsNaN(q.x) || float.IsNaN(q.y) || float.IsNaN(q.z) || float.IsNaN(q.w))
		{
			DebugEx.LogError("NaN quaternion intercepted in: " + context);
			q = Quaternion.identity;
			return false;
		}
		return true;
	}

	/// <summary>A NaN vector is logged with the context and replaced by zero.</summary>
	public static bool SanityCheck(ref Vector3 v, string context)
	{
		if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z))
		{
			DebugEx.LogError("NaN vector intercepted in: " + context);
			v = Vector3.zero;
			return false;
		}
		return true;
	}

	public static bool SanityCheck(ref float f, string context)
	{
		if (float.IsNaN(f))
		{
			DebugEx.LogError("NaN float intercepted in: " + context);
			f = 0f;
			return false;
		}
		return true;
	}

	/// <summary>
	/// Snaps to the nearest of the six unit axes, keeping the sign of the largest component, e.g.
	/// (0.2, -0.9, 0.1) becomes (0, -1, 0). Ties go to x, then y. The zero vector stays zero.
	/// </summary>
	public static Vector3 ToAxis(Vector3 v)
	{
		float ax = Mathf.Abs(v.x);
		float ay = Mathf.Abs(v.y);
		float az = Mathf.Abs(v.z);
		if (ax >= ay && ax >= az)
		{
			return ax > 0f ? new Vector3(v.x > 0f ? 1f : -1f, 0f, 0f) : Vector3.zero;
		}
		if (ay >= az)
		{
			return new Vector3(0f, v.y > 0f ? 1f : -1f, 0f);
		}
		return new Vector3(0f, 0f, v.z > 0f ? 1f : -1f);
	}

	/// <summary>
	/// Snaps to the nearest axis-aligned rotation: up goes to its nearest axis, then forward to the
	/// nearest axis perpendicular to that up.
	/// </summary>
	public static Quaternion ToAxis(Quaternion q)
	{
		Vector3 up = ToAxis(QuaternionUp(q));
		Vector3 forward = QuaternionForward(q);
		forward -= up * Vector3.Dot(forward, up);
		return Quaternion.LookRotation(ToAxis(forward), up);
	}

	/// <summary>True when the rotation's up and forward both lie on an axis (within 0.001).</summary>
	public static bool IsOnAxis(Quaternion q)
	{
		Vector3 up = QuaternionUp(q);
		Vector3 forward = QuaternionForward(q);
		return Approximately(up, ToAxis(up), 0.001f) && Approximately(forward, ToAxis(forward), 0.001f);
	}

	/// <summary>True when the two points are no further apart than epsilon.</summary>
	public static bool Approximately(Vector3 a, Vector3 b, float epsilon)
	{
		return (a - b).sqrMagnitude <= epsilon * epsilon;
	}

	/// <summary>Rounds to the nearest integer (cell indices, whole degrees).</summary>
	public static float Round(float f)
	{
		return Mathf.Round(f);
	}

	public static Vector3 Round(Vector3 v)
	{
		return new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z));
	}

	/// <summary>Rounds each component to the nearest multiple of step.</summary>
	public static Vector3 SafetyClamp(Vector3 v, float step)
	{
		return new Vector3(Mathf.Round(v.x / step) * step, Mathf.Round(v.y / step) * step, Mathf.Round(v.z / step) * step);
	}

	/// <summary>Rounds the euler angles to the nearest multiple of step degrees.</summary>
	public static Quaternion SafetyClamp(Quaternion q, float step)
	{
		return Quaternion.Euler(SafetyClamp(q.eulerAngles, step));
	}

	/// <summary>The largest component, e.g. 2 for (1, 2, 1).</summary>
	public static float Max(Vector3 v)
	{
		return Mathf.Max(v.x, Mathf.Max(v.y, v.z));
	}

	/// <summary>Each component folded to its absolute value, e.g. (-1, 2, -3) gives (1, 2, 3).</summary>
	public static Vector3 Vector3Max(Vector3 v)
	{
		return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
	}

	/// <summary>Orders by x, then y, then z.</summary>
	public static int Vector3Comparison(Vector3 a, Vector3 b)
	{
		int c = a.x.CompareTo(b.x);
		if (c != 0) return c;
		c = a.y.CompareTo(b.y);
		if (c != 0) return c;
		return a.z.CompareTo(b.z);
	}

	/// <summary>
	/// Deviates the rotation's forward at random: the new forward is the old one plus a random
	/// offset up to precisionLoss long, so 0 gives the rotation back unchanged.
	/// </summary>
	public static Quaternion RotateByPrecision(Quaternion q, float precisionLoss)
	{
		Vector3 deviated = Vector3.forward + Random.insideUnitSphere * precisionLoss;
		return q * Quaternion.FromToRotation(Vector3.forward, deviated);
	}

	/// <summary>
	/// The 8 corners of the bounds grown by offset on every side (negative shrinks); corner i takes
	/// max x when (i &amp; 1), max y when (i &amp; 2) and max z when (i &amp; 4). Null when the shrink
	/// leaves nothing.
	/// </summary>
	public static Vector3[] Cube(Bounds bounds, float offset)
	{
		Vector3 e = bounds.extents + Vector3.one * offset;
		if (e.x < 0f || e.y < 0f || e.z < 0f)
		{
			return null;
		}
		Vector3[] cube = new Vector3[8];
		for (int i = 0; i < 8; i++)
		{
			cube[i] = bounds.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
		}
		return cube;
	}

	public static Rect Lerp(Rect a, Rect b, float t)
	{
		return new Rect(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t), Mathf.Lerp(a.width, b.width, t), Mathf.Lerp(a.height, b.height, t));
	}

	/// <summary>Clamps the edges of the rect into 0..1 (a camera viewport).</summary>
	public static Rect Clamp01(Rect r)
	{
		float x = Mathf.Clamp01(r.x);
		float y = Mathf.Clamp01(r.y);
		return new Rect(x, y, Mathf.Clamp01(r.x + r.width) - x, Mathf.Clamp01(r.y + r.height) - y);
	}

	/// <summary>
	/// Moves the rect inside bounds; with fitSize a rect bigger than bounds is first shrunk to
	/// them.
	/// </summary>
	public static Rect EnsureRectInBounds(Rect rect, Rect bounds, bool fitSize)
	{
		if (fitSize)
		{
			rect.width = Mathf.Min(rect.width, bounds.width);
			rect.height = Mathf.Min(rect.height, bounds.height);
		}
		rect.x = Mathf.Max(bounds.x, Mathf.Min(rect.x, bounds.x + bounds.width - rect.width));
		rect.y = Mathf.Max(bounds.y, Mathf.Min(rect.y, bounds.y + bounds.height - rect.height));
		return rect;
	}

	/// <summary>
	/// Real roots of a*t^2 + b*t + c = 0, smaller first; false (and both 0) when there are none.
	/// With a = 0 the single root of b*t + c is given twice.
	/// </summary>
	public static bool Cuadratic(float a, float b, float c, out float t1, out float t2)
	{
		t1 = 0f;
		t2 = 0f;
		if (a == 0f)
		{
			if (b == 0f)
			{
				return false;
			}
			t1 = t2 = -c / b;
			return true;
		}
		float d = b * b - 4f * a * c;
		if (d < 0f)
		{
			return false;
		}
		float s = Mathf.Sqrt(d);
		t1 = (-b - s) / (2f * a);
		t2 = (-b + s) / (2f * a);
		if (t1 > t2)
		{
			float t = t1;
			t1 = t2;
			t2 = t;
		}
		return true;
	}
}
