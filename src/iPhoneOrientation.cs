/// <summary>
/// Device orientations with explicit values 0 through 6, where Unknown is 0.
/// </summary>
public enum iPhoneOrientation {
	Unknown = 0,
	Portrait = 1,
	PortraitUpsideDown = 2,
	LandscapeLeft = 3,
	LandscapeRight = 4,
	FaceUp = 5,
	FaceDown = 6
}
