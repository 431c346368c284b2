/// <summary>
/// Directions: six axes numbered 1 to 6, with diagonal corners grouped at 12–13 and 22–23.
/// </summary>
public enum DirectionTag
{
	none = 0,

	forward = 1,
	backwards = 2,
	left = 3,
	right = 4,
	up = 5,
	down = 6,

	top_left = 12,
	top_right = 13,

	bottom_left = 22,
	bottom_right = 23,
}
