using UnityEngine;

/// <summary>
/// Holds the instruments that AtmoMusicData plays, set in the inspector. AtmoMusic registers them
/// when it wakes.
/// </summary>
public class InstrumentContainer : MonoBehaviour
{
	public Instrument[] instruments = new Instrument[0];

	public void RegisterInstruments()
	{
		Instrument.Register(instruments);
	}
}
