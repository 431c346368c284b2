/*
 * Declares an empty marker attribute for methods, carrying no data of its own.
 */
using UnityEngine;

/// <summary>
/// AllowMultiple lets one method carry this attribute more than once.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = true)]
public class RPCEx : System.Attribute
{
    
}
