// Stand-in for the Photon client library's enums and codes (ExitGames.Client.Photon): only the members
// that src uses. The byte values are those of our own wire format (Wire.cs), except where the game's
// code fixes them (LiteOpKey.ActorNr = 9 and ActorProperties = 14; Servers.cs reads the game properties under 15).
namespace ExitGames.Client.Photon
{
    public enum DebugLevel : byte
    {
        OFF = 0,
        ERROR = 1,
        INFO = 2
    }

    /// <summary>Peer status (PeerStatusCallback) and operation return codes (OperationResult casts to it; Ok = 0).</summary>
    public enum StatusCode
    {
        Ok = 0,
        Connect,
        Disconnect,
        Exception,
        ExceptionOnConnect,
        InternalReceiveException,
        TimeoutDisconnect,
        DisconnectByServer,
        DisconnectByServerUserLimit,
        DisconnectByServerLogic,
        DisconnectByServerReasonUnknown
    }

    public enum LiteOpCode : byte
    {
        Join = Wire.OpJoin,
        Leave = Wire.OpLeave,
        GetProperties = Wire.OpGetProperties,
        SetProperties = Wire.OpSetProperties
    }

    public enum LiteOpKey : byte
    {
        ActorNr = Wire.KeyActorNr,
        ActorProperties = Wire.KeyActorProperties
    }

    public enum LiteEventCode : byte
    {
        Join = Wire.EvJoin,
        Leave = Wire.EvLeave
    }

    public enum LiteEventKey : byte
    {
        ActorNr = Wire.KeyActorNr,
        ActorList = Wire.KeyActorList,
        Data = Wire.KeyData
    }
}

// Where a 'using Hashtable = ExitGames.Client.Photon.Hashtable;' alias can resolve (AtmoMusic.cs, unused there).
// It is a namespace, not a type: Game.cs and PhotonEx.cs import both System.Collections and
// ExitGames.Client.Photon and use a bare Hashtable, which a type of that name would make ambiguous.
namespace ExitGames.Client.Photon.Hashtable
{
    internal static class NamespaceAnchor
    {
    }
}
