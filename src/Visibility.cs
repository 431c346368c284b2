/*
 * Stores the flag passed to UpdateVisibility; Visible returns true only for objects that carry
 * this component and whose last update passed true.
 */
using UnityEngine;

public class Visibility : MonoBehaviour
{
    private bool visibilityChecked;

    public static bool Visible( GameObject go )
    {
        Visibility visibility = go.GetComponent<Visibility>();
        return visibility && visibility.visibilityChecked;
    }

    public static bool Visible( MonoBehaviour mb )
    {
        return Visible( mb.gameObject );
    }

    public void UpdateVisibility( bool visible )
    {
        visibilityChecked = visible;
    }
}
