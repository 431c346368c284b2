/*
 * Forwards OnCollisionStay from this object to a chosen component, either through its
 * OnStayReportable interface or by BroadcastMessage.
 */
using UnityEngine;

public class OnStayReporter : MonoBehaviour
{
    MonoBehaviour mb;
    OnStayReportable reportable;
    /// <summary>
    /// Direct interface calls are used when available; otherwise OnCollisionStayReport is broadcast
    /// without requiring a receiver.
    /// </summary>
    void OnCollisionStay(Collision collision)
    {
        if (reportable != null)
            reportable.OnCollisionStayReport(collision);
        else
            mb.BroadcastMessage("OnCollisionStayReport", collision, SendMessageOptions.DontRequireReceiver);
    }

    /// <summary>
    /// Adds or retargets the reporter when value is true, and destroys any existing reporter when
    /// it is false.
    /// </summary>
    public static void EnsureOn(MonoBehaviour mb, bool value)
    {
        OnStayReporter osr = mb.GetComponent<OnStayReporter>();
        if (osr)
        {
            if (value)
            {
                osr.mb = mb;
                osr.reportable = mb as OnStayReportable;
            }
            else
                Destroy(osr);
        }
        else
            if (value)
            {
                osr = mb.gameObject.AddComponent<OnStayReporter>();
                osr.mb = mb;
                osr.reportable = mb as OnStayReportable;
            }
    }
}
