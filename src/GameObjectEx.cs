/*
 * Static GameObject helpers. They find a physical centre, build a spring-jointed ragdoll from a
 * transform hierarchy, show dev-mode debug text on a child "debug" Nick, and serialise and reapply
 * BaseProp field values as ';'-separated hints. They also sort components and network views into a
 * repeatable order, choose an auto-aim target, broadcast destroy notifications, ignore collisions
 * and apply activation recursively under ActiveHandler rules. The hint round trip relies on
 * GetHintsData and SetHintsData both using GetSortedComponentsInChildren, so the props are visited
 * in the same order. Every debug-text method goes through GetDebugNick and returns at once outside
 * Game.DevMode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class GameObjectEx : MonoBehaviour {
    
    /// <summary>
    /// Preference order: the rigidbody's world centre of mass, then the collider's centre, then the
    /// transform position.
    /// </summary>
    public static Vector3 Center(GameObject go) {
        Rigidbody rb = go.rigidbody;
        if (rb){
            return rb.worldCenterOfMass;
        }
        Collider c = go.collider;
        if (c){
            return Center(c);
        }
        return go.transform.position;
    }
    
    /// <summary>
    /// For sphere, capsule and box colliders, the local center is transformed to world space, so
    /// position, rotation and scale apply. Any other collider type uses the centre of its world
    /// bounds.
    /// </summary>
    public static Vector3 Center(Collider c){
        GameObject go = c.gameObject;
        SphereCollider sc = c as SphereCollider;
        if (sc){
            return go.transform.TransformPoint(sc.center);
        }
        CapsuleCollider cc = c as CapsuleCollider;
        if (cc){
            return go.transform.TransformPoint(cc.center);
        }
        BoxCollider bc = c as BoxCollider;
        if (bc){
            return go.transform.TransformPoint(bc.center);
        }
        return go.collider.bounds.center;
    }
    
   /// <summary>
   /// Recursively gives t and every descendant a fresh 5 kg rigidbody with gravity, replacing any
   /// existing collider and rigidbody. Each child is tied to its parent by a spring joint with
   /// infinite spring, zero damper and equal min and max distance, which holds it at a fixed
   /// distance. DestroyImmediate is used because a GameObject cannot hold two Rigidbodies, and the
   /// new one is added in the same call.
   /// </summary>
   public static Rigidbody CreateRagdoll(Transform t){
        GameObject go = t.gameObject;
        if (go.collider){
            DestroyImmediate(go.collider);
        }
        if (go.rigidbody){
            DestroyImmediate(go.rigidbody);
        }
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.mass = 5f;
        rb.useGravity = true;
        
        // minDistance starts at 100 so that any nearer child lowers it. With no children it stays
        // at 100, and no sphere collider is added.
        float minDistance = 100f;
        float maxDistance = 0;
        
        float minScale = MathfEx.Max(t.lossyScale);
        // Inverse of the largest lossy-scale axis: scale (2,1,1) gives 0.5. A near-zero scale
        // falls back to 1 to avoid a division by zero.
        float massScale = minScale > 0.00001f ? 1f / MathfEx.Max(t.lossyScale) : 1f;
        
        foreach (Transform child in t){
            float dist = Vector3.Distance(t.position, child.position);
            minDistance = Mathf.Min(minDistance, dist);
            maxDistance = Mathf.Max(maxDistance, dist);
            CreateRagdoll(child);
            SpringJoint joint = (SpringJoint)child.gameObject.AddComponent(typeof(SpringJoint));
            joint.anchor = Vector3.zero;
            joint.connectedBody = rb;
            joint.spring = float.PositiveInfinity;
            joint.damper = 0;
            float scale = MathfEx.Max(child.lossyScale);
            // Converts the world distance into the child's local units: 0.6 at a scale of 3 gives
            // 0.2. A near-zero scale uses 1.
            float size = scale > 0.00001f ? dist / MathfEx.Max(child.lossyScale) : 1f;
            joint.minDistance = size;
            joint.maxDistance = size;
        }
        
        // A sphere is added only when the nearest child is between 0.001 and 2 world units away.
        // Its radius is 40% of that distance in local units: 0.5 at scale 1 gives 0.2.
        if (minDistance < 2f && minDistance > 0.001f){
            SphereCollider sphere = (SphereCollider)go.AddComponent(typeof(SphereCollider));
            sphere.center = Vector3.zero;
            sphere.radius = minDistance * 0.4f * massScale;
        }
        
        return rb;
    }
   
    /// <summary>
    /// Reuses a direct child named "debug", or instantiates the "text" resource prefab as a child
    /// aligned to go, but only if that prefab has a Nick. Returns null when no Nick can be found,
    /// including for an existing "debug" child that has no Nick.
    /// </summary>
    public static Nick GetDebugNick(GameObject go){
        Transform debug = go.transform.Find("debug");
        GameObject text = debug ? debug.gameObject : null;
        if (!text){
			GameObject prefab = global::AtmoResources.Get("text");
			if (prefab && prefab.GetComponent(typeof(Nick))){
                text = (GameObject)GameObject.Instantiate(prefab);
                if (text){
                    text.name = "debug";
                    text.transform.parent = go.transform;
                    text.transform.position = go.transform.position;
                    text.transform.rotation = go.transform.rotation;
                }
            }
        }
        return text ? (Nick)text.GetComponent(typeof(Nick)) : null;
    }
    
    public static void SetText(GameObject go, string text){
        if (!Game.DevMode){
            return;
        }
        Nick n = GetDebugNick(go);
        if (n == null){
            return;
        }
        n.Text = text;
    }
    
    public static void AddText(GameObject go, string text){
        if (!Game.DevMode){
            return;
        }
        Nick n = GetDebugNick(go);
        if (n == null){
            return;
        }
        // AddText puts the newline before the new text, Print appends the text unchanged, and
        // PrintLn puts the newline after it.
        n.Text += "\n" + text;
    }
    
    public static void SetTextPosition(GameObject go, Vector3 localPosition){
        if (!Game.DevMode){
            return;
        }
        Nick n = GetDebugNick(go);
        if (n == null){
            return;
        }
        n.transform.localPosition = localPosition;
    }
    
    public static void SetTextSize(GameObject go, float size){
        if (!Game.DevMode){
            return;
        }
        Nick n = GetDebugNick(go);
        if (n == null){
            return;
        }
        // Applies a uniform scale on all three axes.
        n.transform.localScale = Vector3.one * size;
    }
    
    public static void SetText(GameObject go, string text, Vector3 position){
        SetText(go, text);
        SetTextPosition(go, position);
    }
    
    public static void Print(GameObject go, string text){
        if (!Game.DevMode){
            return;
        }
        Nick n = GetDebugNick(go);
        if (n == null){
            return;
        }
        n.Text += text;
    }
    
    public static void PrintLn(GameObject go, string text){
        Print(go, text + "\n");
    }
    
    /// <summary>
    /// Returns a string of args that describes all the BaseProps on the gameobject and its children,
    /// as field values separated by ';'.
    /// </summary>
	public static string GetHintsData(GameObject go){
		return GetHintsData(go, false);
	}
	/// <summary>
	/// fixTriggers is passed inverted as the third argument to BaseProp.FieldValues. Each value is
	/// followed by ';', so two values give "a;b;" with a trailing separator.
	/// </summary>
	public static string GetHintsData(GameObject go, bool fixTriggers){
        StringBuilder sb = new StringBuilder();
        foreach (BaseProp b in GetSortedComponentsInChildren(go, typeof(BaseProp))){
            FieldValue[] fvs = BaseProp.FieldValues(b, true, !fixTriggers);
            foreach (FieldValue fv in fvs){
                string h = fv.ToString();
                sb.Append(h);
                sb.Append(';');
            }
        }
        return sb.ToString();
    }
    
    /// <summary>
    /// Applies hints to a prop - the applied hints must first be dumped by the prop
    /// </summary>
    public static void SetHintsData(GameObject go, string hints){
        // The trailing ';' from GetHintsData leaves an empty last element, which is skipped. Each
        // element goes to the sorted BaseProps in turn, and the first whose Parse returns true
        // takes it, so the order matters when several props would accept the same element.
        string[] elements = hints.Split(new char[]{';'});
        foreach (string element in elements){
            if (element == string.Empty) continue;
            bool set = false;
            foreach (BaseProp bp in GetSortedComponentsInChildren(go, typeof(BaseProp))){
                if (bp.Parse(element)){
                    set = true;
                    break;
                }
            }
            if (!set){
                DebugEx.LogWarning("Could not set hint: " + element + " to any BaseProp contained in: " + go.name, go);
            }
        }
    }
    
    /// <summary>
    /// Sorted components.
    /// </summary>
    /// <returns>
    /// The sorted network views.
    /// </returns>
    public static NetworkViewEx[] GetSortedNetworkViews(GameObject go){
        // Includes inactive children, matching GetSortedComponentsInChildren.
        NetworkViewEx[] cs = go.GetComponentsInChildren<NetworkViewEx>(true);
        Array.Sort(cs, NetworkViewComparison);
        return cs;
    }
    
    /// <summary>
    /// Views with a null observed sort after views that have one; if both are null, an error is
    /// logged and they count as equal. Otherwise the key is the observed type name followed by the
    /// MapItem layer, ".", and AssignedPosition when a MapItem is found in the parents.
    /// </summary>
    private static int NetworkViewComparison(Component cnv1, Component cnv2){
        NetworkViewEx nv1 = (NetworkViewEx)cnv1;
        NetworkViewEx nv2 = (NetworkViewEx)cnv2;
        if (nv1 == nv2){
            return 0;
        }
        if (nv1.observed == null && nv2.observed == null){
            DebugEx.LogError("Trying to compare NetworkView with null observed.", nv1);
            return 0;
        }
        if (nv1.observed == null && nv2.observed != null){
            return 1;
        }
        if (nv1.observed != null && nv2.observed == null){
            return -1;
        }
        
        string name1 = nv1.observed.GetType().Name;
        MapItem mapItem1 = MapItem.FindInParents(nv1.gameObject);
        if (mapItem1){
            name1 += mapItem1.layer + "." + mapItem1.AssignedPosition;
        }
        string name2 = nv2.observed.GetType().Name;
        MapItem mapItem2 = MapItem.FindInParents(nv2.gameObject);
        if (mapItem2){
            name2 += mapItem2.layer + "." + mapItem2.AssignedPosition;
        }
        
        int res = name1.CompareTo(name2);
        // Array.Sort is not stable, so equal keys leave those views in an unpredictable order; the
        // error flags this.
        if (res == 0){
            DebugEx.LogError("NetworkViews with same name compared: " + name1, nv1);
        }
        return res;
    }
    
    /// <summary>
    /// Sorted components in children.
    /// </summary>
    /// <returns>
    /// The sorted components in children.
    /// </returns>
    public static Component[] GetSortedComponentsInChildren(GameObject go, System.Type t){
        // A null go logs an error and returns an empty array, so callers' loops do nothing.
        if (go == null){
            DebugEx.LogError("GetSortedComponentsInChildren: null go");
            return new Component[0];
        }
        // Includes inactive children, sorted by type name and then by object name.
        Component[] sorted = go.GetComponentsInChildren(t, true);
        Array.Sort(sorted, ComponentComparison);
        return sorted;
    }
    
    private static int ComponentComparison(Component c1, Component c2){
        if (c1 == c2){
            return 0;
        }
        // sort them lexicographically
        int desc = c1.GetType().Name.CompareTo(c2.GetType().Name);
        if (desc != 0){
            return desc;
        }
        // if they are of the same type, lexicographically with name
        int name = c1.name.CompareTo(c2.name);
        if (name != 0){
            return name;
        }
        // XXX: if they are of the same type with the same name, 
        // we just return 0 which moves the object in an arbitrary order
        DebugEx.LogWarning("Comparison between components returned 0: " + c1.name + " vs " + c2.name);
        return 0;
    }
    
    public struct ColliderInfo {
        public Collider collider;
        public float priority;
    }
    /// <summary>
    /// Sorts ascending, so the lowest priority value is the best target.
    /// </summary>
    public static int CollidersComparison(ColliderInfo c1, ColliderInfo c2){
        if (c1.priority < c2.priority){
            return -1;
        }
        if (c1.priority > c2.priority){
            return 1;
        }
        return 0;
    }
    
    /// <summary>
    /// Advanced version of GetBestTarget, CB can call this to their closest enemy in front of themselves.
    /// Returns null if the given position is inside smoke.
    /// </summary>
    public static Collider GetBestCBInColliders(Collider[] colliders, CharacterBehaviour cb, Vector3 myPosition, Vector3 forward, float angleMax){
        return GetBestCBInColliders(colliders, cb, myPosition, forward, angleMax, 0.99f, null, 0);
    }
    /// <summary>
    /// Soccer balls and decoys skip the character checks. Any other collider needs a
    /// CharacterBehaviour other than cb that is not friendly to cb's Afiliable, is alive if
    /// Hitable, and is not Untargetable with affectAutoAim. Candidates must also lie within
    /// angleMax of forward; 180 or more accepts any direction.
    /// </summary>
    public static Collider GetBestCBInColliders(Collider[] colliders, CharacterBehaviour cb, Vector3 myPosition, Vector3 forward, float angleMax, float dotPriority, Collider prioritizeThisCollider, float withThisValue){
        if (RaycastHitEx.InsideSmoke(myPosition)){
            return null;
        }
        List<ColliderInfo> listc = new List<ColliderInfo>();
        Afiliable afiliable = cb.GetComponent<Afiliable>();
        foreach (Collider c in colliders){
            Decoy decoy = c.GetComponent<Decoy>();
            if (!(c.GetComponent<SoccerBall>() || decoy)){
                CharacterBehaviour cbt = c.GetComponent<CharacterBehaviour>();
                if (!cbt || cbt == cb){
                    continue;
                }
                if (afiliable && afiliable.IsFriendly(cbt.gameObject)){
                    continue;
                }
                Hitable hitable = c.GetComponent<Hitable>();
                if (hitable && !hitable.Alive){
                    continue;
                }
                Untargetable untarg = c.GetComponent<Untargetable>();
                if (untarg && untarg.affectAutoAim){
                    continue;
                }
            }
            
            Vector3 tp = Center(c.gameObject);
            
            ColliderInfo ci = new ColliderInfo();
            
            ci.collider = c;
            
            Vector3 delta = tp - myPosition;
            
            if (angleMax >= 180f || Vector3.Angle(forward, delta) < angleMax){
                
                float distance = delta.magnitude;
                Vector3 target = delta / distance;
                
                // A true result from RaycastSee drops the candidate.
                if (RaycastHitEx.RaycastSee(myPosition, target, distance, c)){
                    continue;
                }
                
                float aligned = Vector3.Dot(forward, target);
                // With dotPriority 0.99, a target 10 units straight ahead scores 10*(1-0.99)=0.1.
                // One 2 units away at 90° scores 2*(1-0)=2, so alignment outweighs distance.
                ci.priority = distance * (1f - aligned * dotPriority);
                
                if (prioritizeThisCollider == ci.collider){
                    // A value below 1 favours this collider. The short overload passes null and 0,
                    // so it never matches a real collider.
                    ci.priority *= withThisValue;
                }
                
                if (decoy){
                    ci.priority *= decoy.priorityMultiplier;
                }
                
                listc.Add(ci);
            }
        }
        listc.Sort(CollidersComparison);
        // Returns null when no collider passes the filters.
        return listc.Count == 0 ? null : listc[0].collider;
    }
    
    public static void BroadcastDestroy(GameObject go){
        // PreDestroy is sent before OnDestroyEx to go and its descendants. DontRequireReceiver
        // means objects without a handler raise no error.
        go.BroadcastMessage("PreDestroy", null, SendMessageOptions.DontRequireReceiver);
        go.BroadcastMessage("OnDestroyEx", null, SendMessageOptions.DontRequireReceiver);
    }
    
    public static void Destroy(GameObject go){
        GameObjectEx.BroadcastDestroy(go);
        // The notifications are sent before destruction is requested.
        UnityEngine.Object.Destroy(go);
    }
    
    public static void IgnoreCollision(GameObject go, Collider c, bool value){
        // Covers go's own colliders and those of all descendants, inactive ones included.
        Collider[] cs = (Collider[])go.GetComponentsInChildren<Collider>(true);
        foreach (Collider a in cs){
            Physics.IgnoreCollision(a, c, value);
        }
    }
    
    public static void UpdateActive(GameObject go){
        if (go == null){
            return;
        }
        ActiveHandler ah = null;
        // If go has several ActiveHandlers, the last one wins. If none is found, an error is
        // logged and null is passed on, which activates every child.
        MonoBehaviour[] mbs = (MonoBehaviour[])go.GetComponents<MonoBehaviour>();
        foreach (MonoBehaviour m in mbs){
            if (m is ActiveHandler){
                ah = (ActiveHandler)m;
            }
        }
        if (ah == null){
            DebugEx.LogError("ActiveHandler not found on: " + go.name);
        }
        UpdateActive(go, ah);
    }
    public static void UpdateActive(GameObject go, ActiveHandler ah){
        if (go == null){
            return;
        }
        // go itself is left unchanged; only its direct children and their subtrees are updated.
        foreach (Transform t in go.transform){
            GameObject child = t.gameObject;
            SetActiveRecursively(child, ah != null ? ah.CanBeActive(child) : true);
        }
    }
    
    /// <summary>
    /// Deactivation reaches every descendant unconditionally. On activation, each object's own
    /// ActiveHandler decides which of its children may be active, and the recursion carries that
    /// answer down.
    /// </summary>
    public static void SetActiveRecursively(GameObject go, bool state){
        if (go == null){
            return;
        }
        go.active = state;
        if (state){
            ActiveHandler ah = go.GetComponent<ActiveHandler>();
            if (ah){
                foreach (Transform t in go.transform){
                    GameObject child = t.gameObject;
                    SetActiveRecursively(child, ah.CanBeActive(child));
                }
            }else{
                foreach (Transform t in go.transform){
                    SetActiveRecursively(t.gameObject, state);
                }
            }
        }else{
            foreach (Transform t in go.transform){
                SetActiveRecursively(t.gameObject, state);
            }
        }
    }
    
    /// <summary>
    /// Checks all direct children before any grandchildren, then searches deeper levels depth-first
    /// in child order. root's own name is not compared, and null is returned when nothing matches.
    /// </summary>
    public static Transform FindInChildren(Transform root, string name){
        foreach (Transform t in root){
            if (t.name == name){
                return t;
            }
        }
        foreach (Transform t in root){
            Transform child = FindInChildren(t, name);
            if (child){
                return child;
            }
        }
        return null;
    }
    
    /// <summary>
    /// Dev mode only. Logs the speed of go's rigidbody (or its parent's), then weight, time, layer
    /// and name for each enabled animation state in its children.
    /// </summary>
    public static void LogAnimations(GameObject go){
        if (!Game.DevMode){
            return;
        }
        bool shift = Game.DevMode && Input.GetKeyDown(KeyCode.M);
        // In the frame when M goes down, the header and each state line are also written to the
        // Unity console, with the clip as context.
        if (shift){
            Debug.Log("LogAnimations of: " + go.name, go);
        }
        Rigidbody r = go.rigidbody;
        if (!r && go.transform.parent){
            r = go.transform.parent.rigidbody;
        }
        if (r){
            DebugEx.Log(go, string.Format("Velocity: {0:0.00}", r.velocity.magnitude));
        }
        foreach (Animation anim in go.GetComponentsInChildren<Animation>()){
            DebugEx.Log(go, "Animation: " + anim.name);
            foreach (AnimationState a in anim){
                if (a.enabled){
                    string m = string.Format("{0:0.00} | {1:00.00} | {2} | {3}", a.weight, a.time, a.layer.ToString(), a.name);
                    DebugEx.Log(go, m);
                    if (shift){
                        Debug.Log(m, a.clip);
                    }
                }
            }
        }
    }
}
