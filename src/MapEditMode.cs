/*
 * Who may edit a map: JustMe (the default 0), FriendsOnly or Everyone.
 */
using UnityEngine;


public enum MapEditMode
{
	JustMe,
	FriendsOnly,
	Everyone
}
