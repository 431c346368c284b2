/// <summary>
/// A result code as Response.CheckError gives it: NoError is zero, a positive value is the server's
/// errcode (RENSADEXErrorCode) and a negative one means the reply could not be read. It converts to
/// and from int, so it compares with ints and goes to Response.GetErrorText as one.
/// </summary>
public struct ErrorType
{
	public static readonly ErrorType NoError = 0;

	int code;

	public static implicit operator ErrorType(int code) { ErrorType e; e.code = code; return e; }
	public static implicit operator int(ErrorType e) { return e.code; }
}
