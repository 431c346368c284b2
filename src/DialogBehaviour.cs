/// <summary>
/// Bit flags, each a distinct power of two, that are combined with | and tested with &amp;.
/// RightNow is 0 and sets no bit, Fullscreen is an alias for FadesBackground, and standard ORs
/// eight flags: 64+32+4+4096+1+1024+2048+256 = 7525.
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
	KillsLoadingScreen = 8192,
	Persistent = 16384,
	alwaysOnTop = 32768,
	dialog = 65536,
	CenteredOnScreen = 131072,
	focusParentMessages = 262144,
	additionalMouseFocus = 524288,
	alignMiddleCenterOnParent = 1048576,
	alignBottomOnParent = 2097152,
	RightNow = 0,
	// the popup's background colour fills the whole screen behind it
	Fullscreen = FadesBackground,
	standard = FadesIn | AutoResizes | CanBeDragged | CloseOnKeyOutOfFocus | ClosesOnLostFocus | DisableEnsureOnScreen | ESCClosesDialog | FadesBackground,
}
