/*
 * Value kind: SellValue (the default 0) or BuyValue.
 */
using UnityEngine;


public enum ItemValueType
{
	SellValue,
	BuyValue,
}
