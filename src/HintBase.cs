/*
 * Declares the attributes that mark and describe editable members. Only attributes derived from
 * HintBase make a member visible to FieldBase.GetBestMember, while the others are plain markers.
 * Hint carries a colon-separated range string that its properties read by position, ReferenceValue
 * tells Parse when a missing value is acceptable, and EnumLabels supplies display names for enum
 * values.
 */
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Applies to fields and properties, once per member, and subclasses carry this usage.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public class HintBase : Attribute
{
    public HintBase() { }
}

public class HintTitled : HintBase
{
    public string title;
    public string description;

    public HintTitled(string p_title, string p_description)
    {
        this.title = p_title;
        this.description = p_description;
    }
}

/// <summary>
/// The range is split on ':'. Numeric members read it as "min:max:increment", so "0:10:0.5" gives
/// Min 0, Max 10 and Increment 0.5; text members read it as "maxChars:height:charsPerLine".
/// </summary>
public class Hint : HintTitled
{
    public string range;
    public bool displayAsInteger;

    public Hint(string p_title, string p_description, string p_range) : base(p_title, p_description)
    {
        this.range = p_range;
        displayAsInteger = false;
    }

    /// <summary>
    /// The last argument is stored in displayAsInteger.
    /// </summary>
    public Hint(string p_title, string p_description, string p_range, bool p_showAsFloat) : base(p_title, p_description)
    {
        this.range = p_range;
        this.displayAsInteger = p_showAsFloat;
    }

    public float Min
    {
        get
        {
            float f = 0;

            // An unparsable part gives 0. Max, Increment and TextFieldHeight index the split
            // result directly, so the range needs enough parts for the index they read.
            FieldBase.TryParseFloat(range.Split(':')[0], out f);

            return f;
        }
    }

    public float Max
    {
        get
        {
            float f = 0;

            FieldBase.TryParseFloat(range.Split(':')[1], out f);

            return f;
        }
    }

    public float Increment
    {
        get
        {
            float f = 0;

            FieldBase.TryParseFloat(range.Split(':')[2], out f);

            return f;
        }
    }

    /// <summary>
    /// Counts the characters of the range string, not its parts.
    /// </summary>
    public int RangeLength
    {
        get
        {
            return range.Length;
        }
    }

    public float MaxChars
    {
        get
        {
            float f = 0;

            FieldBase.TryParseFloat(range.Split(':')[0], out f);

            return f;
        }
    }

    public float TextFieldHeight
    {
        get
        {
            float f = 0;

            FieldBase.TryParseFloat(range.Split(':')[1], out f);

            return f;
        }
    }

    /// <summary>
    /// True only when a third part exists and parses to a non-zero integer: "200:60:40" is
    /// multi-line, while "200:60" and "200:60:0" are not.
    /// </summary>
    public bool MultiLine
    {
        get
        {
            int maxCharsPerLine = 0;

            string[] ranges = range.Split(':');

            if (2 < ranges.Length)
            { 
                FieldBase.TryParseInt(ranges[2], out maxCharsPerLine); 

                return (maxCharsPerLine != 0);
            }

            return false;
        }
    }
}

/// <summary>
/// This and the similar marker attributes here do not derive from HintBase, so on their own they do
/// not make a member resolvable.
/// </summary>
public class ShowOnDevModeOnly : Attribute
{
    public ShowOnDevModeOnly() { }
}

public class Protected : Attribute
{
    public Protected() { }
}



public class HideOnBPInstance : Attribute
{
    public HideOnBPInstance() { }
}

/// <summary>
/// Derives from HintBase, so members marked with it, with HintNoSerializedOnMap or with Condition
/// are still found by GetBestMember.
/// </summary>
public class HintPrivate : HintBase
{
    public HintPrivate() { }
}





public class HintNoSerializedOnMap : HintPrivate
{
    public HintNoSerializedOnMap() { }
}



public class Condition : HintPrivate
{
    public string title;
    public string description;

    public Condition(string p_title, string p_description)
    {
        title = p_title;
        description = p_description;
    }
}



public class Local : Attribute
{
    public Local() { }
}



public class LocalOnItem : Attribute
{
    public LocalOnItem() { }
}



public class ReferenceValue : Attribute
{
    public ReferenceValue() { }

    /// <summary>
    /// True for members typed Trigger or marked [ReferenceValue], with inherited attributes
    /// included; Parse then accepts a line without a value and logs no warning.
    /// </summary>
    public static bool IsReferenceValue(MemberInfo memberInfo)
    {
        PropertyInfo propertyInfo = memberInfo as PropertyInfo;
        FieldInfo fieldInfo = memberInfo as FieldInfo;

        if ((fieldInfo != null && fieldInfo.FieldType == typeof(Trigger)) || (propertyInfo != null && propertyInfo.PropertyType == typeof(Trigger)))
        {
            return true;
        }

        if (memberInfo.IsDefined(typeof(ReferenceValue), true))
        {
            return true;
        }

        return false;
    }
}



public class DefaultCondition : Attribute
{
    public string variableName;

    public DefaultCondition(string variableName)
    {
        this.variableName = variableName;
    }
}

public class EnumLabels : Attribute
{
    public string[] labels;

    public EnumLabels(string[] labels)
    {
        this.labels = labels;
    }

    /// <summary>
    /// Splitting on ',' keeps surrounding spaces, so "Open, Closed" gives " Closed" as the second
    /// label.
    /// </summary>
    public EnumLabels(string labelsSepparatedByComma)
    {
        this.labels = labelsSepparatedByComma.Split(',');
    }

    /// <summary>
    /// Returns the enum's names unless the enum carries an EnumLabels with exactly as many labels,
    /// which then replace the names one for one. A count mismatch falls back to the names, and a
    /// null or non-enum type gives null.
    /// </summary>
    public static string[] GetLabels(Type type)
    {
        if (type == null || !type.IsEnum)
        {
            return null;
        }

        EnumLabels enumLabels = null;

        foreach (EnumLabels instance in type.GetCustomAttributes(typeof(EnumLabels), false))
        {
            enumLabels = instance;
            break;
        }

        string[] names = Enum.GetNames(type);

        string[] labels = names;



        if (enumLabels != null)
        {
            int count = enumLabels.labels.Length;
            if (count == names.Length)
            {
                labels = enumLabels.labels;
            }
        }

        return labels;
    }

    /// <summary>
    /// Finds the value's name among Enum.GetNames and returns the label at the same index; a name
    /// not in that list, such as a combination of flags, logs an error and gives an empty string.
    /// </summary>
    public static string GetLabel(Enum e)
    {
        Type type = e.GetType();
        string[] labels = GetLabels(type);
        Array values = Enum.GetNames(type);

        string name = e.ToString();

        for (int i = 0; i < values.Length; i += 1)
        {
            string v = (string)values.GetValue(i);


            if (v == name)
            {
                return labels[i];
            }
        }

        DebugEx.LogError("No label found for an enumeration: " + name);
        return String.Empty;
    }

}
