/*
 * Fetches the rating that one user gave one level for one rating kind and writes it into a shared
 * RatingInfo. Run nests a thingKey inside a ratingKey along with the rater id, sends it as a
 * getRatingEntryReq, and makes up to three attempts, pausing two real seconds after each transport
 * error. SetUserRating pulls the rating out of the reply, and lastError then picks OnSuccess or
 * OnError. A negative server result is read as no entry and zeroes the field.
 */
using UnityEngine;
using System.Collections;
using System;

public class MapUserRatingRequest : RequestRoutine
{
	private long uid;
    private long mapId;
    private RatingInfo info;
    private RatingThingType thingType;

	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;

    public MapUserRatingRequest(long uid, long mapId, RatingInfo info, RatingThingType thingType, Request.RequestCallback success_cb, Request.RequestCallback error_cb) : base(typeof(MapUserRatingRequest).ToString(), false, false, Request.SecurityToken)
    {
		this.uid = uid;
        this.mapId = mapId;
        this.info = info;
        this.thingType = thingType;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

    public override IEnumerator Run()
    {
        Hashtable sendRatingKey = new Hashtable();
        Hashtable sendThing = new Hashtable();

        sendBody.Add("_t", "getRatingEntryReq");
        // Both nested tables are attached before they are filled, which works because they are
        // added by reference and encoded only after AddBody.
        sendBody.Add("ratingKey", sendRatingKey);

        sendRatingKey.Add("_t", "ratingKey");
        sendRatingKey.Add("thingKey", sendThing);
        sendRatingKey.Add("raterId", uid);

        sendThing.Add("_t", "thingKey");
        sendThing.Add("id", mapId);
        sendThing.Add("type", (int) thingType);

		AddBody();
		if(sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			DebugEx.Log("RATING ENTRY REQUEST: " + jsonParams);
			for (int i = 0; i < 3; ++i)
            {
				Measurable m = new Measurable("getRatingEntryReq");
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				while (!wwwRequest.isDone)
                {
					yield return new WaitForEndOfFrame();
				}
				if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
					m.Stop();
                    DebugEx.Log("RATING ENTRY RESPONSE: " + wwwRequest.text);
					Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int result = Response.CheckError(recvBody);
					if (result == 0)
                    {
                        try
                        {
                            // Guards against info being reused for another level during the
                            // request; when the ids differ, nothing is written and lastError is
                            // left as it was.
                            if (mapId == info.id)
                            {
                                SetUserRating(recvBody, info, thingType);
                                lastError = string.Empty;
                            }
                        }
                        catch (Exception e)
                        {
                            lastError = "Error retrieving the map rating entry: " + e.Message;
                        }
					}
                    else if (result < 0)
                    {
                        if (mapId == info.id)
                        {
                            switch (thingType)
                            {
                                case RatingThingType.LevelStar: info.starRating = 0f; break;
                                case RatingThingType.LevelDifficulty: info.difficultyRating = 0f; break;
                            }
                        }
                    }
                    else
                    {
						lastError = "Error retrieving the map rating entry: " + Response.GetErrorText(result);
					}
					wwwRequest.Dispose();
					break;
				}
				DebugEx.Log("Error requesting rating entry. Retry #" + i + ", error: " + wwwRequest.error);
                float end = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();
				// Three transport failures show the error and set lastError.
				if (i == 3 - 1)
				{
					Request.ShowRequestError("Get Map Rating Entry");
					lastError = "Error retrieving the map rating entry: " + wwwRequest.error;
				}
				wwwRequest.Dispose();
			}
			// IsNullOrEmpty treats a null lastError the same as an empty one.
			if (String.IsNullOrEmpty(lastError))
            {
				if (OnSuccess != null) OnSuccess();
			}
			else
			{
				DebugEx.LogError(lastError);
				if (OnError != null) OnError();
			}
		}
		Finished();
		yield break;
	}

    /// <summary>
    /// Reads ratingEntry.rating from a reply body. The number must be boxed as a double, which is
    /// then cast to float; any other type throws InvalidCastException, which Run catches and
    /// reports as an error. A missing ratingEntry leaves ratingInfo unchanged, and thing types
    /// other than the two shown are ignored.
    /// </summary>
    public static void SetUserRating(Hashtable recvBody, RatingInfo ratingInfo, RatingThingType thingType)
    {
        Hashtable fres = (Hashtable) recvBody["ratingEntry"];
        if (fres != null)
        {
            float rating = (float)((double)fres["rating"]);
            switch (thingType)
            {
                case RatingThingType.LevelStar: ratingInfo.starRating = rating; break;
                case RatingThingType.LevelDifficulty: ratingInfo.difficultyRating = rating; break;
            }
        }
    }
}
