/*
 * Contract for objects that can hand back their NetInstance through GetInstance.
 */
using UnityEngine;

public interface RegistrableInstance
{
	NetInstance GetInstance();
}
