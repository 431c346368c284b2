/// <summary>
/// The values are powers of two, so they combine with |; without [Flags], combinations print as
/// numbers.
/// </summary>
public enum DialogBehaviour
{
	ClosesOnLostFocus = 1,
	CloseOnLostFocusDontUseEvent = 2,
	CanBeDragged = 4,
	IsModal = 8,
	KeepsCursorLocked = 16,
	AutoResizes = 32,
	FadesIn = 64,
	FadesOut = 128,
	FadesBackground = 256,
	HasCloseLabel = 512,
	DisableEnsureOnScreen = 1024,
	ESCClosesDialog = 2048,
	CloseOnKeyOutOfFocus = 4096,
}
