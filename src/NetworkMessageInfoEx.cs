/*
 * Holds the sender and timestamp of a received network message so callers read them the same way
 * for any NetworkEx.Type. One constructor copies both from Unity's NetworkMessageInfo; the other
 * takes an already wrapped player and a timestamp.
 */
using UnityEngine;

public struct NetworkMessageInfoEx {

    private NetworkPlayerEx _npex;
    private double _timestamp;

    public NetworkMessageInfoEx(NetworkMessageInfo info) {
        // The sender is wrapped with actor number 0, so when NetworkEx.Type is not Unity it
        // compares equal to any other player wrapped from a NetworkPlayer.
        _npex = new NetworkPlayerEx(info.sender);
        _timestamp = info.timestamp;
    }

    public NetworkMessageInfoEx(NetworkViewEx nvex, NetworkPlayerEx npex, double ts) {
        _npex = npex;
        _timestamp = ts;
    }

    public NetworkPlayerEx sender {
        get {
            switch (NetworkEx.Type) {
                case NetType.Unity:
                    return _npex;
                case NetType.Photon:
                    return _npex;
                default:
                    return _npex;
            }
        }
    }

    public double timestamp {
        get {
            switch (NetworkEx.Type) {
                case NetType.Unity:
                    return _timestamp;
                case NetType.Photon:
                    return _timestamp;
                default:
                    return _timestamp;
            }
        }
    }
}
