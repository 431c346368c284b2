using UnityEngine;
using System.Collections.Generic;

//This script stores the Initial Position and Initial Rotation on it's
//Start(), and then register the gameobject.
//By calling Restore(), the registered GO will return to the
//original position and rotation when it was started.
//The registered GameObjects are invalidated first before the reset, so
//the GO can be reseted in client machine also
[AddComponentMenu("AtmoGameplay/RestoreTransform")]
public class RestoreTransform : MonoBehaviour {

    Vector3 originalPosition;
    Quaternion originalRotation;
    bool started = false;

    public Vector3 OriginalPosition{
        get{ return originalPosition; }
    }

    /// <summary>
    /// Shared by all instances; only objects that have a rigidbody are entered.
    /// </summary>
    static Dictionary<GameObject,Rigidbody> registeredGOs = new Dictionary<GameObject,Rigidbody>();

    void Start(){
        originalPosition = transform.position;
        originalRotation = transform.rotation;

        started = true;
        RegisterGO();
    }

    public static void RestoreStatic(){
        // Only empties the registry; positions are not touched.
        registeredGOs.Clear();
    }

    public void Restore(){
        Rigidbody thisRigidbody = rigidbody;

        // Before Start the original pose is unset, so only re-registration happens.
        if(started){
            DataSync dataSync = GetComponent<DataSync>();
            if(dataSync){
                dataSync.Invalidate();
            }

            transform.position = originalPosition;
            transform.rotation = originalRotation;

            // Velocities are cleared only on non-kinematic bodies.
            if(thisRigidbody && !thisRigidbody.isKinematic){
                thisRigidbody.velocity = Vector3.zero;
                thisRigidbody.angularVelocity = Vector3.zero;
            }
        }
        // Registers again so the object is back in the map after RestoreStatic cleared it.
        RegisterGO();
    }

    void RegisterGO(){
        Rigidbody thisRigidbody = rigidbody;
        if(thisRigidbody){
            registeredGOs[gameObject] = thisRigidbody;
        }
    }

    //The rigidbodies that have their gameobjects deleted are removed from the list
    public static void WakeUpRegisteredGOs(){
        // Destroyed keys are gathered and removed after the loop, since changing the dictionary
        // during foreach throws.
        List<GameObject> toRemove = new List<GameObject>();
        foreach(KeyValuePair<GameObject,Rigidbody> kvp in registeredGOs){
            // Unity reports a destroyed GameObject as equal to null.
            if(kvp.Key == null){
                toRemove.Add(kvp.Key);
            }else{
                kvp.Value.WakeUp();
            }
        }
        foreach(GameObject removeKey in toRemove){
            registeredGOs.Remove(removeKey);
        }
    }
}
