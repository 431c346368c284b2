/// <summary>
/// Codes are grouped by hundreds, so dividing by 100 gives the group: 205 / 100 = 2 (not found) and
/// 604 / 100 = 6 (account data). NONE is 0 and the default, and 1 to 9 are general codes.
/// </summary>
public enum RENSADEXErrorCode
{

	NONE = 0,

	INTERNAL = 1,
	NULL = 2,
	NO_HANDLER = 3,
	MALFORMED = 4,
	NOCODEC = 5,
	ALREADY = 6,
	NOT_FOUND = 7,
	INVALID = 8,
	TOO_MANY = 9,

	/* authentication and identification codes */

	AUTH_REQUIRED = 100,
	AUTH_FAILED = 101,
	AUTH_NOT_PERMITTED = 102,
	AUTH_UNVERIFIED = 103,
	AUTH_BANNED = 104,

	/* server tells us something that they weren't found or don't exists */

	APP_NOT_FOUND = 200,
	USER_NOT_FOUND = 201,
	LEVEL_NOT_FOUND = 202,
	FOLDER_NOT_FOUND = 203,
	ACCOUNT_NOT_FOUND = 204,
	ITEM_NOT_FOUND = 205,
	LEVEL_SESSION_NOT_FOUND = 206,
	MP_SESSION_NOT_FOUND = 207,
	MESSAGE_NOT_FOUND = 208,
	ITEM_SET_NOT_FOUND = 209,
	LEVEL_CONFIG_NOT_FOUND = 210,

	/* server tells us that this operation is invalid */

	INVALID_OPERATION_USER = 300,
	INVALID_OPERATION_STRATOS = 301,
	INVALID_OPERATION_SESSION = 302,
	INVALID_OPERATION_MESSAGE = 303,
	INVALID_OPERATION_LEVEL = 304,
	INVALID_OPERATION_PURCHASE = 305,

	/* that thing you tried to access is nowhere to be found */
	THING_NOT_FOUND = 400,

	/* you tried to create that or write to it, but it already exists */
	DUPLICATE_OBJECT = 500,
	DUPLICATE_LEVEL = 501,
	DUPLICATE_MESSAGE = 502,
	DUPLICATE_TAG_ENTRY = 503,
	DUPLICATE_MP_SESSION = 504,

	/* the data of an account was a misfit */
	EMAIL_INVALID = 600,
	EMAIL_ALREADY_USED = 601,
	USER_INVALID = 602,
	USER_PROFANITY = 603,
	USER_ALREADY_USED = 604,
	PASSWORD_INVALID = 605,
	USER_INVALID_CHARS = 606,
	USER_NOT_EXTERNAL = 607,
	USER_EXTERNAL_FALSE = 608,
	USER_HAS_REDCARPET = 609
}
