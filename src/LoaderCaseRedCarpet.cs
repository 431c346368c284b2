/// <summary>
/// Loader with a short setup title that only runs LoaderGoToRedCarpet and waits for it.
/// </summary>
public class LoaderCaseRedCarpet : CoroutineLoader
{
	public override string GetTitle()
	{
		return "Setting Up, Just A Second...";
	}

	protected override System.Collections.IEnumerator Run()
	{
		yield return StartCoroutine(WaitForLoader(new LoaderGoToRedCarpet(), 1f));
	}
}
