/*
 * Pairs a member with a value that has no owning object and writes them as "name=value" text in
 * the formats LoadObject reads. FieldInstance.ToString takes the part of its line after the type
 * name from here, and ToString(false) gives the member name alone.
 */
using System;
using System.Reflection;
using UnityEngine;
using System.Collections.Generic;

public class FieldValue : FieldBase
{
    public object value;

    public FieldValue(){}

    public FieldValue(MemberInfo fi, object value)
    {
        memberInfo = fi;
        this.value = value;
    }

    public string ToString(bool includeValue)
    {
        if (!includeValue)
        {
            return memberInfo.Name;
        }

        string s = memberInfo.Name + SEPARATOR_VALUE;

        PropertyInfo propertyInfo = memberInfo as PropertyInfo;
        FieldInfo fieldInfo = memberInfo as FieldInfo;

        Type type = null;
        if (fieldInfo != null) type = fieldInfo.FieldType;
        else if (propertyInfo != null) type = propertyInfo.PropertyType;


        // Each list item is followed by '|', so ["a","b"] gives "name=a|b|", and LoadObject drops
        // the trailing empty piece; a null list logs an error and leaves just "name=".
        if (type == typeof(List<BPInstance>))
        {

            List<BPInstance> instances = (List<BPInstance>)value;

            if (instances == null) DebugEx.LogError("List of BPInstance is null");
            else
            foreach (BPInstance bpi in instances)
            {
                if (bpi != null)
                {
                    s = s + bpi.ToString() + SEPARATOR_LIST;
                }
                else
                {
                    DebugEx.Log("bpi is null");
                }
            }

        }
        else if (type == typeof(List<Vector3>))
        {

            if (value == null) DebugEx.LogError("List of Vector3 is null");
            else
            {
                List<Vector3> vectors = (List<Vector3>)value;

                foreach (Vector3 vector in vectors)
                {
                    s = s + ToStringVector3(vector) + SEPARATOR_LIST;
                }
            }

        }

        else if (type == typeof(List<string>))
        {
            if (value == null) DebugEx.LogError("List of string is null");
            else
            {
                List<string> strings = (List<string>)value;

                foreach (string str in strings)
                {
                    s = s + str + SEPARATOR_LIST;
                }
            }

        }
        else if (type == typeof(Vector3))
        {
            s += ToStringVector3((Vector3)value);
        }
        else if (type == typeof(Bounds))
        {
            s += ToStringBounds((Bounds)value);
        }
        else if (type == typeof(LocalBounds))
        {
            s += ToStringLocalBounds((LocalBounds)value);
        }
        else if (type == typeof(Trigger))
        {
            s += value != null ? ((Trigger)value).Expression : string.Empty;
        }

        else if (type == typeof(Color))
        {
            s += ToStringColor((Color)value);
        }

        else if (type == typeof(float))
        {
            // Floats are fixed to three decimals, so 1.23456 is stored as "1.235" and the extra
            // precision is lost on reload.
            s += ToStringFloat((float)value, "F3");
        }

        else
        {
            // Other types use their own ToString; a bool gives "True", which bool.Parse accepts. A
            // null value here empties the whole result, name included.
            if (value == null)
            {


                DebugEx.LogError("FieldValue has null value: " + (memberInfo != null ? memberInfo.Name : "null"));
                s = String.Empty;
            }
            else
            {
                s = s + value.ToString();
            }

        }
        return s;

    }

    public override string ToString()
    {
        return ToString(true);
    }
}
