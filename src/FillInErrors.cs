/// <summary>
/// These are distinct bits, unlike the same-named RENSADEXErrorCode members (EMAIL_INVALID is 16 versus
/// 600).
/// </summary>
public enum FillInErrors
{
	USER_INVALID = 1,
	USER_INVALID_CHARS = 2,
	USER_PROFANITY = 4,
	USER_ALREADY_USED = 8,
	EMAIL_INVALID = 16,
	EMAIL_ALREADY_USED = 32,
	PASSWORD_INVALID = 64,
	PASSWORD_LENGTH = 128,
	TOS = 256,
	USER_NOT_FOUND = 512,
	USER_NOT_EXTERNAL = 1024,
	USER_EXTERNAL_FALSE = 2048,
	USER_HAS_REDCARPET = 4096
}
