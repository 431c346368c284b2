/*
 * A plain holder of four short fields x, y, z and w.
 */
using UnityEngine;

public class ShortQuaternion {
    public short x;
    public short y;
    public short z;
    public short w;
}
