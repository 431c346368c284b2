/*
 * A plain holder of three short fields x, y and z.
 */
using UnityEngine;

public class ShortVector3 {
    public short x;
    public short y;
    public short z;
}
