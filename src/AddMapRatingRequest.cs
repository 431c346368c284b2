/*
 * Sends one rating for a level as a setRatingEntryReq. Whether it is the star rating or the
 * difficulty rating depends on thingType. The rating is keyed by the logged-in rater and a thing
 * key made of the map id and the numeric thing type. Transport errors are retried up to three
 * times, two seconds apart; server errors are only logged. There are no callbacks, so callers
 * learn nothing of the outcome.
 */
using System.Collections;
using UnityEngine;

public class AddMapRatingRequest : RequestRoutine
{
    private const int MaxAttempts = 3;
    private const float RetryDelaySeconds = 2f;

    private long mapId;
    private RatingInfo info;
    private RatingThingType thingType;

    public AddMapRatingRequest(long mapId, RatingInfo info, RatingThingType thingType)
        : base(typeof(AddMapRatingRequest).ToString(), false, false, Request.SecurityToken)
    {
        this.mapId = mapId;
        this.info = info;
        this.thingType = thingType;
    }

    public override IEnumerator Run()
    {
        Hashtable sendRatingKey = new Hashtable();
        Hashtable sendThing = new Hashtable();

        // Star ratings and difficulty ratings share the same request
        object rating = this.thingType == RatingThingType.LevelStar ? this.info.starRating : this.info.difficultyRating;

        this.sendBody.Add("_t", "setRatingEntryReq");
        this.sendBody.Add("ratingKey", sendRatingKey);
        // Boxed value from whichever RatingInfo field matches thingType; every type other than
        // LevelStar sends difficultyRating.
        this.sendBody.Add("rating", rating);

        sendRatingKey.Add("_t", "ratingKey");
        sendRatingKey.Add("raterId", Net.LoginId);
        sendRatingKey.Add("thingKey", sendThing);

        sendThing.Add("_t", "thingKey");
        sendThing.Add("id", this.mapId);
        // The server receives the enum's numeric value as the thing type.
        sendThing.Add("type", (int)this.thingType);

        this.AddBody();

        if (this.sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            this.jsonParams = JSON.JsonEncode(this.sendParams);
            this.paramsForm = new WWWForm();
            this.paramsForm.AddField("json", this.jsonParams);

            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                Measurable measure = new Measurable("setRatingEntryReq");
                this.wwwRequest = Request.NewWWW(Request.ServiceURL, this.paramsForm);

                // This loop has no mustStop check, so the routine always waits for each download
                // to finish.
                while (!this.wwwRequest.isDone)
                    yield return new WaitForEndOfFrame();

                if (string.IsNullOrEmpty(this.wwwRequest.error))
                {
                    measure.Stop();

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(this.wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int result = Response.CheckError(recvBody);

                    // A server error is logged but not retried and shows no dialog.
                    if (result != 0)
                        DebugEx.LogWarning("Error sending the map rating: " + Response.GetErrorText(result));

                    this.wwwRequest.Dispose();
                    break;
                }

                DebugEx.Log("Error requesting rating. Retry #" + attempt + ", Error: " + this.wwwRequest.error);

                float retryAt = Time.realtimeSinceStartup + RetryDelaySeconds;
                while (Time.realtimeSinceStartup < retryAt)
                    yield return new WaitForEndOfFrame();

                // The dialog appears only after the third transport failure.
                if (attempt == MaxAttempts - 1)
                    Request.ShowRequestError("Add Map Rating", false);

                this.wwwRequest.Dispose();
            }
        }

        this.Finished();
    }
}
