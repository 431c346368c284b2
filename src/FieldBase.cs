/*
 * Converts between text and reflected members of map objects. Parse splits a line such as
 * "(1,2,3).0.Door.isOpen=True" into a member path and a value, finds the BaseProp or type that the
 * path names, and resolves a hinted member with GetBestMember. When asked, it then writes the
 * value through reflection. LoadObject turns value text into an object of the member's type, and
 * the ToString helpers and FieldValue.ToString produce text in the same formats. Numbers go
 * through Game.cultureInfo in both directions, so writing and reading agree on the decimal
 * separator; FieldInstance and FieldValue extend this class and share its memberInfo field.
 */
using System;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Globalization;
using UnityEngine;
using System.Collections.Generic;

public class FieldBase
{
    /// <summary>
    /// The value separator splits a line once into member path and value, the instance separator
    /// splits the path into segments, and the list separator splits list values; the other
    /// separators are not referenced in this class.
    /// </summary>
    public const char SEPARATOR_VALUE = '=';
    public const char SEPARATOR_INSTANCE = '.';
    public const char SEPARATOR_LIST = '|';
    public const char SEPARATOR_FIELDVALUES = ';';
    public const char SEPARATOR_BPI_FIELDVALUES = ':';
    public const char SEPARATOR_NAME = '@';
    public const char SEPARATOR_CUSTOM_DATA = '#';

    /// <summary>
    /// Reflected field or property this object refers to; FieldInstance pairs it with an owning
    /// object and FieldValue with a stored value.
    /// </summary>
    public MemberInfo memberInfo;


    /// <summary>
    /// Matches a path segment made of one digit only, so layers 0 to 9 can be written in a path; a
    /// segment like "12" does not match and is treated as a name.
    /// </summary>
    public static Regex LayerRegEx = new Regex(@"^[0-9]$");
	/// <summary>
	/// Groups capture whatever lies between the commas, so a non-numeric part still matches and
	/// then becomes 0 in ParseFloat.
	/// </summary>
	public static Regex ColorRegEx = new Regex(@"^\((.*),(.*),(.*),(.*)\)$");
	public static Regex Vector3RegEx = new Regex(@"^\((.*),(.*),(.*)\)$");
    public static Regex QuaternionRegEx = new Regex(@"^\((.*),(.*),(.*),(.*)\)$");
	/// <summary>
	/// Six groups: the center x, y, z, then the three size numbers, in the order ToStringBounds
	/// writes them.
	/// </summary>
	public static Regex BoundsRegEx = new Regex(@"^\((.*),(.*),(.*),(.*),(.*),(.*)\)$");
    public static Regex BPInsntaceRegEx = new Regex(@"^.*=(.*).\((.*),(.*),(.*)\).(.*).$");
    public static Regex BPIAmbientRegEx = new Regex(@"^.*=(.*)@.*$");



    public string Name
    {
        get
        {
            return memberInfo.Name;
        }
    }

    /// <summary>
    /// Reports whether the path before the first '=' has at least two non-empty '.' segments:
    /// "Door.isOpen=1" gives true, "isOpen=1" gives false, and null or empty text gives false.
    /// </summary>
    public static bool HasInstanceName(string value)
    {

        if (value == null || value == string.Empty)
        {
            return false;
        }

        // A count of 2 keeps any further '=' inside the value; RemoveEmptyEntries means that for
        // "=5" the first entry is "5" itself.
        string[] nameAndValue = value.Split(new char[] { SEPARATOR_VALUE }, 2, StringSplitOptions.RemoveEmptyEntries);

        if (nameAndValue == null || nameAndValue.Length == 0)
        {
            return false;
        }

        string[] names = nameAndValue[0].Split(new char[] { SEPARATOR_INSTANCE }, StringSplitOptions.RemoveEmptyEntries);

        return names != null && names.Length >= 2;
    }

    /// <summary>
    /// Form without a base map item, so only paths with both position and layer, or with a type and
    /// member and no layer, can succeed; values are written and a missing type member is not warned
    /// about.
    /// </summary>
    public static FieldBase Parse(string value)
    {
        return Parse(value, null, true, false);
    }
    /// <summary>
    /// Resolves one serialized line. Segments are classified by shape, not by slot: the first
    /// Vector3RegEx match is the cell, the first single digit is the layer, and the next two
    /// remaining segments are the type name and then the member name. Trace:
    /// "(1,2,3).0.Door.isOpen=True" gives position (1,2,3), layer 0, type "Door" and member
    /// "isOpen", and Map.Get("Door", (1,2,3), 0) supplies the instance. Returns a FieldInstance, or
    /// a FieldValue when neither position nor layer is present; every failure, including
    /// exceptions, logs and returns null.
    /// </summary>
    public static FieldBase Parse(string value, MapItem baseMapItem, bool setValue, bool warnIfInstanceNotFound)
    {
        try
        {
            string[] nameAndValue = value.Split(new char[] { SEPARATOR_VALUE }, 2, StringSplitOptions.RemoveEmptyEntries);
            string[] names = nameAndValue[0].Split(new char[] { SEPARATOR_INSTANCE }, StringSplitOptions.RemoveEmptyEntries);

            string instaceName = string.Empty;
            string typeName = string.Empty;

            Vector3 position = Vector3.zero;
            bool hasPosition = false;

            // Each claimed segment is blanked to string.Empty so that later passes skip it, which
            // is why the name loops below test for empty.
            for (int i= 0; i < names.Length; i++)
            {
                if (names[i] != string.Empty && Vector3RegEx.IsMatch(names[i]))
                {
                    position = (Vector3)(LoadObject(names[i], typeof(Vector3)));
                    hasPosition = true;
                    names[i] = string.Empty;
                    break;
                }
            }

            int layer = 0;

            bool hasLayer = false;
            // The position segment is already blanked, and a single digit never matches
            // Vector3RegEx, so the two passes cannot claim the same segment.
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i] != string.Empty && LayerRegEx.IsMatch(names[i]))
                {
                    layer = int.Parse(names[i]);
                    hasLayer = true;
                    names[i] = string.Empty;
                    break;
                }
            }


            // A position without a layer cannot address an instance because Map.Get needs both; a
            // layer without a position instead takes the base item's cell below.
            if (hasPosition && !hasLayer)
            {
                DebugEx.LogError("Layer not found parsing: " + value);
                return null;
            }


            string name1 = string.Empty;
            for (int i= 0; i < names.Length; i++)
            {
                if (names[i] != string.Empty)
                {
                    name1 = names[i];
                    names[i] = string.Empty;
                    break;
                }
            }

            string name2 = string.Empty;
            for (int i=0;i<names.Length;i++)
            {
                if (names[i] != string.Empty)
                {
                    name2 = names[i];
                    names[i] = string.Empty;
                    break;
                }
            }

            BaseProp instance = null;

            // With two names, the first is the type name and the second is the member name.
            if (name1 != string.Empty && name2 != string.Empty)
            {
                typeName = name1;
                instaceName = name2;

                if (hasPosition  && hasLayer)
                {
                    instance = Map.Get(typeName, position, layer);
                }

                else if (!hasPosition && hasLayer)
                {
                    // Layer only: the cell comes from baseMapItem, so "0.Door.isOpen=True"
                    // addresses the Door at the base item's cell.
                    if (baseMapItem != null)
                    {
                        instance = Map.Get(typeName, baseMapItem.CellPosition, layer);
                    }
                    else
                    {
                        DebugEx.LogWarning("baseMapItem not provided, parsing: " + value);
                        return null;
                    }
                    
                }

                else
                {
                    // Neither position nor layer: the path names a type and one of its members,
                    // and the result is a FieldValue with no target object; setValue is not
                    // consulted here. A type name that System.Type.GetType cannot resolve makes
                    // GetMember throw, and the catch block logs it.
                    FieldValue fieldValue = new FieldValue();
                    fieldValue.memberInfo = FieldBase.GetBestMember(System.Type.GetType(typeName), instaceName);
                    if (fieldValue.memberInfo == null)
                    {
                        if (warnIfInstanceNotFound)
                        {
                            DebugEx.LogWarning("MemberInfo " + typeName + "." + instaceName + " not found, parsing: " + value);
                        }
                        return null;
                    }

                    PropertyInfo pi = fieldValue.memberInfo as PropertyInfo;
                    FieldInfo fi = fieldValue.memberInfo as FieldInfo;

                    string svalue = string.Empty;

                    // A missing value is expected only for reference-valued members (Trigger or
                    // [ReferenceValue]); for others a warning is logged, and the empty string is
                    // still handed to LoadObject below.
                    if (nameAndValue.Length < 2)
                    {
                        Type t = null;

                        if (fi != null)
                        {
                            t = fi.FieldType;
                        }

                        if (pi != null)
                        {
                            t = pi.PropertyType;
                        }

                        if (!ReferenceValue.IsReferenceValue(fieldValue.memberInfo))
                        {
                            DebugEx.LogWarning("Value not found, parsing: " + value + " type: " + t.ToString());
                        }
                    }
                    else
                    {
                        svalue = nameAndValue[1];
                    }

                    if (fi != null)
                    {
                        fieldValue.value = LoadObject(svalue, fi.FieldType);
                    }

                    if (pi != null)
                    {
                        fieldValue.value = LoadObject(svalue, pi.PropertyType);
                    }

                    return fieldValue;
                }
                
            }

            else if (name1 != string.Empty)
            {
                if (baseMapItem == null)
                {
                    DebugEx.LogError("Field name provided, but not the baseMapItem. The instance name cannot be searched. Parsing: " + value);
                    return null;
                }

                instaceName = name1;

                BaseProp[] instances = baseMapItem.GetComponentsInChildren<BaseProp>(true);

                

                foreach (BaseProp bprop in instances)
                {
                    // TryInstantiate returns null when the type has no HintBase-marked member
                    // under that name, so unhinted members never match.
                    FieldInstance instanciated = FieldInstance.TryInstantiate(instaceName, bprop);
                    if (instanciated != null)
                    {
                        typeName = instanciated.instance.GetType().ToString();
                        instance = bprop;
                        break;
                    }
                }

                if (instance == null)
                {
                    DebugEx.LogError("No suitable instance found for the provided field name. Parsing: " + value);
                    return null;
                }
            }

            else
            {
                DebugEx.LogError("No field name was provided, parsing: " + value);
                return null;
            }

            // Reached when Map.Get found nothing at the given cell and layer.
            if (instance == null)
            {
                DebugEx.LogWarning("BaseProp not found parsing: " + value);
                return null;
            }



            FieldInstance fieldInstance = new FieldInstance();
            fieldInstance.instance = instance;
            // The member is looked up again on the instance's runtime type, so the path's type
            // name only selects the instance and the member comes from whatever type Map.Get
            // returned.
            fieldInstance.memberInfo  = GetBestMember(fieldInstance.instance.GetType(), instaceName);
            if (fieldInstance.memberInfo == null)
            {
                DebugEx.LogWarning("MemberInfo not found, parsing: " + value);
                return null;
            }


            // With setValue false the caller only gets the resolved FieldInstance, and the object
            // is left unchanged.
            if (setValue)
            {
                if (nameAndValue.Length < 2)
                {
                    
                    if (!ReferenceValue.IsReferenceValue(fieldInstance.memberInfo))
                    {
                        DebugEx.LogWarning("Value not found trying to set a value, parsing: " + value);
                    }
                }
                else
                {
                    PropertyInfo propertyInfo = fieldInstance.memberInfo as PropertyInfo;
                    FieldInfo fieldInfo = fieldInstance.memberInfo as FieldInfo;



                    // Fields take priority, and a property is written only when the member is not
                    // a field. The text is converted before SetValue, so an exception from
                    // LoadObject leaves the object unmodified.
                    if (fieldInfo != null)
                    {
                        object v = LoadObject(nameAndValue[1], fieldInfo.FieldType);
                        fieldInfo.SetValue(fieldInstance.instance, v);
                    }

                    else if (propertyInfo != null)
                    {
                        object v = LoadObject(nameAndValue[1], propertyInfo.PropertyType);
                        propertyInfo.SetValue(fieldInstance.instance, v, null);
                    }

                    // Notifies the BaseProp with the member name as written in the path, which may
                    // differ in case from memberInfo.Name because the lookup ignores case.
                    instance.OnModified(instaceName);

                }
            }

            return fieldInstance;
        }
        catch (Exception e)
        {
            DebugEx.LogError("Exception parsing: " + value + "\n" + e.ToString());
            return null;
        }
    }


    /// <summary>
    /// Lookup is case-insensitive and covers public instance and static members, including public
    /// static members of base classes; t must not be null.
    /// </summary>
    public static MemberInfo GetBestMember(Type t, string name)
    {
        return GetBestMember(t.GetMember(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy));
    }

    /// <summary>
    /// Keeps only members carrying an attribute assignable to HintBase, read with inherit set to
    /// false, so members without one cannot be parsed. With several candidates, such as names
    /// differing only in case, an error listing them is logged and the first is returned.
    /// </summary>
    public static MemberInfo GetBestMember(MemberInfo[] members)
    {
        if (members == null || members.Length ==0 )
        {
            return null;
        }


        List<MemberInfo> list = new List<MemberInfo>();



        foreach (MemberInfo mi in members)
        {
            bool match = false;

            foreach (HintBase ha in mi.GetCustomAttributes(typeof(HintBase), false))
            {
                if (ha != null)
                {
                    match = true;
                    break;
                }

            }
            if (match)
            {
                list.Add(mi);
            }
        }


        if (list.Count == 0)
        {
            return null;
        }


        if (list.Count > 1)
        {
            DebugEx.LogError("Many members (" + list.Count + ") found!");

            foreach (MemberInfo mi in list)
            {
                DebugEx.LogWarning("" + mi.Name);
            }
        }


        return list[0];
    }

    // TO STRING
    public static string ToStringVector3(Vector3 vector3)
    {
       return "(" + vector3.x.ToString("G", Game.cultureInfo) + "," + vector3.y.ToString("G", Game.cultureInfo) + "," + vector3.z.ToString("G", Game.cultureInfo) + ")";
    }

    /// <summary>
    /// The components are already strings when passed to string.Format, so the {n:G} specifiers add
    /// no further formatting.
    /// </summary>
    public static string ToStringQuaternion(Quaternion quaternion)
    {
        return string.Format (
                                "({0:G},{1:G},{2:G},{3:G})",
                                quaternion.x.ToString("G", Game.cultureInfo),
                                quaternion.y.ToString("G", Game.cultureInfo),
                                quaternion.z.ToString("G", Game.cultureInfo),
                                quaternion.w.ToString("G", Game.cultureInfo)
                            );  
    }

    public static string ToStringColor(Color color)
    {
        return string.Format
                            (
                                "({0:G},{1:G},{2:G},{3:G})", 
                                color.r.ToString("G", Game.cultureInfo),
                                color.g.ToString("G", Game.cultureInfo), 
                                color.b.ToString("G", Game.cultureInfo), 
                                color.a.ToString("G", Game.cultureInfo)
                            );        

    }

    /// <summary>
    /// Writes the center and then the size, each component passed through MathfEx.Round first;
    /// LoadObject for Bounds and LocalBounds reads the six numbers back in this order.
    /// </summary>
    public static string ToStringBounds(Bounds bounds)
    {
        return string.Format
                            (
                                "({0:G},{1:G},{2:G},{3:G},{4:G},{5:G})",
                                MathfEx.Round(bounds.center.x).ToString("G", Game.cultureInfo),
                                MathfEx.Round(bounds.center.y).ToString("G", Game.cultureInfo),
                                MathfEx.Round(bounds.center.z).ToString("G", Game.cultureInfo),
                                MathfEx.Round(bounds.size.x).ToString("G", Game.cultureInfo),
                                MathfEx.Round(bounds.size.y).ToString("G", Game.cultureInfo),
                                MathfEx.Round(bounds.size.z).ToString("G", Game.cultureInfo)
                            );

        
    }

    public static string ToStringLocalBounds(LocalBounds localBounds)
    {
        return ToStringBounds(localBounds.bounds);
    }


    /// <summary>
    /// Converts value text to an object of exactly the given type, because types are compared by
    /// equality and unlisted types end in a logged error and null. Malformed text behaves
    /// differently per type: numbers, colors, bounds and vectors fall back to defaults, while
    /// bool.Parse and Enum.Parse throw, which Parse's catch block turns into a logged null.
    /// </summary>
    public static object LoadObject(string value, Type type)
    {
        // Integers are parsed as floats and then cast, which truncates toward zero: "3.7" gives 3
        // and "-3.7" gives -3, and unparsable text gives 0.
        if (type == typeof(float) || type == typeof(int))
        {
            float f = 0;
            TryParseFloat(value, out f);

            if (type == typeof(float)) return f;
            else
            {
                return (int)f;
            }
        }
        if (type == typeof(bool)) return bool.Parse(value);

        if (type == typeof(string)) return value;

        if (type == typeof(Color))
        {
            Match m = ColorRegEx.Match(value);
            if (m.Success)
            {
                return new Color
                (
                    ParseFloat(m.Groups[1].Value),
                    ParseFloat(m.Groups[2].Value),
                    ParseFloat(m.Groups[3].Value),
                    ParseFloat(m.Groups[4].Value)
                );
            }

            // Text without four parenthesized parts yields black.
            return Color.black;
        }
        if (type == typeof(Bounds) || type == typeof(LocalBounds))
        {
            Match m = BoundsRegEx.Match(value);

            Vector3 center = Vector3.zero;
            // If the text does not match, the center is zero and the size is one; within a match,
            // each unparsable number becomes 0.
            Vector3 extents = Vector3.one;

            if (m.Success)
            {
                float x;
                if (!TryParseFloat(m.Groups[1].Value, out x)) x = 0.0f;
                float y;
                if (!TryParseFloat(m.Groups[2].Value, out y)) y = 0.0f;
                float z;
                if (!TryParseFloat(m.Groups[3].Value, out z)) z = 0.0f;

                center = new Vector3(x, y, z);


                if (!TryParseFloat(m.Groups[4].Value, out x)) x = 0.0f;
                if (!TryParseFloat(m.Groups[5].Value, out y)) y = 0.0f;
                if (!TryParseFloat(m.Groups[6].Value, out z)) z = 0.0f;

                extents = new Vector3(x, y, z);

            }

            // Bounds takes the second argument as its size, which matches what ToStringBounds
            // wrote.
            if (type == typeof(Bounds))
            {
                return new Bounds(center, extents);
            }
            else
            {
                return new LocalBounds(center, extents);
            }
        }

        if (type == typeof(Vector3))
        {
            return ParseVector3(value);
        }


        if (type == typeof(List<BPInstance>))
        {
            List<BPInstance> list = new List<BPInstance>();

            // RemoveEmptyEntries drops the empty piece after the trailing '|' that
            // FieldValue.ToString writes after every item, so "a|b|" reads back as two items and
            // an empty value gives an empty list.
            string[] vectors = value.Split(new char[] { SEPARATOR_LIST }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string vector in vectors)
            {
                list.Add(BPInstance.Parse(vector));
            }
            return list;
        }


        if (type == typeof(List<Vector3>))
        {
            List<Vector3> list = new List<Vector3>();
            string[] vectors = value.Split(new char[] { SEPARATOR_LIST }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string vector in vectors)
            {
                // FieldValue.LoadObject is this same inherited method, so each item goes through
                // the Vector3 branch.
                list.Add((Vector3)FieldValue.LoadObject(vector, typeof(Vector3)));
            }
            return list;
        }

        if (type == typeof(List<string>))
        {
            List<string> list = new List<string>();
            string[] vectors = value.Split(new char[] { SEPARATOR_LIST }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string vector in vectors)
            {
                list.Add(vector);
            }
            return list;
        }


        if (type == typeof(BPIMusic))
        {
            return BPIMusic.Parse(value);
        }

        if (type == typeof(BPISkybox))
        {
            return BPISkybox.Parse(value);
        }

        // The Trigger is built from its expression text, and MapSerializer.IsLoading is passed on
        // to SetExpression.
        if (type == typeof(Trigger))
        {
            Trigger t = new Trigger();
            t.SetExpression(value, null, MapSerializer.IsLoading);
            return t;
        }

        // Enum values are parsed by exact, case-sensitive name, and an unknown name throws.
        if (type == typeof(AreaCondition.PlayerTarget))
        {
            return Enum.Parse(typeof(AreaCondition.PlayerTarget), value);
        }

        if (type == typeof(ConditionItem.Comparision))
        {
            return Enum.Parse(typeof(ConditionItem.Comparision), value);
        }

        if (type == typeof(TimeConditionItem.CountType))
        {
            return Enum.Parse(typeof(TimeConditionItem.CountType), value);
        }

        if (type == typeof(CountConditionItem.CountType))
        {
            return Enum.Parse(typeof(CountConditionItem.CountType), value);
        }

        

        if (type == typeof(PlayerConditionItem.ComparisionTarget))
        {
            return Enum.Parse(typeof(PlayerConditionItem.ComparisionTarget), value);
        }

        if (type == typeof(GravityArea.GravityAttractionMode))
        {
            return Enum.Parse(typeof(GravityArea.GravityAttractionMode), value);
        }

        if (type == typeof(AtmoMusicData))
        {
            return AtmoMusicData.Parse(value);
        }

        if (type == typeof(TakedPictureCamera))
        {
            return TakedPictureCamera.Parse(value);
        }

        // CameraWaypoint is recognized but yields null, without the error that is logged for
        // unknown types.
        if (type == typeof(CameraWaypoint))
        {
            return null;
        }

        if (type == typeof(AbilitiesOptions))
        {
            return AbilitiesOptions.Parse(value);
        }

        DebugEx.LogError("Type (" + type + ") couldn't be parsed " + value);
        return null;
    }
    
    


    public static string ToStringInt(int i)
    {
        return i.ToString(Game.cultureInfo);
    }

    public static string ToStringFloat(float f)
    {
        return ToStringFloat(f, null);
    }

    /// <summary>
    /// Without a format the default float formatting is used; FieldValue passes "F3", which rounds
    /// to three decimals, for example 0.12345 becomes "0.123".
    /// </summary>
    public static string ToStringFloat(float f, string format)
    {
        if (string.IsNullOrEmpty(format))
        {
            return f.ToString(Game.cultureInfo);
        }
        else
        {
            return f.ToString(format, Game.cultureInfo);
        }
    }


    // PARSE
    public static int ParseInt(string s)
    {
        int i = 0;
        int.TryParse(s, NumberStyles.Number, Game.cultureInfo, out i);
        return i;
    }

    public static bool TryParseInt(string s, out int i)
    {
        return int.TryParse(s, NumberStyles.Number, Game.cultureInfo, out i);
    }

    /// <summary>
    /// Both failure and non-finite results give 0, so callers always get a finite number.
    /// </summary>
    public static float ParseFloat(string s)
    {

        float f = 0;
        float.TryParse(s, NumberStyles.Number, Game.cultureInfo, out f);
        if (float.IsNaN(f) || float.IsInfinity(f)) f = 0;
        return f;
    }

    /// <summary>
    /// The out value is reset to 0 when it is not finite, while the return value reports only
    /// whether the text parsed.
    /// </summary>
    public static bool TryParseFloat(string s, out float f)
    {

        bool result = float.TryParse(s, NumberStyles.Number, Game.cultureInfo, out f);
        if (float.IsNaN(f) || float.IsInfinity(f)) f = 0;
        return result;
    }

    /// <summary>
    /// Text without the "(x,y,z)" shape logs a message and gives (0,0,0); a matched but non-numeric
    /// part becomes 0 on its own.
    /// </summary>
    public static Vector3 ParseVector3(string value)
    {
        Match m = Vector3RegEx.Match(value);

        if (m.Success)
        {
            return new Vector3
                (
                    ParseFloat(m.Groups[1].Value),
                    ParseFloat(m.Groups[2].Value),
                    ParseFloat(m.Groups[3].Value)
                );
        }

        DebugEx.Log("Couldn't parse Vextor3, returning 0,0,0");
        return Vector3.zero;
    }

    /// <summary>
    /// Text without four parenthesized parts gives Quaternion.identity.
    /// </summary>
    public static Quaternion ParseQuaternion(string value)
    {
        Match m = QuaternionRegEx.Match(value);

        if (m.Success)
        {
            return new Quaternion
            (
                ParseFloat(m.Groups[1].Value),
                ParseFloat(m.Groups[2].Value),
                ParseFloat(m.Groups[3].Value),
                ParseFloat(m.Groups[4].Value)
            );
        }

        DebugEx.Log("Couldn't parse Quaternion, returning 0,0,0,0");
        return Quaternion.identity;
    }
}
