/// <summary>
/// Opens the character creator: guests take the red carpet route, and logged-in players get the
/// customization menu and then the store loader.
/// </summary>
public class LoaderCaseCustomization : CoroutineLoader
{
	public override string GetTitle()
	{
		return "Character Creator";
	}

	protected override System.Collections.IEnumerator Run()
	{
		if (Game.GuestMode)
		{
			yield return StartCoroutine(WaitForLoader(new LoaderGoToRedCarpet(), 1f));
		}
		else
		{
			MainMenu.CharacterCustomization(false, false);
			yield return StartCoroutine(WaitForLoader(new LoaderCharacterStore(), 1f));
		}
	}
}
