/// <summary>
/// Rating kinds keyed by the fixed ids 3101 and 3102 rather than from zero.
/// </summary>
public enum RatingThingType
{
    LevelStar = 3101,
    LevelDifficulty = 3102
}
