// Stand-in for the Photon client library's LitePeer: the "Lite" room operations that src calls
// (join/leave a room by name, raise an event to the others, read and set the room's properties).
using System.Collections;

namespace ExitGames.Client.Photon
{
    public class LitePeer : PhotonPeer
    {
        public LitePeer(IPhotonPeerListener listener, bool useTcp) : base(listener, useTcp)
        {
        }

        /// <summary>Joins (or creates) the room; the response carries LiteOpKey.ActorNr, the join event the actor list.</summary>
        public virtual short OpJoin(string gameName)
        {
            System.Collections.Hashtable p = new System.Collections.Hashtable();
            p[Wire.KeyGameId] = gameName;
            return SendOperation(Wire.OpJoin, p);
        }

        public virtual short OpLeave(string gameName)
        {
            System.Collections.Hashtable p = new System.Collections.Hashtable();
            p[Wire.KeyGameId] = gameName;
            return SendOperation(Wire.OpLeave, p);
        }

        /// <summary>Sends evData to the other actors of the room as event eventCode. Every event is reliable (TCP).</summary>
        public virtual bool OpRaiseEvent(byte eventCode, System.Collections.Hashtable evData, bool sendReliable)
        {
            System.Collections.Hashtable p = new System.Collections.Hashtable();
            p[Wire.KeyCode] = eventCode;
            p[Wire.KeyData] = evData;
            return SendOperation(Wire.OpRaiseEvent, p) >= 0;
        }

        /// <summary>Asks for the room's properties: LiteOpKey.ActorProperties (by actor number) and GameProperties.</summary>
        public virtual short OpGetProperties(byte channelId)
        {
            return SendOperation(Wire.OpGetProperties, new System.Collections.Hashtable());
        }

        /// <summary>Merges properties into the room's (a null value removes the key); broadcast tells the others.</summary>
        public virtual short OpSetPropertiesOfGame(System.Collections.Hashtable properties, bool broadcast, byte channelId)
        {
            System.Collections.Hashtable p = new System.Collections.Hashtable();
            p[Wire.KeyGameProperties] = properties;
            p[Wire.KeyBroadcast] = broadcast;
            return SendOperation(Wire.OpSetProperties, p);
        }
    }
}
