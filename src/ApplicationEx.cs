/*
 * Exposes the application's target frame rate as a static property.
 */
using UnityEngine;

public class ApplicationEx : MonoBehaviour
{
    public static int targetFrameRate
    {
        get { return Application.targetFrameRate; }
        set { Application.targetFrameRate = value; }
    }
}
