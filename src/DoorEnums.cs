/// <summary>
/// Door state, where Opened is the default 0, and door orientation, Vertical or Horizontal.
/// </summary>
public enum DoorState
{
	Opened,
	Closed,
	Opening,
	Closing
}

public enum DoorType
{
	Vertical,
	Horizontal
}
