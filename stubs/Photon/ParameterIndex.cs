// Stand-in for the Photon demo constant ParameterIndex (global namespace, as PhotonTest.cs uses it
// without importing ExitGames.Client.Photon). CustomMessageList keys a chat text in an event's data,
// the key the game's own EV_MESSAGE reader looks up (PhotonEx.TABLE_MESSAGE = 66).
public enum ParameterIndex : byte
{
    CustomMessageList = 66
}
