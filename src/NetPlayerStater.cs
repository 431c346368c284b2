#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;

public class NetPlayerStater : MonoBehaviour
{
  private NetInstance ni;    
  private NetPlayer np;
  private Hitable hitable;
  public bool alwaysShow;    
  public Material chatting;
  public Material customizing;
  public Material designing;
  public Material other;
  public Material notReady;
  public Material friendlyBlue;
  public Material friendlyRed;
  
  // Use this for initialization
  private void Start()
  {    
    ni = NetInstance.FindInParents(gameObject);
    np = NetPlayer.Find(ni);
    hitable = gameObject.FindInParents<Hitable>();
  }

  private bool isMine
  {
    get { return ni && ni.isMine; }
  }
  
  private void Update()
  {
    if (!ni || !np) return;

    Material ideal = null;
    Material overrider = null;
    
    if (!isMine && (hitable == null || hitable.Alive) || alwaysShow)
    {
      if (np.State == NetPlayerState.chatting)
      {        
        ideal = chatting;
      }
      else if (np.State == NetPlayerState.customizing)
      {
        ideal = customizing;
      }
      else if (np.State == NetPlayerState.designing)
      {                
        ideal = designing;
      }
      else if (np.State == NetPlayerState.other)
      {                
        ideal = other;
      }
    }
    
    Material pick = ideal;

    if (overrider != null)
    {      
      if (pick == null || Mathf.Repeat(Time.time - np.StateTime, 2f) > 1f)
      {
        pick = overrider;
      }
    }
    
    if (pick != null)
    {
      renderer.sharedMaterial = pick;
      renderer.enabled = true;
    }
    else
    {
      renderer.enabled = false;
    }
  }
  
  private void LateUpdate()
  {
    if (Camera.main)
    {
      var displacement = Camera.main.transform.position - transform.position;
      if (displacement.sqrMagnitude > .001f)
      {
        var newRot = Quaternion.LookRotation(displacement.normalized, -FollowCamera.UsedGravity.normalized);
        transform.rotation = newRot;
      }            
    }   
  }
}
