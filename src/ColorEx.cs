/*
 * Compares two colors with Unity's Color equality operator.
 */
using UnityEngine;

public class ColorEx
{
    public ColorEx ()
    {}

    public static bool Equals (Color c1, Color c2)
    {
        return c1 == c2;
    }
}
