/// <summary>
/// The server's currency ids of the two in-game currencies.
/// </summary>
public enum CurrencyId
{
	ATMO = Request.ATMO_CURRENCY_ID,
	STRATO = Request.STRATO_CURRENCY_ID
}
