// Stand-in for the Photon client library's IPhotonPeerListener, in the shape that PhotonEx.cs and
// Servers.cs implement. All calls come from PhotonPeer.Service() on the caller's thread.
using System.Collections;

namespace ExitGames.Client.Photon
{
    public interface IPhotonPeerListener
    {
        void DebugReturn(DebugLevel level, string debug);
        void PeerStatusCallback(StatusCode returnCode);
        void OperationResult(byte opCode, int returnCode, System.Collections.Hashtable returnValues, short invocID);
        void EventAction(byte eventCode, System.Collections.Hashtable photonEvent);
    }
}
