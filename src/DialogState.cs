/// <summary>
/// Dialog phases in declaration order, FadingIn, Showing, Hiding and FadingOut, with FadingIn as
/// the default 0.
/// </summary>
public enum DialogState
{
	FadingIn,
	Showing,
	Hiding,
	FadingOut
}
