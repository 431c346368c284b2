/*
 * Queues outgoing and incoming network packages behind one shared lock and moves them once per
 * frame. SendStream and SendRPC add to packagesToSend, and a transport hands received bytes to
 * AddToReceive. While online, Update calls UpdatePackages to serialize and send every queued
 * package through Photon or Electroserver, then dispatches each received package to a
 * NetworkViewEx unless receiving is disabled for its sender and group. DataPackage and its
 * subclasses share one SerializeInternal for both writing and reading, with optional deflate
 * compression behind a length prefix. Alongside, byte counters are sampled into a bounded history
 * for per-second traffic figures.
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;


public class Packages : MonoBehaviourEx {
  
  /// <summary>
  /// Totals read through the properties below; only ToByteArrayTestCompression raises them, and
  /// only while compression is allowed, while Reset zeroes them.
  /// </summary>
  static int packagesSentCount = 0;
  static int compressedPackagesSentCount = 0;
  static int packagesBytesSent = 0;
  static int compressedPackagesBytesSent = 0;

  /// <summary>
  /// Every access to the queues or receivingEnabled takes this lock; Monitor locks are reentrant,
  /// so IsReceivingEnabled locking again inside UpdatePackages does not block.
  /// </summary>
  static object lockObject = new object();
  
  // Check if sending compressed packages is allowed.
  public static bool ALLOW_COMPRESS_PACKAGES
  {
    // False whenever no DebugEx instance exists, so compression stays off unless that instance has
    // debugCompressPackages set.
    get
    {
      // Uses the debug info component.
      return DebugEx.Instance != null && DebugEx.Instance.debugCompressPackages;
    }
  }
  
  /* Takes stats of the amount of traffic: Bytes in and out */
  
  static List<TrafficHistory> trafficHistory = new List<TrafficHistory>();
  /// <summary>
  /// A mark is taken at most every 0.25 real seconds and at most 200 are kept, so the history spans
  /// roughly the last 50 seconds.
  /// </summary>
  static float TRAFFIC_HISTORY_MARK_FREQUENCY = 0.25f;
  static int TRAFFIC_HISTORY_MAX_MARKS = 200;
  
  public static int PackagesSentCount
  { 
    get { return packagesSentCount; }
  }
  
  public static int CompressedPackagesSentCount
  { 
    get { return compressedPackagesSentCount; }
  }
  
  public static int PackagesBytesSent
  {
    get { return packagesBytesSent; }
  }
  
  public static int CompressedPackagesBytesSent
  {
    get { return compressedPackagesBytesSent; }
  }
  
  /// <summary>
  /// Returns how many marks fell in the window and puts bytes per second in the out values. The
  /// walk starts at the newest mark and stops at the first one outside startTime to endTime, so a
  /// window ending before the newest mark finds nothing. Each step adds the change from one mark to
  /// the next newer one. Example: marks at 9.5, 9.75 and 10.0 with bytesIn 1000, 1200 and 1500,
  /// window 9.4 to 10.0: (1500-1200)+(1200-1000)=500 bytes over 0.6 s gives about 833 per second,
  /// count 3.
  /// </summary>
  public static int GetTrafficPerSecond(float startTime, float endTime, out float bytesInPerSecond, out float bytesOutPerSecond)
  {
    bytesInPerSecond = 0f;
    bytesOutPerSecond = 0f;
    
    float duration = endTime - startTime;
    
    // No history, or a zero or negative duration, yields zero rates and a count of 0, which also
    // keeps the later division from using a zero duration.
    if (trafficHistory.Count == 0 || duration <= 0f)
    {
      return 0;
    }
    
    int i = trafficHistory.Count - 1;
    int count = 0;
   
    // Temporal variables for storing the traffic on a specific frame.  
    float bytesInTmp = 0f;
    float bytesOutTmp = 0f;
    
    while (i >= 0)
    {
      var ins = trafficHistory[i];
      if (ins.time >= startTime && ins.time <= endTime)
      {
        // The first mark in range only seeds the previous values; differences start from the
        // second, so a single mark gives zero rates with a count of 1.
        if (count > 0)
        {
          bytesInPerSecond += bytesInTmp - ins.bytesIn;
          bytesOutPerSecond += bytesOutTmp - ins.bytesOut;
        }      
        
        bytesInTmp = ins.bytesIn;
        bytesOutTmp = ins.bytesOut;
        count++;
      }
      else
      {
        break;
      }
      i--;
    }
    
    // Calculate per second.
    bytesInPerSecond /= duration;
    bytesOutPerSecond /= duration;
    
    return count;
  }
  
  void UpdateTrafficHistory()
  {
    int bytesIn = 0;
    int bytesOut = 0;
    // Only Photon supplies byte counters; with any other transport both stay 0 and every mark
    // records zeros.
    if (NetworkEx.Type == NetType.Photon)
    {
      bytesIn = PhotonEx.BytesIn;
      bytesOut = PhotonEx.BytesOut;            
    }

    bytesInStamp.AddDifference(bytesIn);
    bytesOutStamp.AddDifference(bytesOut);
    
    // Check for storing a new entry of history.
    if (trafficHistory.Count == 0 || Time.realtimeSinceStartup - trafficHistory[trafficHistory.Count - 1].time > TRAFFIC_HISTORY_MARK_FREQUENCY)
    {
      var ins = new TrafficHistory();
      ins.time = Time.realtimeSinceStartup;
      ins.bytesIn = bytesIn;
      ins.bytesOut = bytesOut;
      trafficHistory.Add(ins);
      
      // Check if we have too much history.
      while (trafficHistory.Count > TRAFFIC_HISTORY_MAX_MARKS)
      {
        trafficHistory.RemoveAt(0);
      }
    }
    
  }
  
  static Stamp bytesInStamp = Stamp.New("BytesIn", Stamp.Type.Accum, 3f);
  static Stamp bytesOutStamp = Stamp.New("BytesOut", Stamp.Type.Accum, 3f);
  static Stamp updatePackagesStamp = Stamp.New("Packages.UpdatePackages", false);
  
  void Update()
  {
    // Don't do anything when offline.
    if (NetworkEx.Type == NetType.None)
    {
      // With no transport both queues are left untouched and no traffic is sampled.
      return;
    }
    
    updatePackagesStamp.Start();
    
    // Handle updates of the packages.
    try {
      // An exception is logged rather than thrown on, so the timing stamp still ends and traffic
      // is still sampled this frame; the lock inside is released by the lock statement either way.
      UpdatePackages();
    } catch (Exception e) {
      DebugEx.LogError("Exception updating packages: " + e);
    }
    
    updatePackagesStamp.End();
    
    // Update statistics on the amount of traffic.
    UpdateTrafficHistory();
  }
  
  /// <summary>
  /// Empties both queues and zeroes the sent counters; receivingEnabled and the traffic history are
  /// left as they are.
  /// </summary>
  static void Reset()
  {
    packagesToSend.Clear();
    packagesToReceive.Clear();
    packagesSentCount = 0;
    compressedPackagesSentCount = 0;
    packagesBytesSent = 0;
    compressedPackagesBytesSent = 0;
  }
  
  static Stamp updatePackagesSendTimeStamp = Stamp.New("Packages.UpdatePackagesSendTimeStamp", false);
  static Stamp updatePackagesReceiveTimeStamp = Stamp.New("Packages.UpdatePackagesReceiveTimeStamp", false);
  
  // Container of stream packages pending to be sent.
  public static List<DataPackage> packagesToSend = new List<DataPackage>();
  // Container of packages pending to be processed on this client.
  public static List<DataPackage> packagesToReceive = new List<DataPackage>();
  
  
  /// <summary>
  /// Only queues the package, stamped with the current network time and this player as sender; it
  /// goes out on the next UpdatePackages while online. The data array reference is stored as given.
  /// </summary>
  public static void SendStream(
    byte[] data,
    NetworkViewIDEx id,
    byte group,
    bool reliable)
  {
    lock(lockObject)
    {
      // Prepare stream package for being sent soon.
      var sp = new StreamDataPackage();
      sp.group = group;
      sp.time = NetworkEx.time;
      sp.sender = NetworkEx.player;
      sp.networkViewID = id;
      sp.data = data;
      sp.reliable = reliable;            
      packagesToSend.Add(sp);
    }
  }
  
  static float nextIgnoreReceiveLog = 0f;  
  
  /// <summary>
  /// Turns raw bytes from a transport into a queued package; the rpc flag picks the package type to
  /// parse into, and compress says whether the bytes carry the length-prefixed deflate form.
  /// </summary>
  public static void AddToReceive(byte[] bytes, bool compress, bool reliable, bool rpc)
  {
    lock(lockObject)
    {
      if (bytes == null)
      {
        DebugEx.LogError("Null byte array received");
        return;
      }
      
      DataPackage package;
      
      // Use the appropiate kind of DataPackage.
      // Prepare package for being parsed soon.
      if (rpc)
      {
        var rpc2 = new RPCPackage();
        rpc2.Parse(bytes, compress);
        // Check if we should skip this package.
        if (!rpc2.isForMe)
        {
          return;
        }
        package = rpc2;
      }
      else
      {        
        var sp = new StreamDataPackage();
        // reliable is not part of the serialized fields, so it is taken from the transport's flag
        // rather than parsed.
        sp.reliable = reliable;
        sp.Parse(bytes, compress);        
        package = sp;
      }      
      packagesToReceive.Add(package);
    }
  }
  
  /// <summary>
  /// Queues an already built package as is, skipping parsing and the isForMe check.
  /// </summary>
  public static void AddToReceive(DataPackage package)
  {
    lock(lockObject)
    {
      packagesToReceive.Add(package);
    }
  }
  
  void UpdatePackages()
  {
    lock(lockObject)
    {
      // Check if we are online.
      if (NetworkEx.isClientOrServer)
      {
        // Send packages
        updatePackagesSendTimeStamp.Start();
        
        foreach (var anyPackage in packagesToSend)
        {        
          // Send stream packages
          var package = anyPackage as StreamDataPackage;
          if (package != null)
          {
            // Compression is never requested here, so ToByteArray returns the plain serialized
            // bytes and compress=false is passed along. Streams keep their own reliability while
            // RPCs below always go reliable, and the last argument is true only for RPCs.
            bool compress = false;            
            var bytes = package.ToByteArray(compress);
            if (NetworkEx.Type == NetType.Photon)
            {
              PhotonEx.SendPackage(bytes, compress, package.reliable, false);
            }            
            else if (NetworkEx.Type == NetType.Electroserver)
            {
              Electro.SendPackage(bytes, compress, package.reliable, false);
            }
            continue;
          }

          // Send RPCs          
          var package2 = anyPackage as RPCPackage;
          if (package2 != null)
          {
            bool compress = false;            
            var bytes = package2.ToByteArray(compress);
            if (NetworkEx.Type == NetType.Photon)
            {              
              PhotonEx.SendPackage(bytes, compress, true, true);
            }
            else if (NetworkEx.Type == NetType.Electroserver)
            {
              Electro.SendPackage(bytes, compress, true, true);
            }
            continue;
          }         
          
          // Any other DataPackage subclass is only logged and is then discarded by the Clear
          // below.
          DebugEx.LogError("I don't know how to send this package: " + anyPackage.GetType());
        }    
        
        // Cleared before dispatch starts, so packages queued by handlers during the receive loop
        // below wait for the next frame.
        packagesToSend.Clear();
        
        updatePackagesSendTimeStamp.End();
        
        updatePackagesReceiveTimeStamp.Start();
        
        // Parse packages
        for (int i = 0; i < packagesToReceive.Count; ++i)
        {
          DataPackage package = packagesToReceive[i];
          
          // Check if we should avoid receiving this package.
          if (!IsReceivingEnabled(package.sender, package.group))
          {
            // Limits the skip message to one every 3 real seconds, however many packages are
            // ignored in between.
            if (Time.realtimeSinceStartup > nextIgnoreReceiveLog)
            {
              DebugEx.LogVerbose("Ignoring receive: " + package);
              nextIgnoreReceiveLog = Time.realtimeSinceStartup + 3f;
            }            
            continue;
          }
          
          // Check if its a stream package, or an RPC
          var streamPackage = package as StreamDataPackage;
          var rpcPackage = package as RPCPackage;
          
          if (streamPackage != null)
          {
            // Try to find a NetworkViewEx with that ID.
            
            var nv = NetworkViewEx.Find(streamPackage.networkViewID);
            // A stream for an unknown view is dropped, not kept for retry, after requesting a
            // description of that view ID.
            if (nv == null)
            {
              if (streamPackage.reliable)
              {
                DebugEx.LogWarning("NetworkView not found for reliable received package: " + streamPackage.networkViewID);
              }
              else
              {
                DebugEx.Log("NetworkView not found for unreliable received package: " + streamPackage.networkViewID);
              }              

              // We don't know what kind of object is this, ask for details.
              Net.AskForViewIDDescription(streamPackage.networkViewID);
              continue;
            }
            
            // Avoid receiving on own NV
            if (streamPackage.sender == NetworkEx.player)
            {
              continue;
            }
            
            // Tell the NetworkView about the receive.
            if (!nv.UpdateReceiveStream(streamPackage))
            {
              DebugEx.LogError("Stream package was not handled: " + package);
            }
            continue;
          }
          
          // Is it an RPC?
          if (rpcPackage != null)
          {
            // RPCs are routed by name to whichever NetworkViewEx registered that name, not by view
            // ID.
            var nv = NetworkViewEx.GetRegisteredRPCNV(rpcPackage.name);
            if (nv == null)
            {
              DebugEx.LogError("There is no NV to handle this RPC package: " + rpcPackage.name);
            }
            else if (!nv.UpdateReceiveRPC(rpcPackage))
            {
              DebugEx.LogError("NV " + nv.name + " could not receive this RPC package: " + rpcPackage.name);
            }
            continue;
          }
          
          DebugEx.LogError("Unknown package type: " + package.GetType() + " with data: " + package);
        }
        
        // Clear list of received packages
        packagesToReceive.Clear();
        
        updatePackagesReceiveTimeStamp.End();
      }
    }
  }
  
  /// <summary>
  /// Queues an RPC for the next UpdatePackages. With Photon and target All, the same package is
  /// also queued for receiving, so this peer runs it locally. The two role checks after that only
  /// log; the package stays queued either way.
  /// </summary>
  public static void SendRPC(string name, NetworkPlayerEx target, byte group, object[] parameters)
  {
    lock(lockObject)
    {
      var rp = new RPCPackage();
      rp.group = group;
      rp.time = NetworkEx.time;
      rp.sender = NetworkEx.player;
      rp.target = target;
      rp.name = name;
      rp.parameters = parameters;
      packagesToSend.Add(rp);
      
      // Does Photon cloud receives back its packages?
      if (NetworkEx.Type == NetType.Photon && target == NetworkPlayerEx.All)
      {
        packagesToReceive.Add(rp);
      }
      
      if (target == NetworkPlayerEx.Clients && !NetworkEx.isServer)
      {
        DebugEx.LogError("Sending an RPC to Others should be only used by the server: " + name);
      }
      
      if (target == NetworkPlayerEx.Server && !NetworkEx.isClient)
      {
        DebugEx.LogError("Sending an RPC to Server should be only used from clients: " + name);
      }
    }
  }
  
  // Remove all packages from a NetworkPlayerEx.
  // This should be done when a player has been destroyed or disconnected.
  
  public static void RemovePackagesFrom(NetworkPlayerEx player)
  {
    lock(lockObject)
    {
      int removed = 0;
      
      for (int i = 0; i < packagesToReceive.Count; ++i)
      {
        var package = packagesToReceive[i];
        if (package.sender == player)
        {
          // Removing shifts later items down by one, so i steps back to test the item now at this
          // index.
          packagesToReceive.RemoveAt(i);
          i--;
          removed++;
        }
      }
      
      DebugEx.Log("Removing packages from: " + player + " packages removed: " + removed);
    }
  }
  
  /// <summary>
  /// Key type for receivingEnabled; as a struct its default equality and hash compare player and
  /// group, so separately built values with equal fields find the same entry.
  /// </summary>
  public struct NetworkPlayerGroup
  {
    public NetworkPlayerEx player;
    public byte group;
    
    public override string ToString()
    {
      return "NPG p: " + player.Info + " g:" + group;
    }
  }
  
  // enabled[NetworkPlayerEx][group]
  public static Dictionary<NetworkPlayerGroup, bool> receivingEnabled = new Dictionary<NetworkPlayerGroup, bool>();
  
  // Enable or disable the receiving of a group of a player.
  public static void SetReceivingEnabled(NetworkPlayerEx np, byte group, bool enabled)
  {
    lock(lockObject)
    {
      var npg = new NetworkPlayerGroup();
      npg.player = np;
      npg.group = group;
      
      // Adds or overwrites the entry for this player and group.
      if (!receivingEnabled.ContainsKey(npg))
      {
        receivingEnabled.Add(npg, enabled);
      }
      else
      {
        receivingEnabled[npg] = enabled;
      }
    }
  }
  
  static bool IsReceivingEnabled(NetworkPlayerEx np, byte group)
  {
    lock(lockObject)
    {    
      var npg = new NetworkPlayerGroup();
      npg.player = np;
      npg.group = group;
      
      // An unknown pair is logged once and stored as enabled, so later lookups for it are silent
      // and receiving stays on until SetReceivingEnabled changes it.
      if (!receivingEnabled.ContainsKey(npg))
      {
        DebugEx.LogWarning("NetworkPlayerGroup not found on ReceivingEnabled list: " + npg);
        receivingEnabled.Add(npg, true);
      }
      return receivingEnabled[npg];
    }
  }
  
  // This should be called for keeping consistency after a player has left the game.  
  public static void UpdateReceivingEnabledReferences()
  {
    lock(lockObject)
    {
      // Keys are gathered first and removed afterwards, because a Dictionary cannot be changed
      // while it is being enumerated.
      var toRemove = new List<NetworkPlayerGroup>();
      
      // Check if it contains invalid references, and remove it them.
      foreach (var kv in receivingEnabled)
      {
        var npg = kv.Key;
        
        // Check for Photon multiplayer
        if (NetworkEx.Type == NetType.Photon)
        {
          if (!PhotonEx.HasPlayer(npg.player))
          {
            toRemove.Add(npg);
          }
        }
        else
        {
          // Other transports only log a warning for each entry and remove nothing.
          DebugEx.LogWarning("UpdateReceivingEnabledReferences not implemented");
        }
      }
      
      foreach (var objectToRemove in toRemove)
      {
        receivingEnabled.Remove(objectToRemove);
      }
    }
  }
  
  // Packages to handle network data.
  public class DataPackage
  {
    // The sender of this package.
    public NetworkPlayerEx sender;

    /// <summary>
    /// Records the real time and frame of construction, both for packages built to send and for
    /// those built to be parsed.
    /// </summary>
    public DataPackage()
    {
      createdTime = Time.realtimeSinceStartup;
      createdFrame = Time.frameCount;
    }
    
    // The time of the package being created.
    // Used to know the user-time on which user actions were invoked(For example: playing a sound at their position).
    // Will give more precision than sending the ServerTime.
    public double time;
    
    // A number of groups to implement security for data being sent / received.
    public byte group;

    private float createdTime = -1f;
    
    public float CreatedTime
    {
      get { return createdTime; }
    }
    
    // The frame when this package was created.
    private int createdFrame = -1;
    
    public float CreatedFrame
    {
      get { return createdFrame; }
    }
    
    // Convert to byte array by using a BitStreamEx.
    
    // Compress the message if possible.
    public byte[] ToByteArray(bool compress)
    {
      var tempStream = new BitStreamEx(true);            
      SerializeInternal(tempStream);          

      // Compressed layout: a 2-byte little-endian Int16 holding the uncompressed length, then the
      // serialized bytes deflated at best compression; Parse reads back the same layout.
      if (compress && ALLOW_COMPRESS_PACKAGES)
      {        
        var source = tempStream.Data;
        
        MemoryStream ms = new MemoryStream();
        BinaryWriter sw = new BinaryWriter(ms);
        // Store an Int16 with the length.
        short len = (short)source.Length;
        sw.Write(len);
        sw.Flush();
        
        DeflaterOutputStream zipper = new DeflaterOutputStream(ms, new Deflater(Deflater.BEST_COMPRESSION), 1024);
        
        // Write the byte data into the stream of the zipper.
        zipper.Write(source, 0, source.Length);
        zipper.Flush();
        zipper.Close();

        ms.Flush();
        ms.Close();     
       
        // MemoryStream.ToArray still returns the contents after the stream has been closed.
        return ms.ToArray();
      }
      else
      {        
        return tempStream.Data;
      }                   
    }
    
    /// <summary>
    /// Serializes twice and returns the shorter form, setting compress to tell the receiver which
    /// one it got. Example: 120 plain bytes and 90 zipped give compress=true, PackagesBytesSent +=
    /// 120 and CompressedPackagesBytesSent += 90. With compression off nothing is counted.
    /// </summary>
    public byte[] ToByteArrayTestCompression(out bool compress)
    {
      if (ALLOW_COMPRESS_PACKAGES)
      {
        var normal = ToByteArray(false);
        var zipped = ToByteArray(true);
        
        compress = zipped.Length < normal.Length;                
        var bytes = compress ? zipped : normal;        
        
        packagesSentCount++;
        packagesBytesSent += normal.Length;

        if (compress)
        {  
          compressedPackagesSentCount++;
          compressedPackagesBytesSent += zipped.Length;
        }
        
        return bytes;
      }
      else
      {
        compress = false;
        return ToByteArray(false);
      }
    }
  
    // Parse from byte array to data fields.
    public void Parse(byte[] bytes, bool compressed)
    {      
      // The same SerializeInternal that writes is used here to read, because this BitStreamEx is
      // created in read mode; field order must match on both sides.
      var tempStream = new BitStreamEx(false);
      
      if (compressed)
      {
        // A compressed package is still inflated when compression is off locally; only a warning
        // is logged.
        if (!ALLOW_COMPRESS_PACKAGES)
        {
          DebugEx.LogWarning("Parsing with compressed flag, but its not supported.");
        }
        
        MemoryStream ms = new MemoryStream(bytes);
        BinaryReader sr = new BinaryReader(ms);
        
        // Read total uncompressed size from the stream.
        int len = (int)sr.ReadInt16();
        
        // Prepare uncompressed byte array.
        byte[] unzipped = new byte[len];
        
        // Prepare unzip stream.
        InflaterInputStream unzipper = new InflaterInputStream(ms);

        // Read from the unzipper.
        int readed = unzipper.Read(unzipped, 0, len);
        
        if (readed != len)
        {
          DebugEx.LogError("Not all bytes has been read: " + readed + " / " + len);
        }
        
        ms.Close();
        tempStream.Data = unzipped;
      }
      else
      {        
        tempStream.Data = bytes;
      }      

      SerializeInternal(tempStream);      
    }
    
    /// <summary>
    /// Shared by writing and reading: group, time and sender come first, and subclasses call this
    /// before their own fields, so the order is the same in both directions.
    /// </summary>
    protected virtual void SerializeInternal(BitStreamEx tempStream)
    {      
      tempStream.Serialize(ref group);
      tempStream.Serialize(ref time);
      tempStream.Serialize(ref sender);
    }
    
    public override string ToString()
    {
      return "Package: group: " + group + " time: " + time + " sender: " + sender;
    }
  }
  
  public class StreamDataPackage : DataPackage
  {
    // If true, means that it will be sent with a reliable method.
    public bool reliable;

    // The id of the NetworkViewEx which sends this stream package.
    public NetworkViewIDEx networkViewID;
    public byte[] data;
    
    protected override void SerializeInternal(BitStreamEx tempStream)
    {
      base.SerializeInternal(tempStream);
      tempStream.Serialize(ref networkViewID);
      tempStream.Serialize(ref data);
    }
    
    public override string ToString()
    {
      return base.ToString() + " STREAM nvID: " + networkViewID + " length:" + data.Length;
    }
  }
  
  public class RPCPackage : DataPackage
  {    
    // The target for this package.
    public NetworkPlayerEx target;
    
    // RPC name.
    public string name;
    
    // The parameters for the RPC.
    public object[] parameters;

    /// <summary>
    /// True for All and Clients targets on any peer, for a target equal to this player, and for
    /// Server only when this peer is the server.
    /// </summary>
    public bool isForMe
    {
      get
      {
        return (target == NetworkPlayerEx.All ||
            target == NetworkEx.player ||
            (target == NetworkPlayerEx.Server && NetworkEx.isServer) ||
            target == NetworkPlayerEx.Clients);
      }
    }

    protected override void SerializeInternal(BitStreamEx tempStream)
    {
      base.SerializeInternal(tempStream);
      tempStream.Serialize(ref target);
      tempStream.Serialize(ref name);
      tempStream.Serialize(ref parameters);
    }
    
    public override string ToString()
    {
      return base.ToString() + " RPC target: " + target + " name: " + name + " parameters:" + parameters.Length;
    }
  }
  
  /// <summary>
  /// One traffic sample: the real time it was taken and the byte counts read at that moment.
  /// </summary>
  struct TrafficHistory
  {
    public float time;
    public long bytesIn;
    public long bytesOut;
  }
}
