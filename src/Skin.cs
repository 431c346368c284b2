/*
 * Empty base for skin components; the attribute makes Unity add an Exportable alongside each one.
 */
using UnityEngine;

[RequireComponent(typeof(Exportable))]
public class Skin : MonoBehaviour
{

}
