/// <summary>
/// Map item categories; none is -1, so a zero-initialized value is block.
/// </summary>
public enum ItemCategory
{
	none = -1,
	block = 0,
	floor = 1,
	connector = 2,
	movingPlatform = 3,
	fallingPlatform = 4,
	basicProp = 5,
	interactive = 6,
	hazard = 7,
	treasure = 8,
	powerUp = 9,
	flag = 10,
	music = 11,
	skybox = 12,
	ugc = 13,
	boss = 14,
}
