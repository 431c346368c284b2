/*
 * Downloads the item catalogue with a findItemsReq and converts each result into a CharItemInfo,
 * including equipment stats read from string-valued props. Run owns the network part: it clears
 * RENSADEXItems.ItemsReceived, sends, and makes up to three attempts two seconds apart. It can be
 * cancelled through mustStop, in which case no callback fires. On a good reply, SetItemsList fills
 * RENSADEXItems.Items and ItemsById and raises the received flag at its end. Whether OnSuccess or
 * OnError runs depends only on lastError after the loop.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Loads the item catalogue into RENSADEXItems.Items and RENSADEXItems.ItemsById and sets
/// RENSADEXItems.ItemsReceived when done.
/// </summary>
public class ItemsRequest : RequestRoutine
{
    private event Request.RequestCallback    OnSuccess;
    private event Request.RequestCallback    OnError;

    public ItemsRequest(Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(ItemsRequest).ToString(), true, true, string.Empty)
    {
        OnSuccess += success_cb;
        OnError += error_cb;
    }

    public override IEnumerator Run()
    {
        // Cleared first, so the flag is true only after this run's parse has completed. It stays
        // false on every failure path.
        RENSADEXItems.ItemsReceived = false;

        sendBody.Add("_t", "findItemsReq");
        sendBody.Add("appId", 31);

        AddBody();

        // With no parameters or no service URL, nothing is sent, no callback runs, and the flag
        // stays false.
        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.LogVerbose("GET ITEMS REQUEST: " + jsonParams);

            for (int retryCount = 0; retryCount < 3; ++retryCount)
            {
                Measurable m = new Measurable("findItemsReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                // Polls once per frame. mustStop lets the owner abandon the wait before the reply
                // arrives.
                while (!wwwRequest.isDone && !mustStop)
                {
                    yield return new WaitForEndOfFrame();
                }

                // Cancel path: Finished runs, the request is disposed, and yield break skips the
                // callback dispatch.
                if (mustStop)
                {
                    Finished();
                    wwwRequest.Dispose();
                    yield break;
                }

                // A null or empty error counts as a transport success. Any server-side error is
                // then read from the body by Response.CheckError.
                if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
                    m.Stop();
                    
                    DebugEx.LogVerbose("GET ITEMS RESPONSE: " + wwwRequest.text + " SIZE: " + wwwRequest.size);

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);

                    ErrorType retVal = Response.CheckError(recvBody);

                    if (retVal == ErrorType.NoError)
                    {
                        try
                        {
                            SetItemsList(recvBody);

                            lastError = string.Empty;
                        }
                        catch (Exception e)
                        {
                            // Only the exception message is kept. A parse failure on any entry
                            // routes the whole request to OnError, even though earlier entries
                            // were already stored.
                            lastError = "Items Request Failed!!  Error: " + e.Message;
                        }
                    }
                    else
                    {
                        lastError = "Items Request Failed!!  Error: " + Response.GetErrorText(retVal);
                    }

                    wwwRequest.Dispose();

                    break;
                }
                else
                {
                    // Earlier failures set no lastError. They log, wait two seconds and try again.
                    DebugEx.Log("Error requesting items. Retry #" + retryCount + ", Error: " + wwwRequest.error);

                    float startTimeout = Time.realtimeSinceStartup;
                    float timeout = startTimeout + 2f;

                    // Wait for 2 seconds to retry
                    while (Time.realtimeSinceStartup < timeout)
                    {
                        yield return new WaitForEndOfFrame();
                    }

                    // Only the third failed attempt (retryCount 2) shows the user-facing error and
                    // sets lastError.
                    if(retryCount == 2)
                    {
                        Request.ShowRequestError("Get Character Items", false);
                        lastError = "Error: Get Character Items failed";
                    }

                    wwwRequest.Dispose();
                }
            }

            if (lastError == string.Empty)
            {
                if (OnSuccess != null)
                {
                    OnSuccess();
                }
            }
            else
            {
                DebugEx.LogError(lastError);

                if (OnError != null)
                {
                    OnError();
                }
            }
        }

        Finished();
    }

    /// <summary>
    /// Reads recvBody["fres"]["results"] and writes each parsed item straight into the shared
    /// dictionaries. Props arrive as strings and are parsed one key at a time, so an absent key
    /// leaves that field as it was on the new object.
    /// </summary>
    static void SetItemsList(Hashtable recvBody)
    {
        // Import All the Player items...
        Hashtable fres = (Hashtable)recvBody["fres"];
        ArrayList list = (ArrayList)fres["results"];

        int index = 0;

        foreach (Hashtable item in list)
        {
            CharItemInfo aItem = new CharItemInfo();

            // Numbers come from the JSON decoder as double. They are unboxed as double before
            // being narrowed to long.
            aItem.id = (long)((double)item["id"]);
            aItem.name = (string)item["name"];
            // The type id is read from the "itypeId" key.
            aItem.typeId = (long)((double)item["itypeId"]);
            // created is optional and defaults to 0 when the key is absent.
            aItem.created = item["created"] != null ? (long)((double)item["created"]) : 0;

            Hashtable props = (Hashtable)item["props"];

            if (props != null)
            {
                if (props["is.free"] != null)
                {
                    // bool.TryParse writes false when the text is not "true" or "false" in any
                    // letter case, so a malformed flag reads as false.
                    bool.TryParse((string)props["is.free"], out aItem.isFree);
                }
                else
                {
                    aItem.isFree = false;
                }

                if (props["is.pro"] != null)
                {
                    bool.TryParse((string)props["is.pro"], out aItem.isPro);
                }
                else
                {
                    aItem.isPro = false;
                }

                if (props["is.gift"] != null)
                {
                    bool.TryParse((string)props["is.gift"], out aItem.isGift);
                }
                else
                {
                    aItem.isGift = false;
                }

                if (props["is.featured"] != null)
                {
                    bool.TryParse((string)props["is.featured"], out aItem.isFeatured);
                }
                else
                {
                    aItem.isFeatured = false;
                }

                if (props["duration"] != null)
                {
                    // int.TryParse writes 0 when the text is not a valid integer. So "abc" gives a
                    // duration of 0, while an absent key leaves the field untouched.
                    int.TryParse((string)props["duration"], out aItem.duration);
                }

                if (props["description"] != null)
                {
                    // Only a null check here, so an empty description string is copied, unlike
                    // label below.
                    aItem.description = (string)props["description"];
                }

                if (props["upgrade.description"] != null)
                {
                    // Checked after description. When both keys exist, the upgrade text is what
                    // remains in aItem.description.
                    aItem.description = (string)props["upgrade.description"];
                }

                if (props["is.rcextra"] != null)
                {
                    bool.TryParse((string)props["is.rcextra"], out aItem.isRCextra);
                }
                else
                {
                    aItem.isRCextra = false;
                }

                if (props["gearType"] != null)
                {
                    int val;
                    // An unparsable gearType leaves val at 0, and the item gets the GearType whose
                    // numeric value is 0.
                    int.TryParse((string)props["gearType"], out val);

                    aItem.equipmentInfo.gearType = (GearType)val;
                }

                if (props["damagePoints"] != null)
                {
                    // Each Points/Pluses stat follows the same rule: an absent key leaves the
                    // field alone, and text that is not an integer stores 0.
                    int.TryParse((string)props["damagePoints"], out aItem.equipmentInfo.damagePoints);
                }

                if (props["damagePluses"] != null)
                {
                    int.TryParse((string)props["damagePluses"], out aItem.equipmentInfo.damagePluses);
                }

                if (props["blockFactorPoints"] != null)
                {
                    int.TryParse((string)props["blockFactorPoints"], out aItem.equipmentInfo.blockFactorPoints);
                }

                if (props["blockFactorPluses"] != null)
                {
                    int.TryParse((string)props["blockFactorPluses"], out aItem.equipmentInfo.blockFactorPluses);
                }

                if (props["impulsePoints"] != null)
                {
                    int.TryParse((string)props["impulsePoints"], out aItem.equipmentInfo.impulsePoints);
                }

                if (props["impulsePluses"] != null)
                {
                    int.TryParse((string)props["impulsePluses"], out aItem.equipmentInfo.impulsePluses);
                }

                if (props["impulseBlockFactorPoints"] != null)
                {
                    int.TryParse((string)props["impulseBlockFactorPoints"], out aItem.equipmentInfo.impulseBlockFactorPoints);
                }

                if (props["impulseBlockFactorPluses"] != null)
                {
                    int.TryParse((string)props["impulseBlockFactorPluses"], out aItem.equipmentInfo.impulseBlockFactorPluses);
                }

                // label is copied only when present and non-empty.
                if (props["label"] != null && (string)(props["label"]) != string.Empty)
                {
                    aItem.label = (string)props["label"];
                }
            }

            // Keyed by name, so a later item with a duplicate name replaces the earlier entry.
            // ItemsById then maps both ids to that name.
            RENSADEXItems.Items[aItem.name] = aItem;
            RENSADEXItems.ItemsById[aItem.id] = aItem.name;

            ++index;
        }

        DebugEx.Log("Items received: " + index + " at: " + Time.time);
        // Set only after the loop finished without throwing.
        RENSADEXItems.ItemsReceived = true;
    }

}
