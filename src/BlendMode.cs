/*
 * Colour blend modes in declaration order, from Copy (0) to Blend (5).
 */
using UnityEngine;


public enum BlendMode
{
	Copy,
	Multiply,
	MultiplyDouble,
	Add,
	AddSmoooth,
	Blend,
}
