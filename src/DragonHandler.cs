/*
 * Declares DectectorHandler, a callback that receives a GameObject.
 */
using UnityEngine;


public delegate void DectectorHandler (GameObject go);
