/*
 * A plain holder of three char fields x, y and z.
 */
using UnityEngine;

public class ByteVector3 {
    public char x;
    public char y;
    public char z;
}
