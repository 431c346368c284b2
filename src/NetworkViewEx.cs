using UnityEngine;
using System.Collections.Generic;
using System.Reflection;

public class NetworkViewEx : MonoBehaviour
{
	
    public enum SceneIDs
    {
        MapNet = 1,
        Rulebook,
        Net,
        NetEvent,
        NetHit,
        Chat,
    }
    
    private NetworkView _nv;
    private int _group;
    private Component _observed;
    NetworkStateSynchronization _stateSynchronization;
    private NetworkViewIDEx _viewID;
    
    public NetworkViewEx()
    {
    }
    
    public NetworkViewEx(NetworkView networkView)
    {
        _nv = networkView;
    }
    
    void Awake()
    {
        RegisterNV(this);
    }
    
    void Start()
    {
        if (NetworkEx.Type == NetType.Unity && _nv == null)
        {
            DebugEx.LogError("NetworkViewEx without NV found using Unity Networking: " + Info, this);
        }
    }
    
    void OnEnable()
    {
        if (_nv) _nv.enabled = true;
        RegisterNV(this);
    }
    
    void OnDisable()
    {
        if (_nv) _nv.enabled = false;
        UnregisterNV(this);
    }
    
    void OnDestroy()
    {
        UnregisterRPCNames();
    }
    
    static Dictionary<NetworkViewEx, bool> registeredNVs = new Dictionary<NetworkViewEx, bool>();
    static Dictionary<string, NetworkViewEx> rpcNameToNV = new Dictionary<string, NetworkViewEx>();
    
    static Dictionary<NetworkViewIDEx, NetworkViewEx> idToNV = new Dictionary<NetworkViewIDEx, NetworkViewEx>();
    
    // Register NetworkViewEx
    static void RegisterNV(NetworkViewEx nv)
    {
        if (registeredNVs.ContainsKey(nv))
        {
            return;
        }
        
        registeredNVs.Add(nv, true);
        registeredRPCNVs = null;
    }
    
    // UnRegister deleted NetworkViewEx and its view IDs
    static void UnregisterNV(NetworkViewEx nv)
    {
        if (registeredNVs.ContainsKey(nv))
        {
            List<NetworkViewIDEx> idsToRemove = new List<NetworkViewIDEx>();
            
            foreach (KeyValuePair<NetworkViewIDEx, NetworkViewEx> pair in idToNV)
            {
                if (pair.Value == nv)
                {
                    idsToRemove.Add(pair.Key);
                }
            }
            
            foreach (NetworkViewIDEx i in idsToRemove)
            {
                idToNV.Remove(i);
            }
            
            registeredNVs.Remove(nv);
            registeredRPCNVs = null;
        }
        else
        {
            DebugEx.LogWarning("Trying to unregister a NetworkView that is not registered: " + nv);
        }
    }
    
    
    void RegisterRPCNames()
    {
        if (rpcMethods == null) return;
        foreach (MethodInfo method in rpcMethods)
        {
            if (rpcNameToNV.ContainsKey(method.Name) && rpcNameToNV[method.Name] != null && registeredNVs.ContainsKey(rpcNameToNV[method.Name]))
            {
                DebugEx.LogError("Another NV was already registered with an RPC named: " + method.Name);
                continue;
            }
            
            rpcNameToNV[method.Name] = this;
        }
    }
    
    void UnregisterRPCNames()
    {
        if (rpcMethods == null) return;
        foreach (MethodInfo method in rpcMethods)
        {
            if (rpcNameToNV.ContainsKey(method.Name))
            {
                if (rpcNameToNV[method.Name] == this)
                {
                    rpcNameToNV.Remove(method.Name);
                }
                else
                {
                    DebugEx.LogWarning("Another NV with a same RPC name was registered: " + method.Name);
                }
            }
        }
    }
    
    static NetworkViewEx[] registeredRPCNVs;
    
    /// <summary>
    /// Gets the registered NV's that have RPC methods
    /// </summary>
    public static NetworkViewEx[] RegisteredRPCNVs
    {
        get
        {
            if (registeredRPCNVs == null)
            {
                List<NetworkViewEx> nvl = new List<NetworkViewEx>();
                foreach (KeyValuePair<NetworkViewEx, bool> pair in registeredNVs)
                {
                    NetworkViewEx nv = pair.Key;
                    if (nv != null && nv.rpcMethods != null && nv.rpcMethods.Length > 0)
                    {
                        nvl.Add(nv);
                    }
                }
                registeredRPCNVs = nvl.ToArray();
            }
            return registeredRPCNVs;
        }
    }
    
    
    public static NetworkViewEx GetRegisteredRPCNV(string RPCname)
    {
        if (rpcNameToNV.ContainsKey(RPCname))
        {
            return rpcNameToNV[RPCname];
        }
        else
        {
            return null;
        }
    }
    
    public static NetworkViewEx Find(NetworkViewIDEx viewID)
    {
        if (NetworkEx.Type != NetType.Unity)
        {
            if (viewID == NetworkViewIDEx.unassigned) { return null; }
            
            if (idToNV.ContainsKey(viewID))
            {
                NetworkViewEx nv = idToNV[viewID];
                if (nv == null || nv.viewID != viewID)
                {
                    idToNV.Remove(viewID);
                }
                else
                {
                    return nv;
                }
            }
            
            foreach (KeyValuePair<NetworkViewEx, bool> pair in registeredNVs)
            {
                NetworkViewEx nv = pair.Key;
                if (nv != null && nv.viewID == viewID)
                {
                    if (idToNV.ContainsKey(viewID) && idToNV[viewID] != nv) { idToNV.Remove(viewID); }
                    idToNV[viewID] = nv;
                    return nv;
                }
            }
            
            return null;
        }
        
        NetworkView nvSearch = NetworkView.Find(viewID.nvid);
        if (nvSearch == null) return null;
        
        
        NetworkViewEx[] comps = nvSearch.gameObject.GetComponents<NetworkViewEx>();
        foreach (NetworkViewEx nvx in comps)
        {
            if (nvx.nv == nvSearch)
            {
                return nvx;
            }
        }
        
        DebugEx.LogError("Could not find a NetworkViewEx for the NetworkView found! Creating a dummy one.");
        return new NetworkViewEx(nvSearch);
    }
    
    
    
    public NetworkView nv { get { if (NetworkEx.Type != NetType.Unity) { } return _nv; } set { if (NetworkEx.Type != NetType.Unity) { } _nv = value; } }
    
    public int group { get { if (NetworkEx.Type != NetType.Unity) { return _group; } if (_nv == null) { DebugEx.LogError("null _nv on NetworkViewEx.group: " + name); return 0; } return _nv.group; } set { if (NetworkEx.Type != NetType.Unity) { _group = value; return; } if (_nv == null) { DebugEx.LogError("null _nv on NetworkViewEx.group: " + name); return; } _nv.group = value; } }
    
    public bool isMine { get { if (NetworkEx.Type != NetType.Unity) { return _viewID.isMine; } if (_nv == null) { DebugEx.LogError("null _nv on NetworkViewEx.isMine: " + name); return false; } return _nv.isMine; } }
    
    public Component observed { get { if (NetworkEx.Type != NetType.Unity) { return _observed; } if (_nv == null) { DebugEx.LogError("null _nv on NetworkViewEx.observed: " + name); return null; } return _nv.observed; } set { if (NetworkEx.Type != NetType.Unity) { if (_observed != value) { _observed = value; onSerializeNetworkViewMI = null; rpcMethodsCache = null; if (_observed != null && !(_observed is MonoBehaviour)) { DebugEx.LogError("Only MonoBehaviours can be observed using Photon: type: " + _observed.GetType() + " name: " + _observed.name); } registeredRPCNVs = null; } return; } if (_nv == null) { DebugEx.LogError("null _nv on NetworkViewEx.observed: " + name); return; } _nv.observed = value; } }
    
    public NetworkPlayerEx owner { get { if (NetworkEx.Type != NetType.Unity) { DebugEx.LogWarning("owner not implemented without using Unity Networking"); return new NetworkPlayerEx(-1); } if (_nv == null) { DebugEx.LogError("null _nv on NetworkViewEx.owner: " + name); return new NetworkPlayerEx(-1); } return new NetworkPlayerEx(_nv.owner); } }
    
    public NetworkStateSynchronization stateSynchronization { get { if (NetworkEx.Type != NetType.Unity) { return _stateSynchronization; } if (_nv == null) { DebugEx.LogError("null _nv in NetworkViewEx.stateSynchronization: " + name); return NetworkStateSynchronization.Off; } return _nv.stateSynchronization; } set {  if (NetworkEx.Type != NetType.Unity) { _stateSynchronization = value; return; } if (_nv == null) { DebugEx.LogError("null _nv in NetworkViewEx.stateSynchronization: " + name); return; } _nv.stateSynchronization = value; } }
    
    
    public NetworkViewIDEx viewID { get { if (NetworkEx.Type != NetType.Unity) { return _viewID; } if (_nv == null) { DebugEx.LogError("null _nv on NetworkViewEx.viewID: " + name); return NetworkViewIDEx.unassigned; } return new NetworkViewIDEx(_nv.viewID); } set { if (NetworkEx.Type != NetType.Unity) { if (_viewID != value) { if (idToNV.ContainsKey(_viewID)) { idToNV.Remove(_viewID); } _viewID = value; if (_viewID != NetworkViewIDEx.unassigned) { if (idToNV.ContainsKey(_viewID)) { NetworkViewEx other = idToNV[_viewID]; if (other != null) { DebugEx.LogError("There already exist a NetworkView with this ID: " + _viewID + " NV:" + other.Info); DebugEx.Log("It was replaced by: " + Info); } } idToNV.Remove(_viewID); idToNV.Add(_viewID, this); } } return; } if (_nv == null) { DebugEx.LogError("null _nv on NetworkViewEx.viewID: " + name); return; } _nv.viewID = value.nvid; } }
    
    public void RPC(string name, RPCMode mode, params object[] args)
    {
        if (NetworkEx.Type == NetType.Unity)
        {
            if (_nv == null) { DebugEx.LogError("null _nv on NetworkViewEx.RPC: " + name); return; }
            _nv.RPC(name, mode, ConvertArgs(args));
            return;
        }
        
        NetworkPlayerEx target = (mode == RPCMode.Server ? NetworkPlayerEx.Server : (mode == RPCMode.Others ? NetworkPlayerEx.Clients : NetworkPlayerEx.All));
        RPC(name, target, args);
    }
    
    public void RPC(string name, NetworkPlayerEx target, params object[] args)
    {
        if (NetworkEx.Type == NetType.Unity)
        {
            if (_nv == null) { DebugEx.LogError("null _nv on NetworkViewEx.RPC: " + name); return; }
            _nv.RPC(name, target.np, ConvertArgs(args));
            return;
        }
        
        Packages.SendRPC(name, target, (byte)group, args);
    }
    
    /// Convert network args to native Unity Networking args.
    private static object[] ConvertArgs(object[] args)
    {
        object[] nargs = new object[args.Length];
        for (int i = 0; i < nargs.Length; i++)
        {
            object aargs = args[i];
            object o = aargs;
            if (aargs is NetworkPlayerEx)
            {
                o = ((NetworkPlayerEx)aargs).np;
            }
            else if (aargs is NetworkViewIDEx)
            {
                o = ((NetworkViewIDEx)aargs).nvid;
            }
            else
            {
                o = aargs;
            }
            nargs[i] = o;
        }
        return nargs;
    }
    
    public bool SetScope(NetworkPlayerEx player, bool relevancy)
    {
        if (NetworkEx.Type != NetType.Unity) { return false; }
        
        if (_nv == null) { DebugEx.LogError("null _nv on NetworkViewEx.RPC: " + name); return false; }
        return (_nv.SetScope(player.np, relevancy));
    }

    
    byte[] lastData = null;
    int[] lastDataInts = null;

    #if UNITY_EDITOR || !(UNITY_WEBPLAYER || UNITY_WP8 || UNITY_WP8_1)
    static bool USE_DIFF { get { return true; } }
    #else
    static bool USE_DIFF { get { return false; } }
    #endif
    
    
    static float SEND_INTERVAL = 1f / 20f;
    static float UPDATE_INTERVAL = 1f / 20f;
    
    
    System.Reflection.MethodInfo onSerializeNetworkViewMI;
    bool onSerializeNetworkViewUsesInfo;
    float nextSendTime;
    float nextUpdateTime;
    
    
    /// <summary>
    /// Next time the data will be sent to remote machines as the full object (needed if sending the OnNetworkInitialInstantiate)
    /// </summary>
    public void InvalidateStreamData()
    {
        lastData = null;
        lastDataInts = null;
    }
    
    public static void InvalidateAllStreamDatas()
    {
        DebugEx.Log("InvalidateAllStreamDatas");
        foreach (KeyValuePair<NetworkViewEx, bool> pair in registeredNVs)
        {
            NetworkViewEx nv = pair.Key;
            if (nv != null && nv.isMine)
            {
                nv.InvalidateStreamData();
            }
        }
    }
    

    public MethodInfo OnSerializeNetworkViewMI
    {
        get
        {
            if (onSerializeNetworkViewMI == null)
            {
                System.Type type = _observed.GetType();
                foreach (MethodInfo methodInfo in type.GetMethods(bindingFlags))
                {
                    if (methodInfo.Name == "OnSerializeNetworkViewEx_Internal")
                    {
                        ParameterInfo[] parameterInfos = methodInfo.GetParameters();
                        if (parameterInfos.Length == 1 && parameterInfos[0].ParameterType == typeof(BitStreamEx))
                        {
                            onSerializeNetworkViewMI = methodInfo;
                            onSerializeNetworkViewUsesInfo = false;
                        }
                        else if (parameterInfos.Length == 2 && parameterInfos[0].ParameterType == typeof(BitStreamEx) && parameterInfos[1].ParameterType == typeof(NetworkMessageInfoEx))
                        {
                            onSerializeNetworkViewMI = methodInfo;
                            onSerializeNetworkViewUsesInfo = true;
                        }
                        
                        break;
                    }
                }
                
                
                
                if (onSerializeNetworkViewMI == null)
                {
                    DebugEx.LogWarning("OnSerializeNetworkViewEx not found on observed: " + _observed.GetType());
                }
                
            }
            return onSerializeNetworkViewMI;
        }
    }

    void Update()
    {
		updateStamp.Start();
		if (NetworkEx.Type != NetType.Unity)
		{
			if (isMine)
			{
				if (NetworkEx.isClientOrServer && stateSynchronization != NetworkStateSynchronization.Off && _observed != null && _viewID != NetworkViewIDEx.unassigned && Time.realtimeSinceStartup > nextUpdateTime && Time.realtimeSinceStartup > nextSendTime)
				{
					nextUpdateTime = Time.realtimeSinceStartup + UPDATE_INTERVAL;
					if (UpdateSendStream())
					{
						nextSendTime = Time.realtimeSinceStartup + SEND_INTERVAL;
					}
				}
			}
		}
		updateStamp.End();
    }
    
    public static int noInitialStateErrorCount = 0;
    public static bool noInitialStateError = false;
    public static void UpdateStatic()
    {
        if (Game.DevMode)
        {
            bool pressingCLTR = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool pressingShift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    			
            if (pressingCLTR)
            {
                if (Input.GetKeyDown(KeyCode.U))
                {
                    float val = pressingShift ? -0.01f : 0.01f;
                    SEND_INTERVAL += val;
                    UPDATE_INTERVAL += val;
                    DebugEx.LogError($"SEND_INTERVAL: {SEND_INTERVAL:F2} UPDATE_INTERVAL: {UPDATE_INTERVAL:F2}");
                }
                
                if (Input.GetKeyDown(KeyCode.L))
                {
                    PhotonEx.forceReliable = !PhotonEx.forceReliable;
                    DebugEx.LogError("PhotonEx.forceReliable = " + PhotonEx.forceReliable);
                }
                
                if (Input.GetKeyDown(KeyCode.T))
                {
                    DataSync.discardOldMessages = !DataSync.discardOldMessages;
                    DebugEx.LogError("ataSync.discardOldMessages = " + DataSync.discardOldMessages);
                }
    		}
    	}
    }
    
	static Stamp updateStamp = Stamp.New("NetworkViewEx.Update", true);
	
    static Stamp diffStamp = Stamp.New("NetworkViewEx.Diff", true);
    static byte COMPLETE_STREAM = 0;
    static byte DIFFERENCES_STREAM = 1;
    
	/// <summary>Stream data is created using observed.OnSerializeNetworkViewEx</summary>
	bool UpdateSendStream()
	{
        if (_observed == null  || !NetworkEx.Connected || stateSynchronization == NetworkStateSynchronization.Off)
        {
            DebugEx.LogError("I cannot send the stream. " + Info);
            return false;
        }
        
        if (_viewID == NetworkViewIDEx.unassigned && !DebugEx.SyncLiteInstantiate)
        {
            DebugEx.LogError("I cannot send the stream because i don't have a viewID yet. " + Info);
            return false;
        }
        
        MethodInfo mi = this.OnSerializeNetworkViewMI;
        if (mi == null)
        {
            DebugEx.LogError("I don't have a method to send the stream. " + Info);
            return false;
        }
        
        if (!enabled)
        {
            return true;
        }
        
        BitStreamEx writer = new BitStreamEx(true);
        
        object[] args;
        if (onSerializeNetworkViewUsesInfo)
        {
            NetworkMessageInfoEx networkMessageInfoEx = new NetworkMessageInfoEx(this, NetworkEx.player, 0d);
            args = new object[] { writer, networkMessageInfoEx };
		}
        else
        {
            args = new object[] { writer };
		}

		try
		{
			mi.Invoke(_observed, args);
		}
		catch (System.Exception ex)
		{
			DebugEx.LogError("Exception trying to invoke OnSerializeNetworkView (write) " + Info + " e: " + ex);
		}
        
        byte[] data = writer.Data;
        bool reliable = stateSynchronization == NetworkStateSynchronization.ReliableDeltaCompressed;
        if (reliable && lastData != null && BitStreamEx.EqualsData(data, lastData))
        {
            return false;
        }

        byte[] streamData = null;
		if (reliable)
		{
            if (USE_DIFF)
            {
                int[] dataInts = ToIntArray(data);

                if (lastDataInts != null)
                {
                    try
                    {
                        diffStamp.Start();
                        my.utils.Diff.Item[] diffs = my.utils.Diff.DiffInt(lastDataInts, dataInts);
                        diffStamp.End();

                        System.IO.MemoryStream diffstream = new System.IO.MemoryStream();
                        System.IO.BinaryWriter diffwriter = new System.IO.BinaryWriter(diffstream);

                        if (diffs.Length >= byte.MaxValue) { throw new System.Exception("Maximum stream data Diffs reached. Sending the whole stream: " + name); }

                        diffwriter.Write((byte)diffs.Length);

                        foreach (my.utils.Diff.Item diff in diffs)
                        {
                            if (diff.StartA >= byte.MaxValue) { throw new System.Exception("Item start position out of bounds. Sending the whole stream: " + name); }
                            diffstream.WriteByte((byte)diff.StartA);
                            if (diff.deletedA >= byte.MaxValue) { throw new System.Exception("Item deleted count out of bounds. Sending the whole stream: " + name); }
                            diffstream.WriteByte((byte)diff.deletedA);
                            if (diff.insertedB >= byte.MaxValue) { throw new System.Exception("Item inserted count out of bounds. Sending the whole stream: " + name); }
                            diffstream.WriteByte((byte)diff.insertedB);
                            for (int i = diff.StartB; i < diff.StartB + diff.insertedB; i++)
                            {
                                diffstream.WriteByte((byte)dataInts[i]);
                            }
                        }
                        diffwriter.Flush();
                        diffstream.Flush();
                        byte[] rawdata = diffstream.ToArray();

                        streamData = new byte[rawdata.Length + 1];
                        streamData[0] = DIFFERENCES_STREAM;
                        System.Array.Copy(rawdata, 0, streamData, 1, rawdata.Length);
                    }
                    catch (System.Exception ex)
                    {
                        DebugEx.LogError("Exception on send Diff: " + ex);
                    }
                }

                lastDataInts = dataInts;
            }

            if (streamData == null)
            {
                streamData = new byte[data.Length + 1];
                streamData[0] = COMPLETE_STREAM;
                System.Array.Copy(data, 0, streamData, 1, data.Length);
            }
            lastData = data;
		}
        else
        {
            streamData = data;
        }
        
        Packages.SendStream(streamData, _viewID, (byte)group, reliable);
		return true;
	}
    
    public int[] ToIntArray(byte[] bytes)
    {
        int[] ints = new int[bytes.Length];
        for (int i = 0; i < bytes.Length; i++) {
            ints[i] = bytes[i];
        }
        return ints;
    }
    
    public byte[] ToByteArray(int[] ints)
    {
        byte[] bytes = new byte[ints.Length];
        for (int i = 0; i < ints.Length; i++) {
            bytes[i] = (byte)ints[i];
        }
        return bytes;
    }
	
	/// <summary>Stream data is parsed using observed.OnSerializeNetworkViewEx</summary>
	public bool UpdateReceiveStream(Packages.StreamDataPackage package)
	{
        if (package == null) { return false; }
        
        if (_observed == null || !NetworkEx.Connected || stateSynchronization == NetworkStateSynchronization.Off)
        {
            DebugEx.LogError("I cannot receive STREAMS: " + Info);
            return false;
        }
        
        if (package.networkViewID != _viewID)
        {
            DebugEx.LogError("This package: " + package.networkViewID + " is not for me: " + _viewID);
            return false;
        }
        
        MethodInfo mi = this.OnSerializeNetworkViewMI;
        if (mi == null)
        {
            DebugEx.LogError("I don't have a method to receive the stream. " + Info);
            return false;
        }
        
        if (!enabled)
        {
            return true;
        }
        
        if (package.data.Length < 1)
        {
            DebugEx.LogError("The stream data length is too short");
            return false;
        }

        byte[] data = null;
        if (package.reliable)
        {
            byte streamType = package.data[0];
            
            byte[] payloadData = new byte[package.data.Length - 1];
            System.Array.Copy(package.data, 1, payloadData, 0, package.data.Length - 1);
            
            if (streamType == COMPLETE_STREAM)
            {
                data = payloadData;
            }
            else if (streamType == DIFFERENCES_STREAM)
            {
                if (lastData != null)
                {
                    System.IO.MemoryStream diffedstream = new System.IO.MemoryStream();
                    int i = 0;

                    System.IO.MemoryStream diffstream = new System.IO.MemoryStream(payloadData);
                    System.IO.BinaryReader diffReader = new System.IO.BinaryReader(diffstream);
                    try
                    {
                        byte itemCount = diffReader.ReadByte();
                        for (int n = 0; n < itemCount; n++)
                        {
                            int itemStart = diffReader.ReadByte();
                            int itemDeleted = diffReader.ReadByte();
                            int itemInserted = diffReader.ReadByte();

                            if (itemStart > lastData.Length)
                            {
                                DebugEx.LogError("Diff stream item start out of range: " + itemStart + " length: " + lastData.Length + " " + name);
                                return false;
                            }

                            while (i < itemStart)
                            {
                                diffedstream.WriteByte(lastData[i]);
                                i++;
                            }

                            if (i + itemDeleted > lastData.Length)
                            {
                                DebugEx.LogError("Diff stream item deleted count out of range: " + itemDeleted + " length: " + lastData.Length + " " + name);
                                return false;
                            }

                            for (int j = 0; j < itemDeleted; j++)
                            {
                                i++;
                            }

                            for (int j = 0; j < itemInserted; j++)
                            {
                                byte item = diffReader.ReadByte();
                                diffedstream.WriteByte(item);
                            }
                        }
                    }
                    catch (System.IO.EndOfStreamException)
                    {
                        DebugEx.LogError("Diff stream data is truncated: " + name);
                        return false;
                    }

                    while (i < lastData.Length)
                    {
                        diffedstream.WriteByte(lastData[i]);
                        i++;
                    }

                    data = diffedstream.ToArray();
                }
                else
                {
                    DebugEx.LogError("Diff stream received, but no initial state has been received: " + name);
                    noInitialStateError = true;
                    noInitialStateErrorCount++;
                    return false;
                }
            }
            else
            {
                DebugEx.LogError("Unknown stream header received: " + (int)streamType);
                return false;
            }
            lastData = data;
		}
		else
		{
			data = package.data;
		}

		BitStreamEx reader = new BitStreamEx(false);
	    reader.Data = data;
        object[] args;
        if (onSerializeNetworkViewUsesInfo)
        {
            NetworkMessageInfoEx networkMessageInfoEx = new NetworkMessageInfoEx(this, package.sender, package.time);
            args = new object[] {reader, networkMessageInfoEx };
		}
        else
        {
            args = new object[] { reader };
		}

		try
		{
			mi.Invoke(_observed, args);
		}
		catch (System.Exception ex)
		{
			DebugEx.LogError("Exception trying to invoke OnSerializeNetworkView (read) " + Info + " stream length: " + reader.Length + " exception: " + ex);
			DebugEx.LogError("" + Electro.ToString(data));
		}
		return true;
	}
    
    
    public bool UpdateReceiveRPC(Packages.RPCPackage package)
    {
        if (package == null) { return false; }
        
        if (_observed == null || !NetworkEx.Connected)
        {
            DebugEx.LogError("I cannot receive RPCs: " + Info);
            return false;
        }

        MethodInfo mi = FindRPCMethod(package.name);
        if (mi == null)
        {
            DebugEx.LogError("I don't have an RPC named: " + package.name);
            return false;
        }
        
        int paramLength = mi.GetParameters().Length;
        if (paramLength == package.parameters.Length)
        {
            try
            {
                mi.Invoke(_observed, package.parameters);
            }
            catch (System.Exception ex)
            {
                DebugEx.LogError("Exception trying to invoke RPC " + mi.Name + " at: " + Info + " " + ex);
            }
        }
        else if (paramLength == package.parameters.Length + 1)
        {
            List<object> argsList = new List<object>();
            argsList.AddRange(package.parameters);
            
            NetworkMessageInfoEx info = new NetworkMessageInfoEx(this, package.sender, package.time);
            argsList.Add(info);
            
            try
            {
                mi.Invoke(_observed, argsList.ToArray());
            }
            catch (System.Exception ex)
            {
                DebugEx.LogError("Exception trying to invoke RPC: " + mi.Name + " at: " + Info + " " + ex);
            }
        }
        else
        {
            DebugEx.LogError("Parameter count of " + mi.Name + " doesn't match the received parameters: " + package.parameters.Length);
        }

        return true;
    }
    
	BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
	
	private MethodInfo[] rpcMethodsCache = null;
    
    private Dictionary< string, MethodInfo > rpcNameToMethod = new Dictionary<string, MethodInfo>();
    
    MethodInfo[] rpcMethods
    {
        get
        {
            if (rpcMethodsCache == null && _observed != null)
            {
                rpcNameToMethod.Clear();
                if (stateSynchronization == NetworkStateSynchronization.Off)
                {
                    // only get the rpcs.
                    List<MethodInfo> list = new List<MethodInfo>();
                    foreach (MethodInfo mi in _observed.GetType().GetMethods(bindingFlags))
                    {
                        if (mi.IsDefined(typeof(RPCEx), false))
                        {
                            list.Add(mi);
                            if (!rpcNameToMethod.ContainsKey(mi.Name))
                            {
                                rpcNameToMethod.Add(mi.Name, mi);
                            }
                            else
                            {
                                DebugEx.LogError("RPC name already defined: " + mi.Name);
                            }
                        }
                    }
                    rpcMethodsCache = list.ToArray();
                }
                else
                {
                    rpcMethodsCache = null;
                }
            }
            return rpcMethodsCache;
        }
    }
    
    
    MethodInfo FindRPCMethod(string methodName)
    {
        if (rpcNameToMethod.ContainsKey(methodName))
        {
            return rpcNameToMethod[methodName];
        }
        
        return null;
    }
    
    
    public static NetworkViewEx Convert(Component observed, SceneIDs sceneID)
    {
        GameObject go = observed.gameObject;
        
        NetworkView[] nvs = go.GetComponentsInChildren<NetworkView>(true);
        foreach (NetworkView nv in nvs)
        {
            if (nv.observed == observed)
            {
                NetworkViewEx nvEx = Convert(nv);
                if (NetworkEx.Type != NetType.Unity)
                {
                    nvEx.viewID = NetworkEx.AllocateSceneViewID((int)sceneID);
                    nvEx.RegisterRPCNames();
                }
                else
                {
                    nvEx.viewID = new NetworkViewIDEx(nv.viewID);
                }
                
                return nvEx;
            }
        }
        
        DebugEx.LogError("No NetworkView observing " + observed.name + " found to convert.");
        
        return null;
    }
    
    public static NetworkViewEx Convert(NetworkView nv)
    {
        if (nv.viewID != NetworkViewID.unassigned)
        {
            DebugEx.LogWarning("Converting a NetworkView with assigned viewID: " + nv.name);
        }
        
        NetworkViewEx nvEx = nv.gameObject.AddComponent<NetworkViewEx>();
        nvEx.nv = nv;
        nvEx.observed = nv.observed;
        nvEx.group = nv.group;
        nvEx.stateSynchronization = nv.stateSynchronization;
        return nvEx;
    }
    
    public static NetworkViewEx Create(GameObject go)
    {
        NetworkView nv = go.AddComponent<NetworkView>();
        nv.observed = null;
        
        return Convert(nv);
    }
    
    
    public static MonoBehaviourEx[] GetObservedMonoBehaviours()
    {
    	List<MonoBehaviourEx> list = new List<MonoBehaviourEx>();
    	foreach (KeyValuePair<NetworkViewEx, bool> pair in registeredNVs)
    	{
    	    NetworkViewEx nv = pair.Key;
    	    if (nv)
    	    {
    	        Component observed = nv.observed;
    	        if (observed)
    	        {
    	            MonoBehaviourEx photonBehaviour = observed as MonoBehaviourEx;
    	            if (photonBehaviour)
    	            {
    	                list.Add(photonBehaviour);
    	            }
    	        }
    	    }
    	}
    	return list.ToArray();
    }
    
    public string Info
    {
        get
        {
            string observedStr = (_observed == null ? "null" : _observed.name + " (" + _observed.GetType() + ")");
            return "NVEx: id: " + _viewID.ToString() + " observed: " + observedStr + " isMine: " + this.isMine + " group: " + this.group+" sync: "+stateSynchronization;
        }
    }
    
    [ContextMenu("Log")]
    public void Log()
    {
        DebugEx.Log(Info);
    }
}
