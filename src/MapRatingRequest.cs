/*
 * Fetches the overall rating of one level for one rating kind and writes it into a shared
 * RatingInfo. Run builds a getRatingReq body holding a nested thingKey, sends it as one JSON form
 * field, and polls once per frame until the download finishes. Up to three attempts are made: a
 * transport error waits two real seconds before the next one, and the third failure shows a
 * request error. No callbacks are raised, so callers see the result only through the RatingInfo.
 */
using UnityEngine;
using System.Collections;
using System;

public class MapRatingRequest : RequestRoutine
{
	private long id;
	private RatingInfo info;
	/// <summary>
	/// Cast to int when sent, so the server receives the enum's numeric value.
	/// </summary>
	private RatingThingType thingType;

	public MapRatingRequest(long id, RatingInfo info, RatingThingType thingType) : base(typeof(MapRatingRequest).ToString(), false, false, Request.SecurityToken)
    {
		this.id = id;
		this.info = info;
		this.thingType = thingType;
	}

    public override IEnumerator Run()
    {
        Hashtable sendThing = new Hashtable();

        // sendThing is added by reference and filled below, which works because nothing is encoded
        // until after AddBody.
        sendBody.Add("_t", "getRatingReq");
        sendBody.Add("thingKey", sendThing);

        sendThing.Add("_t", "thingKey");
        sendThing.Add("id", id);
        sendThing.Add("type", (int) thingType);

		AddBody();
		if(sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			DebugEx.LogVerbose("RATING REQUEST: " + jsonParams);
			for (int retry = 0; retry < 3; ++retry)
            {
				Measurable m = new Measurable("getRatingReq");
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				while (!wwwRequest.isDone)
                {
					yield return new WaitForEndOfFrame();
				}
				if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
					m.Stop();
                    DebugEx.LogVerbose("RATING RESPONSE: " + wwwRequest.text);
					Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int result = Response.CheckError(recvBody);
					if (result == 0)
                    {
                        try
                        {
                            // info can be pointed at another level while the request is in flight,
                            // so the reply is applied only if its id still matches the requested
                            // one.
                            if (id == info.id) Response.SetRating(recvBody, info, thingType);
                        }
                        catch(Exception e)
                        {
                            DebugEx.LogWarning("Error retrieving the map rating: " + e.Message);
                        }
					}
                    else if (result == -1)
                    {
                        // A -1 result counts as no rating yet: the matching field is zeroed
                        // instead of logged, and other thing types are left unchanged.
                        if (id == info.id)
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
                        DebugEx.LogWarning("Error retrieving the map rating: " + Response.GetErrorText(result));
					}
					wwwRequest.Dispose();
					break;
				}
				DebugEx.Log("Error requesting rating. Retry #" + retry + ", error: " + wwwRequest.error);
                // Time.realtimeSinceStartup ignores Time.timeScale, so the two-second pause still
                // passes while the game is paused.
                float end = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();
				if (retry == 3 - 1)
					Request.ShowRequestError("Get Map Rating");
				wwwRequest.Dispose();
			}
		}
		Finished();
		yield break;
	}
}
