/// <summary>
/// Touch lifecycle phases with explicit values 0 to 4, from Began through Canceled.
/// </summary>
public enum iPhoneTouchPhase {
	Began = 0,
	Moved = 1,
	Stationary = 2,
	Ended = 3,
	Canceled = 4
}
