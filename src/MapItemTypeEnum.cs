/// <summary>
/// Item visibility levels, from released (0) to testerOnly (3).
/// </summary>
public enum MapItemTypeEnum
{
	released = 0,
	hidden = 1,
	devOnly = 2,
	testerOnly = 3,
}
