/*
 * Cursor kinds: none is 0 and normal is 1, and the rest follow in order up to pickCell at 9.
 */
using UnityEngine;


public enum CursorType
{
	none = 0,
	normal = 1,
	select,
	orbit,
	pan,
	zoom,
	weblink,
	grid,
	pickArea,
	pickCell,
}
