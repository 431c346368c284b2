/*
 * Empty component base class; BoneRoot derives from it.
 */
using UnityEngine;

public class MainGender : MonoBehaviour
{
}
