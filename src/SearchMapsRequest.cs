/*
 * Searches maps using a filter's query, sort field and paging, then rebuilds the caller's map list
 * from the results. Run builds a body with a nested fetch request, posts it without a security
 * token, and retries up to three times on transport errors with a two-second real-time wait;
 * mustStop aborts without callbacks. On a clean reply, SetMapResults updates the filter's page
 * count and total, resets and clears the old MapInfo entries, and parses each result into a new
 * MapInfo. The success or error callback runs afterwards.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class SearchMapsRequest : RequestRoutine
{
	/// <summary>
	/// Owned by the caller and refilled in place. When it is null, only the filter's paging totals
	/// are updated.
	/// </summary>
	List<MapInfo> maps;
	BaseLevelFilter filter;
	
    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;
	
    public SearchMapsRequest(List<MapInfo> maps, BaseLevelFilter filter, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(SearchMapsRequest).ToString(), true, true, string.Empty)
	{
		this.maps = maps;
		this.filter = filter;
        OnSuccess += success_cb;
        OnError += error_cb;
	}
	
	override public IEnumerator Run()
	{
        // Added to the body before its fields are filled. The body keeps the reference, so the
        // later entries are included when encoding happens after AddBody.
        Hashtable fetchRequest = new Hashtable();

		sendBody.Add("_t", "a_llsReq");
        sendBody.Add("freq", fetchRequest);
		sendBody.Add("query", filter.QueryBuilder.Query);

        // sortBy is sent only when a sort field is set.
        if (!string.IsNullOrEmpty(filter.SortByField))
            sendBody.Add("sortBy", filter.SortByField);

		fetchRequest.Add("_t", "freq");
		// start is the offset of the first item: currentPage 2 with maxResults 20 gives 40, and
		// page 0 starts at item 0.
		fetchRequest.Add("start", filter.FilterInfo.currentPage * filter.FilterInfo.maxResults);
        fetchRequest.Add("blockSize", filter.FilterInfo.maxResults);
        fetchRequest.Add("skipCount", "false");

		AddBody ();
		
		if (sendParams.Count > 0  && Request.ServiceURL != string.Empty)
		{
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			DebugEx.LogVerbose("SEARCH MAPS REQUEST: "+jsonParams);
			
			for (int i=0; i<3; i++)
			{
				Measurable measurement = new Measurable("a_llsReq");

				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				
				while (wwwRequest.isDone == false && mustStop == false)
					yield return new WaitForEndOfFrame();

				// On abort, Finished runs and the coroutine exits here, skipping both callbacks.
				if (mustStop)
				{
					Finished();
					wwwRequest.Dispose();
					yield break;
				}
				
				if (wwwRequest.error == null || wwwRequest.error == string.Empty)
				{
					measurement.Stop();

					DebugEx.LogVerbose("SEARCH MAPS RESPONSE: "+wwwRequest.text);

					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);			
					Hashtable recvBody = Response.GetBody(recvResponse);
					
					int retVal = Response.CheckError(recvBody);
					if (retVal == 0)
					{
                        // Results are parsed before lastError is cleared, so an exception in
                        // SetMapResults leaves lastError unchanged from before.
                        SetMapResults(recvBody);
						lastError = string.Empty;
					}
					else
					{
						lastError = "Search Maps Request Failed!!  Error: "+Response.GetErrorText(retVal);
						DebugEx.LogError(lastError);
					}
					
					wwwRequest.Dispose();
					break;
				}
				else //error
				{
					// This is overwritten on every failed attempt; after the third, it is the
					// message that triggers OnError.
					lastError = "Error requesting the search of maps. Retry #" + i + ", Error: " + wwwRequest.error;
					DebugEx.LogError(lastError);
					
					//wait some time
					float endTime = Time.realtimeSinceStartup + 2f;
					while(Time.realtimeSinceStartup < endTime)
						yield return new WaitForEndOfFrame();
					
					wwwRequest.Dispose();
				}
			}
		}

        // callbacks
        if (lastError == string.Empty)
        {
            if (OnSuccess != null)
                OnSuccess();
        }
        else
        {
            // No final log here, because each failure was already logged where lastError was set.
            if (OnError != null)
                OnError();
        }
		
		Finished();
	}

    private void SetMapResults(Hashtable recvBody)
    {
        Hashtable recvResult = (Hashtable)recvBody["fres"];
        ArrayList maps_recv = (ArrayList)recvResult["results"];

        // The decoded total is a boxed double and must be unboxed as double before conversion.
        // Pages are rounded up with a minimum of one: a total of 45 with maxResults 20 gives 2.25,
        // so 3 pages, while a total of 0 still gives 1.
        filter.FilterInfo.numberOfPages = Mathf.CeilToInt(Mathf.Max((float)(double)recvResult["total"] / (float)filter.FilterInfo.maxResults, 1));
        filter.FilterInfo.total = (long)(double)recvResult["total"];

        // Old entries are reset and removed before the new results are added, so the list holds
        // only this page's maps.
        if (maps != null)
        {
            foreach (MapInfo m in maps)
                m.Reset();

            maps.Clear();    // clear the maps before loading new ones

			// Numeric and boolean fields arrive as strings and are parsed with TryParse. A failed
			// parse logs an error and leaves the default value that TryParse writes; a missing key
			// leaves the MapInfo field as constructed.
			foreach (Hashtable m in maps_recv)
			{
				MapInfo mapInfo = new MapInfo();

				if (m["id"] != null && !long.TryParse((string)m["id"], out mapInfo.id))
					DebugEx.LogError("Couldn't parse map.id: " + m["id"].ToString() + " on SetMapResults for level " + mapInfo.id + " " + mapInfo.name);

                // name and description are copied as they are, and are null when absent.
                mapInfo.name = (string)m["name"];
                mapInfo.description = (string)m["description"];

				if (m["ownerId"] != null && !long.TryParse((string)m["ownerId"], out mapInfo.designerId))
					DebugEx.LogError("Couldn't parse map.ownerId: " + m["ownerId"].ToString() + " on SetMapResults for level " + mapInfo.id + " " + mapInfo.name);
				if (m["dc"] != null && !int.TryParse((string)m["dc"], out mapInfo.playCount))
					DebugEx.LogError("Couldn't parse map.dc: " + m["dc"].ToString() + " on SetMapResults for level " + mapInfo.id + " " + mapInfo.name);
				if (m["version"] != null && !int.TryParse((string)m["version"], out mapInfo.version))
					DebugEx.LogError("Couldn't parse map.version: " + m["version"].ToString() + " on SetMapResults for level " + mapInfo.id + " " + mapInfo.name);

				if (m["draft"] != null && !bool.TryParse((string)m["draft"], out mapInfo.isDraft))
					DebugEx.LogError("Couldn't parse map.draft: " + m["draft"].ToString() + " on SetMapResults for level " + mapInfo.id + " " + mapInfo.name);
				if (m["author"] != null)
                    mapInfo.designerName = (string)m["author"];
				// editableFlag is local: it is not stored on MapInfo and only decides whether
				// editMode is read below.
				bool editableFlag = false;
				if (m["editable"] != null && !bool.TryParse((string)m["editable"], out editableFlag))
					DebugEx.LogError("Couldn't parse map.editable: " + m["editable"].ToString() + " on SetMapResults for level " + mapInfo.id + " " + mapInfo.name);
				
                // Only a parsed version of exactly 1 marks the map as old.
                if (mapInfo.version == 1)
                {
					mapInfo.isOld = true;
                }

				if (m["dataId"] != null && !long.TryParse((string)m["dataId"], out mapInfo.dataId))
					DebugEx.LogError("Couldn't parse map.dataId: " + m["dataId"].ToString() + " on SetMapResults for level " + mapInfo.id + " " + mapInfo.name);
				if (m["screenshotId"] != null && !long.TryParse((string)m["screenshotId"], out mapInfo.screenshotId))
					DebugEx.LogError("Couldn't parse map.screenshotId: " + m["screenshotId"].ToString() + " on SetMapResults for level " + mapInfo.id + " " + mapInfo.name);
				
				// A new RatingInfo is attached to each map and keyed by the map id parsed above,
				// so the id has to be read first.
				mapInfo.rating = new RatingInfo();
				mapInfo.rating.id = mapInfo.id;
				if (m["rating"] != null && !FieldBase.TryParseFloat((string)m["rating"], out mapInfo.rating.starRating))
					DebugEx.LogError("Couldn't parse map.rating: " + m["rating"].ToString() + " on SetMapResults for level " + mapInfo.id + " " + mapInfo.name);
				if (m["difficulty"] != null && !FieldBase.TryParseFloat((string)m["difficulty"], out mapInfo.rating.difficultyRating))
					DebugEx.LogError("Couldn't parse map.difficulty: " + m["difficulty"].ToString() + " on SetMapResults for level " + mapInfo.id + " " + mapInfo.name);
				
				// The whole result entry, not just its props, is passed to SetMapConfig to fill
				// the map's configInfo.
				MapConfigRequest.SetMapConfig(m, mapInfo.configInfo, true);
				Hashtable recvProps = (Hashtable)m["props"];

				// Without props, configId and editMode keep their MapInfo defaults.
				if (recvProps != null)
				{
					if (recvProps["gcid"] != null && !long.TryParse((string)recvProps["gcid"], out mapInfo.configId))
						DebugEx.LogError("Couldn't parse recvProps.gcid: " + recvProps["gcid"].ToString() + " on SetMapResults for level " + mapInfo.id + " " + mapInfo.name);
					
					if (editableFlag)
					{
						if (recvProps["editMode"] != null)
						{
							string editModeString = (string)recvProps["editMode"];
							// The string is matched against the enum names. "Everyone" and
							// "FriendsOnly" map directly, any other string becomes JustMe, and a
							// missing value on an editable map becomes Everyone.
							mapInfo.editMode = (editModeString == MapEditMode.Everyone.ToString() ? MapEditMode.Everyone : (
													editModeString == MapEditMode.FriendsOnly.ToString() ? MapEditMode.FriendsOnly : MapEditMode.JustMe));
						}
						else
						{
							mapInfo.editMode = MapEditMode.Everyone;
						}
					}
				}

				// Screenshots are requested for each map only when the filter asks for them.
				if (filter.FilterInfo.searchScreenshots)
					ImageCache.GetLevelScreenshot(mapInfo);

                maps.Add(mapInfo);
            }
        }
    }
}
