/*
 * Dialog states from none (0) through saving, capturing and saveDone to marketBuying (4).
 */
using UnityEngine;


public enum CustomizationDialogState
{
	none = 0,
	saving,
	capturing,
	saveDone,
	marketBuying,
}
