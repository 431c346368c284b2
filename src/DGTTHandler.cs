/*
 * Callback that receives a RaycastHit and the collision velocity at that hit.
 */
using UnityEngine;


public delegate void DGTTHandler (RaycastHit hit, Vector3 collisionVelocity);
