/// <summary>
/// Editor start-up loader that reuses the stand-alone start sequence unchanged.
/// </summary>
public class LoaderStartEditor : LoaderStartStandAlone
{
}
