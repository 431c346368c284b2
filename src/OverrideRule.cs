using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class Rule : Attribute { }

// This means that the game will act like it is a normal game, but will add restrictions (call it rules) to balance the game 
public class GeneralRule : Rule { }

// This means that the game will be no different from the outside, but the marked variable will affect the way people play
// i.e. movement speed is considered a multiplayer rule
public class MultiplayerRule : Rule { }

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class OverrideRule : Attribute
{
	public string title;
    public string description;
    /// <summary>
    /// Expected form is "min:max:increment", for example "0:10:0.5", giving Min 0, Max 10 and
    /// Increment 0.5.
    /// </summary>
    public string range; // (min:max:increment)
	public OverrideRule(string p_title, string p_description, string p_range) 
	{
	    title = p_title;
	    description = p_description;
	    range = p_range;
	}

    public float Min
    {
        // A part that does not parse leaves 0; a range with fewer than three parts throws when the
        // missing index is read.
        get { float res = 0.0f; FieldBase.TryParseFloat(range.Split(':')[0], out res); return res; }
    }

    public float Max
    {
        get { float res = 0.0f; FieldBase.TryParseFloat(range.Split(':')[1], out res); return res; }
    }

    public float Increment
    {
        get { float res = 0.0f; FieldBase.TryParseFloat(range.Split(':')[2], out res); return res; }
    }

    public int RangeLength
    {
        // Counts characters of the raw range string, not the number of steps in the range.
        get { return range.Length; }
    }
}
