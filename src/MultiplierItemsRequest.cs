/*
 * Loads the player's multiplier items from the server and refreshes the ownership state held in
 * RENSADEXItems. Run first resets the received flag and the active list, sends a findItemisReq for
 * the player, and makes up to three attempts, pausing two real seconds after each transport error.
 * SetPlayerMultiplierItems then fills the active list, updates every store item and sets the flag
 * last. The outcome is reported through OnSuccess or OnError, and a set mustStop ends the routine
 * without calling either.
 */
using System;
using System.Collections;
using UnityEngine;

public class MultiplierItemsRequest : RequestRoutine
{
    /// <summary>
    /// Sent as the itypeId filter, so the query covers only that item type.
    /// </summary>
    private const int PERSISTENT_MULTIPLIER_ID = 29;

	private PlayerInfo player;

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    public MultiplierItemsRequest(PlayerInfo player, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
      : base(typeof(MultiplierItemsRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.player = player;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

    public override IEnumerator Run()
    {
        // Reset before sending so readers see no stale items while the request runs; after a
        // failure the flag stays false.
        RENSADEXItems.MultiplierItemsReceived = false;
        RENSADEXItems.ActiveExpirableItems.Clear();

        sendBody.Add("_t", "findItemisReq");
        sendBody.Add("appId", 31);
        sendBody.Add("ownerId", player.id);
        sendBody.Add("itypeId", PERSISTENT_MULTIPLIER_ID);

        AddBody();
        if(sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);
            DebugEx.LogVerbose("GET MULTIPLIER ITEMS REQUEST: " + jsonParams);
            for (int i=0 ; i < 3 ; ++i)
            {
                Measurable m = new Measurable("findItemisReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				while (!wwwRequest.isDone && !mustStop)
                {
					yield return new WaitForEndOfFrame();
				}
				if (mustStop)
				{
					Finished();
					wwwRequest.Dispose();
					yield break;
				}
                if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
                    m.Stop();
                    DebugEx.LogVerbose("GET MULTIPLIER ITEMS RESPONSE: " + wwwRequest.text);
                    Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);
                    if (retVal == 0)
                    {
                        try
                        {
                            // Cleared before parsing so that if SetPlayerMultiplierItems throws,
                            // the exception message replaces it.
                            lastError = string.Empty;

                            SetPlayerMultiplierItems(recvBody);
                        }
                        catch (Exception e)
                        {
                            lastError = "Player's Multiplier Items Request Failed!!  Error: " + e.Message;
                            DebugEx.LogError(lastError);
                        }
                    }
                    else
                    {
                        lastError = "Player's Multiplier Items Request Failed!!  Error: " + Response.GetErrorText(retVal);
                        DebugEx.LogError(lastError);
                    }
                    wwwRequest.Dispose();
                    break;
                }
                lastError = "Error requesting the player's Multiplier items. Retry #" + i + ", Error: " + wwwRequest.error;
                DebugEx.LogWarning(lastError);
                float end = UnityEngine.Time.realtimeSinceStartup + 2f;
                while (UnityEngine.Time.realtimeSinceStartup < end)
                    yield return new UnityEngine.WaitForEndOfFrame();

                if (i == 3 - 1)
                {
                    Request.ShowRequestError("Player Multiplier Items");
                    lastError = "Error requesting the player's Multiplier items. Retry #" + i + ", Error: " + wwwRequest.error;
                    DebugEx.LogError(lastError);
                }
                wwwRequest.Dispose();
            }
        }

        // This check sits outside the block that sends, so a callback fires even when no request
        // was made, based on whatever lastError held.
        if (lastError == string.Empty)
        {
            if (OnSuccess != null) OnSuccess();
        }
        else
        {
            DebugEx.LogError(lastError);
            if (OnError != null) OnError();
        }
        Finished();
        yield break;
    }

    private static void SetPlayerMultiplierItems(Hashtable recvBody)
    {
        // Expects fres.results to be a list of item tables; a missing fres or results throws, and
        // Run reports that as a failure.
        Hashtable fres = (Hashtable) recvBody["fres"];
        ArrayList results = (ArrayList) fres["results"];
        foreach (Hashtable result in results)
        {
            // JSON numbers arrive as doubles, so itemId is unboxed as a double and then cast to
            // long.
            long itemId = (long)((double)result["itemId"]);
            Hashtable props = (Hashtable) result["props"];
            if (props != null)
            {
                object o = props["expired"];
                // An item counts as active only when it has props and no expired key; items
                // without props are never added.
                if (o != null) continue;

                if (!RENSADEXItems.ActiveExpirableItems.Contains(itemId)) RENSADEXItems.ActiveExpirableItems.Add(itemId);
            }
        }
        // now update all the known items:
        StoreItem[] items = AtmoResources.GetStoreItems();
        foreach (StoreItem item in items)
        {
            // Runs for every store item, not only the ones in the reply.
            RENSADEXItems.UpdateOwnedItem(item.name);
        }

        // Set last, so the flag turns true only after the list and every item update have
        // finished; a throw above leaves it false.
        RENSADEXItems.MultiplierItemsReceived = true;
    }
}
