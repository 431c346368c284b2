/*
 * Static networking entry point whose members report connection state, look up players, send
 * packets and format bytes. Join and connect calls return false, player queries return empty or
 * invalid results, and time and ping queries log a warning and return zero. The only state is the
 * connected and connecting flags, which no code here assigns, so Connected reads false and
 * Disconnected reads true.
 */
using System.Collections.Generic;

using UnityEngine;

public class Electro : MonoBehaviour
{
    public static float myJoinTime;

    public static bool JoinGame(string gameName, NetworkEx.JoinGameCallback successCallBack, NetworkEx.JoinGameCallback errorCallBack)
	{
        return false;
	}

    // External Functions
    public static bool Connect(string ipPort)
	{
        return false;
	}

    private static bool connecting;

    public static NetworkPlayerEx[] connections
    {
        get
        {
            List<NetworkPlayerEx> list = new List<NetworkPlayerEx>();
            // Each read builds a fresh empty array, so callers always see zero connections.
            return list.ToArray();
        }
    }

    static bool connected = false;
    public static bool Connected
    {
        get
        {
            return connected;
        }
    }
    
    /// <summary>
    /// A connection in progress counts as neither connected nor disconnected.
    /// </summary>
    public static bool Disconnected { get { return !connected && !connecting; } } 

    public static bool InRoom
    {
        get
        {
            return false;
        }
    }
    
    
    public static NetworkPlayerEx player
    {
        get
        {
            return NetworkPlayerEx.Invalid;
        }
    }

    public static NetworkPlayerEx GetPlayerFromName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return NetworkPlayerEx.Invalid;
        }

        // Equal names hash equally and so map to the same player id, while distinct names may
        // collide; Abs drops the hash's sign.
        int intName = Mathf.Abs(name.GetHashCode());
        return new NetworkPlayerEx(intName);
    }


    public static void CloseConnection(NetworkPlayerEx np)
    {
    }

    public static double time
    {
        get
        {
            DebugEx.LogWarning( "time not supported" );
            return 0.0;
        }
    }

    public static void Disconnect()
    {
    }

    public static int GetAveragePing(NetworkPlayerEx p)
    {
        DebugEx.LogWarning("GetAveragePing not supported");
        return 0;
    }

    public static int GetLastPing(NetworkPlayerEx p)
    {
        DebugEx.LogWarning("GetLastPing not supported");
        return 0;
    }

    public static bool IsHost
    {
        get { return false; }
    }


    public static void SendPackage(byte[] bytes, bool compress, bool reliable, bool rpc)
    {
    }


    public static string ToString(byte[] bytes)
    {
        string s = string.Empty;
        // For {1, 20} the result is "(bytes 2):1,20,", with a comma after every value; an empty
        // array yields "(bytes 0):".
        s = "(bytes " + bytes.Length + "):";
        for (int i = 0; i < bytes.Length; ++i)
        {
            s += string.Empty + bytes[i] + ",";
        }

        return s;
    }
}
