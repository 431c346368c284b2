/*
 * Declares two repeatable field marker attributes and a serializable data class holding an icon
 * texture.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public class BlockBuild : Attribute { }

[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public class BlockFloor : Attribute { }

[System.Serializable]
public class BlockBuildData
{
    public Texture2D icon = null;
}
