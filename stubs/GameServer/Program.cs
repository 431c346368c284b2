// Stand-in of the game's server (not the real service): one console program on 127.0.0.1 that
// answers the web API (form field `json` holding {"_t":"mfmessage","header":…,"body":{"_t":"<op>Req",…}}),
// serves the asset, image, map-data and avatar streams from what was uploaded, and hosts the
// multiplayer room relay. State lives in memory, seeded from a small data file.
//   GameServer <httpPort> [dataFile] [relayPort]      (relayPort defaults to httpPort + 1)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GameServer.Handlers;
using GameServer.State;

namespace GameServer
{
    public static class Program
    {
        static Store store;
        static readonly Dictionary<string, Func<Ctx, JsonObject>> ops = new Dictionary<string, Func<Ctx, JsonObject>>();
        static readonly JsonSerializerOptions JsonOut = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly bool verbose = Environment.GetEnvironmentVariable("GAMESERVER_LOG") == "1";

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: GameServer <httpPort> [dataFile] [relayPort]");
                return 2;
            }
            string dataFile = args.Length > 1 && args[1] != string.Empty ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.json");
            int relayPort = args.Length > 2 ? int.Parse(args[2]) : port + 1;

            store = Store.Load(dataFile);
            AccountHandlers.Register(ops);
            SocialHandlers.Register(ops);
            LevelHandlers.Register(ops);
            SessionHandlers.Register(ops);
            StoreHandlers.Register(ops);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();

            RoomRelay relay = new RoomRelay(relayPort);
            relay.Start();

            // Runs until SIGTERM/SIGINT (or the process is killed); stdin is never read, so it
            // works in the background without one.
            TaskCompletionSource<bool> stop = new TaskCompletionSource<bool>();
            Action<PosixSignalContext> onSignal = c => { c.Cancel = true; stop.TrySetResult(true); };
            using PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal);
            using PosixSignalRegistration intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal);

            Task.Run(() => AcceptLoop(listener));
            Console.WriteLine("GameServer listening on http://127.0.0.1:" + port + "/ (room relay on 127.0.0.1:" + relayPort + ")");
            Console.Out.Flush();

            stop.Task.Wait();
            relay.Stop();
            listener.Close();
            Console.WriteLine("GameServer stopped");
            return 0;
        }

        static async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        static void Serve(HttpListenerContext http)
        {
            try
            {
                if (http.Request.HttpMethod == "POST")
                    ServeRpc(http);
                else
                    ServeStream(http);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("GameServer: " + e);
                try { Reply(http, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); } catch (Exception) { }
            }
        }

        // -------------------------------
        // Web API: one POST URL, the operation is body._t

        static void ServeRpc(HttpListenerContext http)
        {
            string text;
            using (StreamReader reader = new StreamReader(http.Request.InputStream, Encoding.UTF8))
                text = reader.ReadToEnd();

            string json = Forms.JsonField(http.Request.ContentType, text);
            JsonObject body;
            string op = "?";
            try
            {
                JsonObject message = json != null ? JsonNode.Parse(json) as JsonObject : null;
                if (message == null)
                    throw new ApiError(Err.Malformed, "no JSON document in form field 'json'");
                JsonObject header = message["header"] as JsonObject ?? new JsonObject();
                JsonObject reqBody = message["body"] as JsonObject;
                if (reqBody == null)
                    throw new ApiError(Err.Malformed, message["body"] is JsonValue ? "encrypted bodies are not supported by the stand-in" : "no body");
                op = J.S(reqBody["_t"]);
                Func<Ctx, JsonObject> handler;
                if (op == null || !ops.TryGetValue(op, out handler))
                    throw new ApiError(Err.NoHandler, "unknown operation " + op);

                lock (store)
                {
                    Ctx ctx = new Ctx(store, reqBody, header, BaseUrl(http), http.Request.RemoteEndPoint);
                    body = handler(ctx);
                }
                if (body != null && body["_t"] == null)
                    body["_t"] = op.EndsWith("Req") ? op.Substring(0, op.Length - 3) + "Resp" : op + "Resp";
            }
            catch (ApiError e)
            {
                body = ErrorBody(e.Code, e.Message);
            }
            catch (JsonException e)
            {
                body = ErrorBody(Err.Malformed, "not JSON: " + e.Message);
            }
            catch (Exception e)
            {
                // A request the handler could not read (a field of the wrong shape, ...).
                Console.Error.WriteLine("GameServer: " + op + ": " + e);
                body = ErrorBody(Err.Internal, e.Message);
            }
            if (verbose)
                Console.WriteLine("GameServer: " + op + " -> " + (body == null ? "null body" : J.S(body["_t"]) == "mferror" ? "mferror " + J.S(body["props"]["errcode"]) : "ok"));

            // A null body is how "nothing there" is answered where the client treats a missing
            // body (-1) that way (getRatingReq, getRatingEntryReq).
            JsonObject reply = new JsonObject
            {
                ["_t"] = "mfmessage",
                ["header"] = new JsonObject { ["_t"] = "mfheader", ["enc"] = 0, ["ts"] = Store.Now() },
                ["body"] = body,
            };
            Reply(http, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(reply.ToJsonString(JsonOut)));
        }

        static JsonObject ErrorBody(int code, string message)
        {
            return new JsonObject
            {
                ["_t"] = "mferror",
                ["props"] = new JsonObject { ["errcode"] = code.ToString(), ["msg"] = message },
            };
        }

        static string BaseUrl(HttpListenerContext http)
        {
            string host = http.Request.Headers["Host"];
            return "http://" + (string.IsNullOrEmpty(host) ? "127.0.0.1:" + http.Request.LocalEndPoint.Port : host);
        }

        // -------------------------------
        // GET streams: /asset/stream, /image, /map, /avatar ?id=<assetId>

        static void ServeStream(HttpListenerContext http)
        {
            string path = http.Request.Url.AbsolutePath.TrimEnd('/');
            if (path == string.Empty)
            {
                Reply(http, 200, "text/plain", Encoding.UTF8.GetBytes("GameServer stand-in\n"));
                return;
            }
            if (path != "/asset/stream" && path != "/image" && path != "/map" && path != "/avatar")
            {
                Reply(http, 404, "text/plain", Encoding.UTF8.GetBytes("not found\n"));
                return;
            }
            long id;
            Asset asset = null;
            lock (store)
            {
                if (long.TryParse(http.Request.QueryString["id"], out id))
                    asset = store.CurrentAsset(id);
            }
            if (asset == null || asset.Data == null)
            {
                Reply(http, 404, "text/plain", Encoding.UTF8.GetBytes("no asset " + http.Request.QueryString["id"] + "\n"));
                return;
            }
            Reply(http, 200, string.IsNullOrEmpty(asset.MimeType) ? "application/octet-stream" : asset.MimeType, asset.Data);
        }

        static void Reply(HttpListenerContext http, int status, string contentType, byte[] bytes)
        {
            http.Response.StatusCode = status;
            http.Response.ContentType = contentType;
            http.Response.ContentLength64 = bytes.Length;
            http.Response.OutputStream.Write(bytes, 0, bytes.Length);
            http.Response.OutputStream.Close();
        }
    }

    /// <summary>Reads the form field `json` from a POST body (urlencoded or multipart); a bare JSON body is taken as is.</summary>
    static class Forms
    {
        public static string JsonField(string contentType, string text)
        {
            contentType = contentType ?? string.Empty;
            if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                int b = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
                if (b < 0) return null;
                string boundary = "--" + contentType.Substring(b + 9).Trim('"', ' ');
                foreach (string part in text.Split(boundary))
                {
                    int headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (headEnd < 0 || !Regex.IsMatch(part.Substring(0, headEnd), "name=\"?json\"?(;|\r|$)", RegexOptions.Multiline)) continue;
                    string value = part.Substring(headEnd + 4);
                    return value.EndsWith("\r\n", StringComparison.Ordinal) ? value.Substring(0, value.Length - 2) : value;
                }
                return null;
            }
            string trimmed = text.TrimStart();
            if (trimmed.StartsWith("{", StringComparison.Ordinal))
                return trimmed;
            foreach (string pair in text.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && WebUtility.UrlDecode(pair.Substring(0, eq)) == "json")
                    return WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return null;
        }
    }
}
