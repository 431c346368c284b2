using System.Collections;
using UnityEngine;



/// <summary>
/// Base of the web requests. A request fills sendBody, calls AddBody to wrap it in the message
/// envelope, posts JSON.JsonEncode(sendParams) as the form field "json" to Request.ServiceURL and
/// reads the reply back through Response.
/// </summary>
public class RequestRoutine : CoroutineEx
{
    protected WWW        wwwRequest = null;
    /// <summary>
    /// Starts empty, and an empty lastError is what the requests take as success, so a request
    /// that sends nothing and sets nothing reports success.
    /// </summary>
    protected string     lastError = string.Empty;
    protected Hashtable  sendBody = new Hashtable();
    protected Hashtable  sendParams = new Hashtable();
    protected WWWForm    paramsForm = null;
    protected string     jsonParams = string.Empty;
    protected string     securityToken = string.Empty;

    public RequestRoutine (string name, bool isStoppeable, bool isExclusive, string securityToken)
        : base(name, isStoppeable, isExclusive)
    {
        this.securityToken = securityToken;
    }

    /// <summary>
    /// Puts sendBody into the envelope {_t:"mfmessage", header, body}. Called again after sendBody
    /// was rebuilt, it replaces the header and the body. The body goes as the encrypted string when
    /// Request.USE_ENCRYPTION is on and the token has given a key.
    /// </summary>
    protected void AddBody ()
    {
        sendParams["_t"] = "mfmessage";
        sendParams["header"] = CreateRequestHeader(securityToken);
        if (IsEncrypted)
            sendParams["body"] = Request.EncryptBody(sendBody);
        else
            sendParams["body"] = sendBody;
    }

    /// <summary>
    /// The header names the client version, the application and the session token, and with enc
    /// tells how the body is sent, as Response.GetBody reads it back from the replies.
    /// </summary>
    protected Hashtable CreateRequestHeader (string token)
    {
        Hashtable header = new Hashtable();
        header.Add("_t", "mfheader");
        header.Add("cver", Request.CLIENT_VERSION);
        header.Add("aid", Request.APPLICATION_ID);
        header.Add("token", token);
        header.Add("enc", (int)(IsEncrypted ? EncryptionType.Base64 : EncryptionType.NoEncryption));
        return header;
    }

    static bool IsEncrypted
    {
        get { return Request.USE_ENCRYPTION && Request.Aes; }
    }
}
