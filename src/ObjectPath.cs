/*
 * Pairs a Unity object with a path string, with value equality, a matching hash and a sort order
 * by path and then by object name.
 */
using UnityEngine;

public class ObjectPath
{
	public UnityEngine.Object o;
	public string path;
	
	public ObjectPath(UnityEngine.Object o, string path)
	{
		this.o = o;
		this.path = path;
	}
	
	public override bool Equals(System.Object obj)
	{
		if (obj is ObjectPath)
		{
			ObjectPath op = (ObjectPath)obj;
			return o == op.o && path == op.path;
		}

		// A non-ObjectPath argument falls back to reference equality.
		return base.Equals(obj);
	}

	public override int GetHashCode()
	{
		return (o ? o.GetHashCode() : 0) + (path != null ? path.GetHashCode() : 0);
	}
	
	/// <summary>
	/// Reference-equal pairs compare as 0. Distinct pairs that tie on both path and name log an
	/// error and still return 0.
	/// </summary>
	public static int Comparison(ObjectPath op1, ObjectPath op2)
	{
		if (op1 == op2)
		{
			return 0;
		}

		int val = op1.path.CompareTo(op2.path);
		if (val != 0)
		{
			return val;
		}

		val = op1.o.name.CompareTo(op2.o.name);
		if (val != 0)
		{
			return val;
		}

		DebugEx.LogError("ObjectPath Comparison is zero: " + op1.path + " vs " + op2.path);
		return 0;
	}
}
