/*
 * Publishes the local player's presence: current status, map and host session, keyed by the login
 * id. Run makes one attempt with no retries and no mustStop check, disposes the transfer, and then
 * calls OnSuccess or OnError according to lastError. The base constructor is given
 * PresenceRequest's type name and false, false.
 */
using System.Collections;
using UnityEngine;

//-----------------------------------------------------------------------------
public class UpdatePresenceRequest : RequestRoutine
{
    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    //-------------------------------------------------------------------------
    public UpdatePresenceRequest(Request.RequestCallback success_cb, Request.RequestCallback error_cb) : 
        base(typeof(PresenceRequest).ToString(), false, false, Request.SecurityToken)
    {
        OnSuccess += success_cb;
        OnError += error_cb;
    }

    //-------------------------------------------------------------------------
    public override IEnumerator Run()
    {
        Hashtable presenceKey = new Hashtable();
        Hashtable properties = new Hashtable();

        sendBody.Add("_t", "updatePresenceReq");
        sendBody.Add("presenceKey", presenceKey);
        presenceKey.Add("uid", Net.LoginId);
        // The aid value is a fixed number, sent unchanged with every request.
        presenceKey.Add("aid", 31);
        presenceKey.Add("_t", "presenceKey");

        sendBody.Add("properties", properties);
        // All three properties are read from Game when Run starts, not when the request is
        // constructed.
        properties.Add("state", Game.CurrentStatus);
        properties.Add("levelid", Game.CurrentMap.ToString());
        properties.Add("gameURL", Game.CurrentHostSession.ToString());

        AddBody();

        if ((sendParams.Count > 0) && 
            (Request.ServiceURL != string.Empty))
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.LogVerbose("UPDATE PRESENCE REQUEST: " + jsonParams);
            Measurable m = new Measurable("updatePresenceReq");
            wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
            // There is no stop check here, so the coroutine yields every frame until the transfer
            // finishes.
            while (!wwwRequest.isDone)
            {
                yield return new WaitForEndOfFrame();
            }

            // A transport error sets no lastError here, so the callback chosen below then depends
            // on what lastError already holds.
            if ((wwwRequest.error == null) ||
                (wwwRequest.error == string.Empty))
            {
                m.Stop();
                DebugEx.LogVerbose("UPDATE PRESENCE RESPONSE: " + wwwRequest.text);
                Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                Hashtable recvBody = Response.GetBody(recvResponse);
                int retVal = Response.CheckError(recvBody);
                if (retVal != 0)
                {
                    lastError = "Presence Request Failed!!  Error: " + Response.GetErrorText(retVal);
                }
            }

            // The transfer is disposed on both the success and the error path, since there is only
            // one attempt.
            wwwRequest.Dispose();

            // Callbacks run only when a request was actually sent.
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
}
