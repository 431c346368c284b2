/// <summary>
/// Feedback kinds: time (the default 0), lives, points, rule or information.
/// </summary>
public enum FeedbackType
{
	time = 0,
	lives,
	points,
	rule,
	information,
}
