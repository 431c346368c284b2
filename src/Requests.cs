/*
 * Defines coroutine-driven web service calls, each a RequestRoutine subclass. Each Run builds a
 * typed message body and lets AddBody fold it into sendParams. It then posts the result as one
 * "json" form field to Request.ServiceURL and decodes the reply through Response.GetBody and
 * Response.CheckError, where 0 means success. Most requests try up to three times with a two
 * second real-time pause after each transport failure, track the outcome in the inherited
 * lastError, then call their success or error callback before Finished. Parsed results land in
 * shared state: a passed-in PlayerInfo or PresenceInfo, the static RENSADEXItems collections, or
 * whatever Response.FillProfanityList fills.
 */
using System;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;




			     ///////////////////////
			    /// REQUEST CLASSES ///
			   ///////////////////////



public class PingRequest : RequestRoutine
{
	/// <summary>
	/// Passes Request.SecurityToken to the base and sets isExclusive; the two callbacks are
	/// attached as private events that Run calls once its single attempt ends.
	/// </summary>
	public PingRequest (Request.RequestPingCallback success_cb, Request.RequestCallback error_cb) : base(typeof(PingRequest).ToString(), false, false, Request.SecurityToken)
	{
		OnSuccess += success_cb;
		OnError += error_cb;
        isExclusive = true;
	}

	/// <summary>
	/// Makes one attempt with no retry loop and yields the WWW object itself rather than polling
	/// isDone. On success the server "timestamp", decoded by the JSON parser as a double, is
	/// truncated to long and handed to OnSuccess; a missing field throws on the unboxing cast and
	/// goes to OnError instead.
	/// </summary>
	public override IEnumerator Run()
	{
		sendBody.Add("_t", "pingReq");
        AddBody();
		// Gives up before sending when AddBody produced no parameters or no service URL is set,
		// and reports through OnError.
		if(sendParams.Count == 0 || Request.ServiceURL == string.Empty)
		{
			DebugEx.LogError("Cannot request ping");
			if(OnError != null)
				OnError();
			yield break;
		}
		
		jsonParams = JSON.JsonEncode(sendParams);
        paramsForm = new WWWForm();
        paramsForm.AddField("json", jsonParams);

        // The Measurable is stopped only after an error-free transfer, so failed calls never reach
        // Stop.
        Measurable m = new Measurable("pingReq");
		
		wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
		yield return wwwRequest;

		// WWW reports success as a null or empty error string; both are treated the same.
		if(wwwRequest.error == null || wwwRequest.error == string.Empty)
		{
            m.Stop();

			Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
			Hashtable recvBody = Response.GetBody(recvResponse);
			int retVal = Response.CheckError(recvBody);
			
			// CheckError returns 0 for a body without a server error; any other code is turned
			// into text by GetErrorText for the log.
			if(retVal == 0)
			{
                try
                {
					// Example: a JSON value 1500000000123 arrives as the double 1500000000123.0
					// and becomes the long 1500000000123; any fractional part would be dropped.
					long timeStamp = (long)((double)recvBody["timestamp"]);

				    // The callback runs inside the try, so an exception thrown by the caller's
				    // handler is also logged and followed by OnError.
				    if(OnSuccess != null)
					    OnSuccess(timeStamp);
                }
                catch (Exception e)
                {
                    DebugEx.LogError("Exception on request_ping: " + e);
                    if (OnError != null)
                        OnError();
                }
			}
			else
			{
				DebugEx.LogError("Error requesting ping " + Response.GetErrorText(retVal));
				if(OnError != null)
					OnError();
			}
		}
		else
		{
			DebugEx.LogError("Error requesting ping " + wwwRequest.error);
			if(OnError != null)
				OnError();
		}
		
		// Disposes the finished WWW before Finished on every path that gets this far.
		wwwRequest.Dispose();
		Finished();
	}
	
	private event Request.RequestPingCallback OnSuccess;
	private event Request.RequestCallback OnError;
}


public class PlayerRequest : RequestRoutine
{
	/// <summary>
	/// Stores the id and the PlayerInfo that Run fills in place; the same object is later handed to
	/// OnSuccess.
	/// </summary>
	public PlayerRequest (long playerId, PlayerInfo player, Request.RequestParamCallback success_cb, Request.RequestCallback error_cb) : base(typeof(PlayerRequest).ToString(), false, false, Request.SecurityToken)
	{
		this.playerId = playerId;
		this.player = player;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	public override IEnumerator Run()
	{
		sendBody.Add("_t", "getUserByIdReq");
		sendBody.Add("uid", playerId.ToString());

        AddBody();

		// The id is written to the target before any network call, so it is set even when the
		// request fails or is never sent.
		player.id = playerId;

		// With no parameters or no URL the whole body is skipped and only Finished runs, so
		// neither callback is called.
		if(sendParams.Count > 0 && Request.ServiceURL != string.Empty)
		{
			
			jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);
			
			int retries = 0;
			// Up to three attempts, counted 0 to 2. Any attempt that gets a reply, even one
			// carrying a server error code, breaks out at once; only transport errors fall through
			// to the wait and retry below.
			while(retries < 3)
			{
				DebugEx.LogVerbose("PLAYER INFO REQUEST: " + jsonParams);

                Measurable m = new Measurable("getUserByIdReq");
				
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				// Polls isDone once per frame until the transfer ends; this loop has no timeout of
				// its own.
				while (!wwwRequest.isDone)
				{
					yield return new WaitForEndOfFrame();
				}

				if(wwwRequest.error == null || wwwRequest.error == string.Empty)
				{
                    m.Stop();

					DebugEx.LogVerbose("PLAYER INFO RESPONSE: " + wwwRequest.text);
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int retVal = Response.CheckError(recvBody);
					
					if(retVal == 0)
					{
						// SetPlayerInfo casts fields directly, so a bad field throws and is
						// recorded in lastError instead of escaping the coroutine.
						try
						{
							SetPlayerInfo(recvBody, player);
							lastError = string.Empty;
						}
						catch (Exception e)
						{
							lastError = "Player Info Failed!!  Error: " + e.Message;
						}
					}
					else
					{
						lastError = "Player Info Failed!!  Error: " + Response.GetErrorText(retVal);
					}
					wwwRequest.Dispose();
					break;
				}
				
				// A transport failure leaves lastError untouched on the first two attempts; a
				// later successful attempt overwrites it, and only the third failure sets it
				// below.
				DebugEx.Log("Error requesting player info id #" + playerId + ", Retry #" + retries + ", Error: " + wwwRequest.error);
				
				// Waits two seconds of unscaled real time, so the pause ignores Time.timeScale;
				// three straight failures add about six seconds of waiting to the transfers.
				float t = Time.realtimeSinceStartup + 2.0f;
				while(Time.realtimeSinceStartup < t)
				{
					yield return new WaitForEndOfFrame();
				}
				// On the last pass retries is still 2, so the user-facing error and the final
				// lastError are set only once, just before the loop exits.
				if(retries == 2)
				{
					Request.ShowRequestError( "Player Info", false );
					lastError = "Error: Player Info Request";
				}
				wwwRequest.Dispose();
				retries++;
			}

			// An empty lastError means the last completed attempt parsed cleanly; OnSuccess then
			// gets the same PlayerInfo that was filled in place.
			if(lastError == string.Empty)
			{	
				if(OnSuccess != null)
					OnSuccess(player);
			}
			else
			{
				if(OnError != null)
					OnError();
			}
		}
		
		Finished();
	}
	
	/// <summary>
	/// Copies the reply into player. Numbers arrive as doubles and are cast down. created and flags
	/// throw if absent, while username and locale simply become null. verified, xpp, isClubMember
	/// and paidBy are optional and fall back to false, 0, false and empty; they are read from the
	/// outer body, not from the user table.
	/// </summary>
	private static void SetPlayerInfo(Hashtable recvBody, PlayerInfo player)
	{
		Hashtable recvData = (Hashtable)recvBody["user"];

		Hashtable recvProps = (Hashtable)recvData["props"];

		player.name = (string)recvData["username"];
        // created is divided by 1000 before conversion, so 1500000000123 becomes 1500000000;
        // integer division drops the last three digits.
        player.created = DateUtils.TimeStamp2Date((long)((double)recvData["created"]) / 1000);
		player.flags = (int)((double)recvData["flags"]);
		player.locale = (string)recvData["locale"];
		player.verified = (recvBody["verified"] != null) ? (bool)recvBody["verified"] : false;
        player.xp = (recvBody["xpp"] != null) ? (long)((double)recvBody["xpp"]) : 0L;
        player.IsClubMember = (recvBody["isClubMember"] != null) ? (bool)recvBody["isClubMember"] : false;
        player.paidBy = (recvBody["paidBy"] != null) ? (string)recvBody["paidBy"] : string.Empty;

        // isLoaded is set only when the reply has a props table, so a user without props is filled
        // in but not marked loaded.
        if (recvProps != null)
        {
            // TryParse writes false into the field when the text is not a boolean, so a bad value
            // clears any earlier true.
            if (recvProps["development"] != null)
                Boolean.TryParse((string)recvProps["development"], out player.isMSAUser);

            if (recvProps["external"] != null)
            {
                Boolean.TryParse((string)recvProps["external"], out player.isExternal);
                if (player.isExternal)
                    DebugEx.LogWarning("/// User logging from an external site!");
            }

            player.isLoaded = true;
        }
	}
	
	private long playerId;
	private PlayerInfo player;
	
	private event Request.RequestParamCallback OnSuccess;
	private event Request.RequestCallback OnError;
}

public class PresenceRequest : RequestRoutine
{
	/// <summary>
	/// Keeps the PresenceInfo so Run can fill it in place through Response.SetPresence.
	/// </summary>
	public PresenceRequest(PresenceInfo info, Request.RequestCallback success_cb, Request.RequestCallback error_cb) : base(typeof(PresenceRequest).ToString(), false, false, Request.SecurityToken)
	{
		this.info = info;
		
		OnSuccess += success_cb;
		OnError += error_cb;
	}
	
	public override IEnumerator Run()
	{
		// The nested key table is added to sendBody before it is filled. Hashtable keeps the
		// reference, so the uid and aid added afterwards still reach AddBody and the encoded JSON.
		Hashtable sendPresenceKey = new Hashtable();

        sendBody.Add("_t", "getPresenceReq");
        sendBody.Add("presenceKey", sendPresenceKey);
        sendPresenceKey.Add("_t", "presenceKey");
        sendPresenceKey.Add("uid", info.uid);
        sendPresenceKey.Add("aid", 31);
        AddBody();
		
		if(sendParams.Count > 0 && Request.ServiceURL != string.Empty)
		{

			jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

			int retries = 0;
			// Same three-attempt loop as PlayerRequest: any reply ends it, only transport errors
			// wait two seconds and retry, and the third failure shows a request error and sets
			// lastError.
			while(retries < 3)
			{
                Measurable m = new Measurable("getPresenceReq");
				
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				while (!wwwRequest.isDone)
				{
					yield return new WaitForEndOfFrame();
				}
				
				if(wwwRequest.error == null || wwwRequest.error == string.Empty)
				{
                    m.Stop();
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int retVal = Response.CheckError(recvBody);
					
					if(retVal == 0)
					{
						try
						{
							Response.SetPresence(recvBody, info);
							lastError = string.Empty;
						}
						catch (Exception e)
						{
							lastError = "Get Presence Request Failed!!  Error: " + e.Message;
						}
					}
					else
					{
						lastError = "Get Presence Request Failed!!  Error: " + Response.GetErrorText(retVal);
					}
					wwwRequest.Dispose();
					break;
				}
				
				DebugEx.Log("Error requesting the presence. Retry #" + retries + ", Error: " + wwwRequest.error);
				
				float t = Time.realtimeSinceStartup + 2.0f;
				while(Time.realtimeSinceStartup < t)
				{
					yield return new WaitForEndOfFrame();
				}
				if(retries == 2)
				{
					Request.ShowRequestError("Get Presence", false);
					lastError = "Error: Get Presence failed";
				}
				wwwRequest.Dispose();
				retries++;
			}
			
			if(lastError == string.Empty)
			{	
				if(OnSuccess != null)
					OnSuccess();
			}
			else
			{
				if(OnError != null)
					OnError();
			}
		}
		
		Finished();
	}
	
	private PresenceInfo info;
	
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;
}


public class PlayerItemsRequest : RequestRoutine
{
	/// <summary>
	/// Static, so every instance shares it; it holds the real time of the latest equipped-set
	/// retry, which retry_get_equipped waits on.
	/// </summary>
	private static float lastRetryTime = 0;
	
	public PlayerItemsRequest (PlayerInfo player, Request.RequestCallback success_cb, Request.RequestCallback error_cb) : base(typeof(PlayerItemsRequest).ToString(), true, true, Request.SecurityToken)
	{
		// The player's id keys both calls in Run, and its name also keys the second.
		this.player = player;
		
		OnSuccess += success_cb;
		OnError += error_cb;
	}
	
	/// <summary>
	/// Runs two calls in order. It first gets the owned item instances, then the equipped set. The
	/// second call is sent only when the first left lastError empty. RENSADEXItems.PlayerItemsReceived
	/// is cleared up front. Only a non-empty equipped set turns it back on.
	/// </summary>
	public override IEnumerator Run()
	{
		RENSADEXItems.PlayerItemsReceived = false;
		
		sendBody.Add("_t", "findItemisReq");
		sendBody.Add("appId", 31);
		// ownerId here and oid in the second call both come from player.id, so it has to be set
		// before Run starts.
		sendBody.Add("ownerId", player.id);
        AddBody();
		
		if(sendParams.Count > 0 && Request.ServiceURL != string.Empty)
		{

			jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

				DebugEx.LogVerbose("GET PLAYER ITEMS REQUEST: " + jsonParams);
			
				int retries = 0;
				while(retries < 3)
				{
                        Measurable m = new Measurable("findItemisReq");

						wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                        // Polling also ends when mustStop is set; the check below then abandons
                        // the whole routine without calling either callback.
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
							
							DebugEx.LogVerbose("GET PLAYER ITEMS RESPONSE: " + wwwRequest.text);
							
							Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
							Hashtable recvBody = Response.GetBody(recvResponse);
							int retVal = Response.CheckError(recvBody);
							
							if(retVal == 0)
							{
								try
								{
									// lastError is cleared before parsing so that a throw inside
									// SetPlayerItems can replace it.
									lastError = string.Empty;
									
									SetPlayerItems(recvBody);
								}
								catch (Exception e)
								{
									lastError = "Player's Items Request Failed!!  Error: " + e.Message;
									DebugEx.LogError(lastError);
								}
							}
							else
							{
								lastError = "Player's Items Request Failed!!  Error: " + Response.GetErrorText(retVal);
								DebugEx.LogError(lastError);
							}
							wwwRequest.Dispose();
							break;
						}
						
						// Unlike PlayerRequest, every transport failure records lastError, so if
						// all three attempts fail the second call is skipped and OnError fires.
						lastError = "Error requesting the player's items. Retry #" + retries + ", Error: " + wwwRequest.error;
						DebugEx.LogWarning(lastError);
						
						float t = Time.realtimeSinceStartup + 2.0f;
						while(Time.realtimeSinceStartup < t)
						{
							yield return new WaitForEndOfFrame();
						}
						if(retries == 2)
						{
							Request.ShowRequestError("Player Items", false);
                            lastError = "Error requesting the player's items. Retry #" + retries + ", Error: " + wwwRequest.error;
							DebugEx.LogError(lastError);
						}
						wwwRequest.Dispose();
						retries++;
				}
		}
		
		if(lastError == string.Empty)
		{
			// sendBody is cleared so none of the first call's fields go into the second; AddBody
			// is then called again for the new body.
			sendBody.Clear();
			sendBody.Add("_t", "findItemInstanceSetsReq");
			sendBody.Add("aid", 31);
			sendBody.Add("oid", (long)player.id);
			// The set is looked up by name: a player named X gives "es_X".
			sendBody.Add("name", "es_" + player.name);
            AddBody();

			if(sendParams.Count > 0 && Request.ServiceURL != string.Empty)
			{
				jsonParams = JSON.JsonEncode(sendParams);
                paramsForm = new WWWForm();
                paramsForm.AddField("json", jsonParams);

					int retries = 0;
					while(retries < 3)
					{
							DebugEx.Log("GET PLAYER ITEMS SET REQUEST: " + jsonParams);

							Measurable m = new Measurable("findItemInstanceSetsReq");
							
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
							
							if(wwwRequest.error == null || wwwRequest.error == string.Empty)
							{
                                m.Stop();
								
								DebugEx.Log("GET PLAYER ITEMS SET RESPONSE: " + wwwRequest.text);
								
								Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
								Hashtable recvBody = Response.GetBody(recvResponse);
								int retVal = Response.CheckError(recvBody);
								
								if(retVal == 0)
								{
									try
									{
										// SetPlayerEquippedItems can schedule a delayed retry
										// without throwing, so lastError is cleared even when no
										// set was found; OnSuccess then runs while
										// PlayerItemsReceived is still false.
										SetPlayerEquippedItems(recvBody);
										
										lastError = string.Empty;
									}
									catch (Exception e)
									{
										lastError = "Player's Items Set Request Failed!!  Error: " + e.ToString();
										DebugEx.LogWarning(lastError);
									}
								}
								else
								{
									lastError = "Player's Items Set Request Failed!!  Error: " + Response.GetErrorText(retVal);
									DebugEx.LogWarning(lastError);
								}
								wwwRequest.Dispose();
								break;
							}
							
							// This loop shows no user-facing error after the third failure;
							// lastError keeps the last retry message and OnError fires.
							lastError = "Error requesting the player's items set. Retry #" + retries + ", Error: " + wwwRequest.error;
							DebugEx.Log(lastError);
							
							float t = Time.realtimeSinceStartup + 2.0f;
							while(Time.realtimeSinceStartup < t)
							{
								yield return new WaitForEndOfFrame();
							}
							wwwRequest.Dispose();
							retries++;
					}
			}
		}

		if (lastError == string.Empty)
		{
			if(OnSuccess != null)
				OnSuccess();
		}
		else
		{
			DebugEx.LogError(lastError);
			if(OnError != null)
				OnError();
		}

		Finished();
	}
	
	/// <summary>
	/// Rebuilds both lookup maps from the results list: ItemInstances maps instance id to item id,
	/// and ItemInstancesByItemId maps the other way. When two instances share an item id, the later
	/// one in the list wins in the reverse map. Both maps are cleared first, so a throw midway
	/// leaves them partly filled.
	/// </summary>
	private static void SetPlayerItems(Hashtable recvBody)
	{
		Hashtable recvResults = (Hashtable)recvBody["fres"];

			ArrayList recvItems = (ArrayList)recvResults["results"];

			RENSADEXItems.ItemInstances.Clear();
            RENSADEXItems.ItemInstancesByItemId.Clear();

			foreach(Hashtable d in recvItems)
			{
				long id = (long)((double)d["id"]);
				long itemId = (long)((double)d["itemId"]);
				
				RENSADEXItems.ItemInstances[id] = itemId;
                RENSADEXItems.ItemInstancesByItemId[itemId] = id;

                // Store the purchase timestamp on the item gameobject
                GameObject go = AtmoResources.Get(RENSADEXItems.ItemsById[itemId]);
                if (go)
                {
                    CResource res = go.GetComponent<CResource>();
                    if (res)
                    {
                        // created is treated as milliseconds and turned into ticks: 1000 ms times
                        // TimeSpan.TicksPerMillisecond (10,000) gives 10,000,000 ticks, one
                        // second.
                        res.PurchasedTimestamp = (long)((double)d["created"]) * TimeSpan.TicksPerMillisecond; 
                    }
                }
			}
	}
	
	/// <summary>
	/// Reads only the first set when total is above 0, records its id on player, replaces
	/// PlayerEquippedItems with its item ids and sets PlayerItemsReceived. With no set it schedules
	/// a retry instead. equippedSetRetries passes the &lt;= 3 check for the values 0 through 3, so
	/// up to four delayed retries start before the error dialog appears. The counter is static and
	/// is reset only by a later successful read.
	/// </summary>
	public void SetPlayerEquippedItems(Hashtable recvBody)
	{
		Hashtable recvResults = (Hashtable)recvBody["fres"];
		
		ArrayList recvItemSets = (ArrayList)recvResults["results"];
		
		// total arrives as a double and is truncated to int before the comparison.
		if ((int)((double)recvResults["total"]) > 0)
		{
            equippedSetRetries = 0;

			Hashtable d = (Hashtable)recvItemSets[0];
			
			RENSADEXItems.PlayerEquippedItems.Clear();
			int total = 0;
			
			// A null first entry still clears the equipped list and marks items received, with a
			// total of 0 logged.
			if(d != null)
			{
				player.itemInstanceSetId = (long)((double)d["id"]);

				ArrayList recvItems = (ArrayList)d["itemis"];
				foreach(double id in recvItems)
				{
					RENSADEXItems.PlayerEquippedItems.Add((long)id);
					total++;
				}
			}
			
			DebugEx.Log("Player items received: " + total + " at: " + Time.time);

			RENSADEXItems.PlayerItemsReceived = true;
		}
        else
        {
            if (equippedSetRetries <= 3)
            {
                DebugEx.Log("Player's ItemSet couldn't be retrieved. Retrying in a few seconds...");
                equippedSetRetries++;
                lastRetryTime = Time.realtimeSinceStartup;
                // No new request is sent from here: the coroutine runs on Game.Instance and, two
                // seconds later, only clears Game.playerItemsRequested.
                Game.Instance.StartCoroutine(retry_get_equipped());
            }
            else
            {
                Interface.CreateCustomMessageDialog(Interface.Instance, new Rect(Screen.width / 2 - 130, Screen.height / 2 - 100, 260, 200),
                                               "Oops!",
                                               "Sorry, but your character's item set is not available... so you can't play right now. You can try again, or come back later.",
                                               "TRY AGAIN", new Interface.MessageCallback(OnGetPlayerItemsRetry));
            }
        }
	}
    /// <summary>
    /// Waits until two seconds past lastRetryTime, then clears Game.playerItemsRequested; because
    /// lastRetryTime is static, a newer retry pushes back the deadline of one still waiting.
    /// </summary>
    private static IEnumerator retry_get_equipped()
    {
        while (Time.realtimeSinceStartup < lastRetryTime + 2.0f)
            yield return new WaitForEndOfFrame();

        Game.playerItemsRequested = false;
    }
    /// <summary>
    /// Callback for the dialog's TRY AGAIN button; it clears the same flag as retry_get_equipped,
    /// with no delay.
    /// </summary>
    public static void OnGetPlayerItemsRetry()
    {
        Game.playerItemsRequested = false;
    }
	
	
	
	private PlayerInfo player;

    /// <summary>
    /// Static count of empty equipped-set replies in a row, shared by all instances.
    /// </summary>
    private static int equippedSetRetries = 0;

	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;
}


public class OffersRequest : RequestRoutine
{
    /// <summary>
    /// Unlike the player requests, this passes an empty token to the base.
    /// </summary>
    public OffersRequest(Request.RequestCallback success_cb, Request.RequestCallback error_cb) : base(typeof(OffersRequest).ToString(), true, true, string.Empty)
    {
        OnSuccess += success_cb;
        OnError += error_cb;
        
    }

    /// <summary>
    /// Fetches ACTIVE offers, resets AtmosOffersForSale and the offer counters, and hands each
    /// offer to Request.GetValue. OffersReceived is set true in this method only when the total is
    /// 0.
    /// </summary>
    public override IEnumerator Run()
    {
        RENSADEXItems.OffersReceived = false;


        sendBody.Add("_t", "findOffersReq");
        sendBody.Add("aid", 31);
        sendBody.Add("state", "ACTIVE");
        AddBody();

        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {

            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.LogVerbose("GET OFFERS REQUEST: " + jsonParams);

            int retries = 0;
            while (retries < 3)
            {
                Measurable m = new Measurable("findOffersReq");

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

                    DebugEx.LogVerbose("GET OFFERS RESPONSE: " + wwwRequest.text);

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);

                    if (retVal == 0)
                    {
                            lastError = string.Empty;

                            Hashtable recvResults = (Hashtable)recvBody["fres"];
                            ArrayList recvOffers = (ArrayList)recvResults["results"];

                            RENSADEXItems.AtmosOffersForSale.Clear();
                            RENSADEXItems.receivedOffers = 0;
                            // totalOffers is taken from the server's total field rather than
                            // counted from the results list.
                            RENSADEXItems.totalOffers = (int)((double)recvResults["total"]);

							DebugEx.Log("TOTAL OFFERS: " + RENSADEXItems.totalOffers);
							
                            foreach (Hashtable offer in recvOffers)
                            {
								// Delay the next request until the other is finished
                                float warningTime = Time.realtimeSinceStartup + 3.0f; 
                                // Throttle: before each offer this waits while valuesCount is
                                // above 9, so with valuesCount at 12 it keeps waiting until the
                                // value falls to 9. valuesCount is public and this class never
                                // changes it. A log line appears after 3 s of waiting and then
                                // every 5 s.
                                while (valuesCount > 9 && !mustStop)
								{
                                    if (Time.realtimeSinceStartup > warningTime)
                                    {
                                        DebugEx.Log("Waiting to complete value coroutines");
                                        warningTime = Time.realtimeSinceStartup + 5.0f;
                                    }
									yield return new WaitForEndOfFrame();
								}
								
								if(mustStop)
								{
									Finished();
									wwwRequest.Dispose();
									yield break;
								}

                                try
                                {
                                    OfferInfo info = new OfferInfo();
                                    info.id = (int)((double)offer["id"]);
                                    info.buyValueId = (int)((double)offer["bvid"]);
                                    info.sellValueId = (int)((double)offer["svid"]);
                                    info.name = (string)offer["name"];
                                    // cid is optional; without it counterId keeps its default.
                                    if (offer["cid"] != null)
                                        info.counterId = (int)((double)offer["cid"]);

                                    Hashtable effectiveTime = (Hashtable)offer["effective"];
									Request.GetValue(this, info, null, null);
                                }
                                catch (Exception e)
                                {
                                    lastError = "Get Offers Failed!!  Error: " + e.Message;
                                    DebugEx.LogWarning(lastError);
                                    // A bad offer stops the loop; offers already handed to
                                    // GetValue are not undone, and the outer break below still
                                    // ends the retries.
                                    break;
                                }
								
                            }
							
							if(RENSADEXItems.totalOffers == 0)
								RENSADEXItems.OffersReceived = true;
                    }
                    else
                    {
                        lastError = "Get Offers Failed!!  Error: " + Response.GetErrorText(retVal);
                        DebugEx.LogWarning(lastError);
                    }
                    wwwRequest.Dispose();
                    break;
                }

                lastError = "Error requesting the marketplace's offers. Retry #" + retries + ", Error: " + wwwRequest.error;
                DebugEx.Log(lastError);

                float t = Time.realtimeSinceStartup + 2.0f;
                while (Time.realtimeSinceStartup < t)
                {
                    yield return new WaitForEndOfFrame();
                }
                wwwRequest.Dispose();
                retries++;
            }

            if (lastError == string.Empty)
            {
                if (OnSuccess != null)
                    OnSuccess();
            }
            else
            {
                if (OnError != null)
                    OnError();
            }
        }

        Finished();
    }

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;
	
	public int valuesCount = 0;
}



public class PostEventRequest : RequestRoutine
{
	/// <summary>
	/// Keeps the caller's event table, which Run changes in place.
	/// </summary>
	public PostEventRequest(Hashtable eventTable, Request.RequestParamCallback success_cb, Request.RequestCallback error_cb) : base(typeof(PostEventRequest).ToString(), false, false, string.Empty)
	{
		this.eventTable = eventTable;
		
		OnSuccess += success_cb;
		OnError += error_cb;
	}
	
	public override IEnumerator Run()
	{
		sendBody.Add("_t", "postEventReq");
		
		// Hashtable.Add throws on a key that already exists, so a table that already holds _t, aid
		// or timestamp throws here before anything is sent; this includes a table reused for a
		// second request.
		eventTable.Add("_t", "event");
		eventTable.Add("aid", 31);
		eventTable.Add("timestamp", DateUtils.CurrentTimestamp);
		
		sendBody.Add("event", eventTable);
        AddBody();
		
		if(sendParams.Count > 0 && Request.ServiceURL != string.Empty)
		{

			jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);


				int retries = 0;
				// Three attempts; a reply with a server error is not retried, only transport
				// failures are.
				while(retries < 3)
				{
						DebugEx.Log("POST EVENT REQUEST: " + jsonParams);

                        Measurable m = new Measurable("postEventReq");

						wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
						while (!wwwRequest.isDone)
						{
							yield return new WaitForEndOfFrame();
						}
						
						if(wwwRequest.error == null || wwwRequest.error == string.Empty)
						{
                            m.Stop();

							DebugEx.Log("POST EVENT RESPONSE: " + wwwRequest.text);
							
							Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
							Hashtable recvBody = Response.GetBody(recvResponse);
							int retVal = Response.CheckError(recvBody);
							
							if(retVal == 0)
							{
								lastError = string.Empty;
							}
							else
							{
								lastError = "Send PostEvent failed!!  Error: " + Response.GetErrorText(retVal);
								DebugEx.LogWarning(lastError);
							}
                            wwwRequest.Dispose();
                            break;
						}
						
						lastError = "Error sending PostEvent. Retry #" + retries + ", Error: " + wwwRequest.error;
						DebugEx.Log(lastError);
						
						float t = Time.realtimeSinceStartup + 2.0f;
						while(Time.realtimeSinceStartup < t)
						{
							yield return new WaitForEndOfFrame();
						}
                        wwwRequest.Dispose();
                        retries++;
				}
		}
		
		// This check sits outside the parameter check, so with no parameters the callbacks act on
		// whatever lastError already holds.
		if(lastError == string.Empty)
		{
			if(OnSuccess != null)
				OnSuccess();
		}
		else
		{
			DebugEx.LogError(lastError);
			if(OnError != null)
				OnError();
		}
		
		Finished();
	}

	private Hashtable eventTable;

	private event Request.RequestParamCallback OnSuccess;
	private event Request.RequestCallback OnError;
}

public class ProfanitiesRequest : RequestRoutine
{
	/// <summary>
	/// Passes the security token and two true flags to the base, as PlayerItemsRequest does.
	/// </summary>
	public ProfanitiesRequest (Request.RequestCallback success_cb, Request.RequestCallback error_cb) : base(typeof(ProfanitiesRequest).ToString(), true, true, Request.SecurityToken)
	{
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	/// <summary>
	/// Downloads the profanity list with the usual three-attempt loop, abandons it on mustStop, and
	/// lets Response.FillProfanityList store the result.
	/// </summary>
	public override IEnumerator Run()
	{
		sendBody.Add("_t", "getProfanityListReq");
        AddBody();
		
		if(sendParams.Count > 0 && Request.ServiceURL != string.Empty)
		{
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);
			
			int retries = 0;
			while(retries < 3)
			{
                Measurable m = new Measurable("getProfanityListReq");
				
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                while (!wwwRequest.isDone && !mustStop)
				{
					yield return new WaitForEndOfFrame();
				}

				if(mustStop)
				{
					Finished();
					wwwRequest.Dispose();
					yield break;
				}
				
				if(wwwRequest.error == null || wwwRequest.error == string.Empty)
				{
                    m.Stop();

					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int retVal = Response.CheckError(recvBody);
					
					if(retVal == 0)
					{
						try
						{
							// Cleared before filling so an exception from FillProfanityList
							// replaces it with the failure text.
							lastError = string.Empty;
							
							Response.FillProfanityList(recvBody);
						}
						catch (Exception e)
						{
							lastError = "Get Profanities Request Failed!!  Error: " + e.Message;
							DebugEx.LogWarning(lastError);
						}
					}
					else
					{
						lastError = "Get Profanities failed!!  Error: " + Response.GetErrorText(retVal);
						DebugEx.LogWarning(lastError);
					}
					wwwRequest.Dispose();
					break;
				}
				
				lastError = "Error getting profanity list. Retry #" + retries + ", Error: " + wwwRequest.error;
				DebugEx.Log(lastError);
				
				float t = Time.realtimeSinceStartup + 2.0f;
				while(Time.realtimeSinceStartup < t)
				{
					yield return new WaitForEndOfFrame();
				}
                wwwRequest.Dispose();
                retries++;
			}
			
			if(lastError == string.Empty)
			{	
				if(OnSuccess != null)
					OnSuccess();
			}
			else
			{
				// Only the failure path logs the final lastError as an error before OnError;
				// success adds no log line.
				DebugEx.LogError(lastError);
				if(OnError != null)
					OnError();
			}
		}
		
		Finished();
	}
	
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;
}
