/*
 * Marks a field, at most once, as a storeable option without carrying any data.
 */
using System;

[AttributeUsage( AttributeTargets.Field, AllowMultiple=false, Inherited=true)]
public class StoreableOption : Attribute
{
}
