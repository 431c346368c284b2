/*
 * Requests the full item-set catalogue with a findItemSetsReq and turns each result into a
 * CharSetInfo stored in the shared RENSADEXItems dictionaries. RENSADEXItems.ItemSetsReceived is
 * cleared when Run starts. It is set again only when SetItemSetList reaches its end, so other code
 * can poll it to learn the data is ready. Transport failures are retried three times, two seconds
 * apart, and the third failure shows a user-facing error through Request.ShowRequestError. Setting
 * mustStop abandons the wait and finishes without calling either callback.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Loads the full list of item sets into RENSADEXItems.ItemSets and RENSADEXItems.ItemSetsById, keyed by name
/// and by id.
/// </summary>
public class ItemSetsRequest : RequestRoutine
{
    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    public ItemSetsRequest(Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(ItemSetsRequest).ToString(), true, true, string.Empty)
    {
        OnSuccess += success_cb;
        OnError += error_cb;
    }

    public override IEnumerator Run()
    {
        // Cleared before sending, so a poller never sees true left over from an earlier load while
        // this one is pending or after it fails.
        RENSADEXItems.ItemSetsReceived = false;

        sendBody.Add("_t", "findItemSetsReq");
        sendBody.Add("appId", 31);

        AddBody();

        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.LogVerbose("GET ITEM SETS REQUEST: " + jsonParams);

            for (int retryCount = 0; retryCount < 3; ++retryCount)
            {
                Measurable m = new Measurable("findItemSetsReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                // Polls once per frame. The mustStop check lets the owner cancel while the reply
                // is still outstanding.
                while (!wwwRequest.isDone && !mustStop)
                {
                    yield return new WaitForEndOfFrame();
                }

                // Cancel path: the yield break skips the callback dispatch below, so neither
                // OnSuccess nor OnError runs.
                if (mustStop)
                {
                    Finished();
                    wwwRequest.Dispose();
                    yield break;
                }

                if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
                    m.Stop();
                    
                    DebugEx.LogVerbose("GET ITEM SETS RESPONSE: " + wwwRequest.text);

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);

                    ErrorType retVal = Response.CheckError(recvBody);

                    if (retVal == ErrorType.NoError)
                    {
                        try
                        {
                            SetItemSetList(recvBody);

                            lastError = string.Empty;
                        }
                        catch (Exception e)
                        {
                            // A missing key or a wrongly typed value while parsing ends up here.
                            // For example, a body with no "fres" entry fails when it is indexed,
                            // and the request is routed to OnError.
                            lastError = "ItemSets Request Failed!!  Error: " + e.Message;
                        }
                    }
                    else
                    {
                        lastError = "ItemSets Request Failed!!  Error: " + Response.GetErrorText(retVal);
                    }

                    wwwRequest.Dispose();

                    break;
                }
                else
                {
                    // The first two failures set no lastError. They only log and wait before the
                    // next attempt.
                    DebugEx.Log("Error requesting items sets. Retry #" + retryCount + ", Error: " + wwwRequest.error);

                    float startTimeout = Time.realtimeSinceStartup;
                    float timeout = startTimeout + 2f;

                    // Wait for 2 seconds to retry
                    while (Time.realtimeSinceStartup < timeout)
                    {
                        yield return new WaitForEndOfFrame();
                    }

                    // Only the third failed attempt (retryCount 2) raises the visible error and
                    // sets lastError, which makes the dispatch below choose OnError.
                    if (retryCount == 2)
                    {
                        Request.ShowRequestError("Get Character Item Sets", false);
                        lastError = "Error: Get Character Items Sets failed";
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
    /// Walks recvBody["fres"]["results"] and builds one CharSetInfo per entry, writing each into
    /// the shared dictionaries as soon as it is built. If an entry throws part-way, the sets
    /// already written stay in place but ItemSetsReceived stays false.
    /// </summary>
    static void SetItemSetList(Hashtable recvBody)
    {
        // Import All the Player items...
        Hashtable fres = (Hashtable)recvBody["fres"];
        ArrayList list = (ArrayList)fres["results"];

        int index = 0;

        foreach (Hashtable itemSet in list)
        {
            CharSetInfo aItem = new CharSetInfo();
            ArrayList items = (ArrayList)itemSet["items"];

            // The JSON decoder yields numbers as double, so each is unboxed as double and then
            // narrowed to long. The member item ids below are converted the same way.
            aItem.id = (long)((double)itemSet["id"]);
            aItem.name = (string)itemSet["name"];
            // created is optional and falls back to 0 when the key is absent.
            aItem.created = itemSet["created"] != null ? (long)((double)itemSet["created"]) : 0;
            aItem.items = new long[items.Count];

            for (int i = 0; i < items.Count; ++i)
            {
                aItem.items[i] = (long)((double)items[i]);
            }

            Hashtable props = (Hashtable)itemSet["props"];

            // When an entry has no props table, none of the flag, label or description fields are
            // assigned here.
            if (props != null)
            {
                if (props["is.free"] != null)
                {
                    // bool.TryParse writes false to the field when the text is not "true" or
                    // "false" in any letter case. A malformed flag therefore reads as false
                    // instead of failing the whole load.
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

                // label and description are copied only when they are present and non-empty. An
                // empty string leaves the field as it was.
                if (props["label"] != null && (string)(props["label"]) != string.Empty)
                {
                    aItem.label = (string)props["label"];
                }

                if (props["description"] != null && (string)(props["description"]) != string.Empty)
                {
                    aItem.description = (string)props["description"];
                }
            }

            // The dictionary is keyed by name, so a later set with the same name replaces the
            // earlier one. ItemSetsById still maps both ids to that name.
            RENSADEXItems.ItemSets[aItem.name] = aItem;
            RENSADEXItems.ItemSetsById[aItem.id] = aItem.name;

            ++index;
        }

        DebugEx.Log("ItemSets received: " + index + " at: " + Time.time);
        // Set only after every entry parsed without an exception.
        RENSADEXItems.ItemSetsReceived = true;
    }

}
