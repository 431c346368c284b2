/*
 * Startup destinations numbered explicitly from none (0) to design (9).
 */
using UnityEngine;

public enum InitialLoadingState
{
	none = 0,
	newUser = 1,
	playLevel = 2,
	editLevel = 3,
	levelBrowser = 4,
	customization = 5,
	joinSession = 6,
	hostSession = 7,
	mainMenu = 8,
	design = 9
}
