/*
 * Design modes: none (0), snapshot (1) or machinima (2).
 */
using UnityEngine;

public enum DesignState
{
	none = 0,
	snapshot = 1,
	machinima = 2,
}
