/// <summary>
/// Ordered steps from welcome to lastStep, numbered 0 through 8 by declaration order.
/// </summary>
public enum RedCarpetStep
{
	welcome,
	ccIntroduction,
	ccBasic,
	ccExtra,
	ccMelee,
	fillIn,
	fillInError,
	fillInSucess,
	lastStep
}
