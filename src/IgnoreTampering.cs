/*
 * A memberless marker attribute, usable once per field or property and inherited.
 */
using System;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public class IgnoreTampering : Attribute
{
}
