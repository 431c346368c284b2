/*
 * Binds a hinted member to the object that owns it, so that Parse can write values and ToString
 * can write the line Parse reads back. Value reads the member's current value into a FieldValue,
 * and MapItem finds the map item above the object, which supplies the cell and layer of the
 * written path.
 */
using System;
using System.Reflection;
using UnityEngine;

public class FieldInstance : FieldBase
{
    public object instance;


    public FieldInstance() { }

    public FieldInstance(MemberInfo fi, object instance)
    {
        memberInfo = fi;
        this.instance = instance;
    }

    /// <summary>
    /// When the name has no hinted member, this logs an error but still builds the object with a
    /// null memberInfo; TryInstantiate returns null instead.
    /// </summary>
    public FieldInstance(string fieldName, object instance)
    {
        memberInfo = GetBestMember(instance.GetType(), fieldName);
        if (memberInfo == null)
        {
            DebugEx.LogError("Field name not found: " + instance.GetType() + "." + fieldName);
        }

        this.instance = instance;

    }

    

    public static FieldInstance TryInstantiate(string fieldName, object instance)
    {
        MemberInfo memberInfo = GetBestMember(instance.GetType(), fieldName);
        if (memberInfo != null)
        {
            return new FieldInstance(memberInfo, instance);
        }
        return null;

    }


	/// <summary>
	/// Builds a new snapshot on each read, so later changes to the object do not show in a
	/// FieldValue taken earlier.
	/// </summary>
	public FieldValue Value 
    {
        get
        {
            FieldValue fv = new FieldValue();
            fv.memberInfo = memberInfo;

            PropertyInfo propertyInfo = memberInfo as PropertyInfo;
            FieldInfo fieldInfo = memberInfo as FieldInfo;

            if (fieldInfo != null)
            {
                fv.value = fieldInfo.GetValue(instance);
            }

            else if (propertyInfo != null)
            {
                fv.value = PropertyInfoEx.GetValue(propertyInfo, instance, null);
            }
            return fv;

        }
    }

    /// <summary>
    /// Writes the cell, layer, short type name and member joined by '.', then the value, as in
    /// "(1,2,3).0.Door.isOpen=True". Parse reads this back, taking the layer as a single digit and
    /// finding the instance through Map.Get.
    /// </summary>
    public string ToString(bool includeCellPosition, bool includeValue)
    {
        if (instance == null)
        {
			DebugEx.LogWarning("FieldInstance has null instance: " + (memberInfo != null ? memberInfo.Name : "null"));
            return String.Empty;
        }

        MapItem mapItem = MapItem;

        if (mapItem != null)
        {
            string s = String.Empty;

            if (includeCellPosition)
            {
                s += ToStringVector3(MapItem.CellPosition) + SEPARATOR_INSTANCE;
            }


            s += string.Empty + (int)mapItem.layer + SEPARATOR_INSTANCE;


            s += instance.GetType().Name + SEPARATOR_INSTANCE;

            s += Value.ToString(includeValue);
            return s;
        }
        else
        {
			DebugEx.LogWarning("FieldInstance has null MapItem: " + (memberInfo != null ? memberInfo.Name : "null"));
            return String.Empty;
        }
    }

    public override string ToString()
    {
        return ToString(true, true);
    }

    public MapItem MapItem
    {
        get
        {
            if (instance == null)
			{
				DebugEx.LogWarning("Instance is null: " + (memberInfo != null ? memberInfo.Name : "null"));
				return null;
			}

            // The cast throws for an instance that is not a MonoBehaviour; the null test relies on
            // Unity treating a destroyed object as equal to null.
            MonoBehaviour behaviour = (MonoBehaviour)instance;
            if (behaviour == null)
            {
                DebugEx.Log("MonoBehaviour was destroyed: " + behaviour.GetType());
                return null;
            }

            GameObject go = behaviour.gameObject;
			if (go == null)
			{
				DebugEx.LogWarning("GameObject was destroyed: " + behaviour.name);
				return null;
			}
			return MapItem.FindInParents(go);
        }
    }

    public bool IsOnSameCell(MonoBehaviour other)
    {
        if (other == null) return false;

        MapItem myMapItem = MapItem;
        MapItem otherMapItem = MapItem.FindInParents(other.gameObject);

        // Both map items must exist, and Unity's Vector3 equality compares within a small
        // tolerance.
        return myMapItem && otherMapItem && myMapItem.CellPosition == otherMapItem.CellPosition;
    }
}
