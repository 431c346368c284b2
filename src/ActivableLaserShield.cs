/*
 * This is a shield item that uses ActivableShield's behaviour unchanged.
 */
using UnityEngine;

public class ActivableLaserShield : ActivableShield
{
        
}
