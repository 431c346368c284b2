/*
 * Gives each test instance its own NetworkView that observes the instance and keeps its text in
 * sync through reliable delta-compressed state, while NetTest only announces the view ID. DrawGUI
 * shows the ID and an editable text field, plus server-only buttons to re-announce the instance or
 * rebuild its view.
 */
using UnityEngine;
using System.Text;

public class NetTestInstance : MonoBehaviour
{
  public NetworkView nv;
  private string text = string.Empty;
  
  void Awake()
  {
    nv = (NetworkView)gameObject.AddComponent(typeof(NetworkView));
    nv.stateSynchronization = NetworkStateSynchronization.ReliableDeltaCompressed;
    nv.observed = this;
  }
  
  void OnSerializeNetworkView(BitStream stream, NetworkMessageInfo info)
  {
    SerializeString(stream, ref text);
  }
  
  void SerializeString(BitStream stream, ref string text)
  {    
    if (stream.isWriting)
    {
      // A null string is written as length 0, so the reader gets an empty string rather than null;
      // the chars follow one at a time after the count.
      int count = text != null ? text.Length : 0;
      stream.Serialize(ref count);
      
      char tempChar = '\0';
      for (int i = 0; i < count; i++)
      {
        tempChar = text[i];
        stream.Serialize(ref tempChar);
      }
    }
    else if (stream.isReading)
    {
      StringBuilder sb = new StringBuilder();
      int count = 0;
      stream.Serialize(ref count);
      
      char tempChar = '\0';
      for (int i = 0; i < count; i++)
      {
        stream.Serialize(ref tempChar);
        sb.Append(tempChar);
      }
      // Assigns through the ref parameter, which is the text field when called from
      // OnSerializeNetworkView.
      text = sb.ToString();
    }
  }
  
  public void DrawGUI()
  {
    GUILayout.BeginHorizontal();
    GUILayout.Label(nv.viewID.ToString(), GUILayout.MaxWidth(80f));
    text = GUILayout.TextField(text, GUILayout.MinWidth(100f));
    
    if (Network.isServer)
    {
      if (GUILayout.Button("Send", GUILayout.MaxWidth(80f)))
      {        
        Send();
      }
      
      if (GUILayout.Button("Recreate NV", GUILayout.MaxWidth(100f)))
      {        
        RecreateNV();        
      }
    }
    
    GUILayout.EndHorizontal();
  }
  
  void RecreateNV()
  {
    var viewID = nv.viewID;
    // Destroys the view at once rather than at frame end, then attaches a new one that takes over
    // the same ID and the same observation settings.
    DestroyImmediate(nv);
    nv = (NetworkView)gameObject.AddComponent(typeof(NetworkView));
    nv.stateSynchronization = NetworkStateSynchronization.ReliableDeltaCompressed;
    nv.observed = this;
    nv.viewID = viewID;
    NetTest.Log("RecreateNV " + viewID);
  }
  
  public void Send()
  {
    NetTest.SendInstance(nv.viewID);   
  }
}
