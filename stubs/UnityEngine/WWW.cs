// Stand-in for UnityEngine's WWW, WWWForm and Caching: real HTTP through one shared HttpClient,
// asynchronously (isDone flips when the whole response has arrived; the coroutine scheduler waits on it),
// and file:// URLs read the file. Like Unity 3: error is null on success and "404 Not Found" and the like
// on an HTTP error status; text/bytes are empty until done; a WWWForm with only fields posts
// application/x-www-form-urlencoded, with binary data multipart/form-data. Caching keeps nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public sealed class WWW : IDisposable
    {
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool done;
        byte[] data = new byte[0];
        string err;
        long received, expected = -1;
        float sent;
        Dictionary<string, string> headersIn = new Dictionary<string, string>();
        AssetBundle bundle;
        bool bundleMade;

        public string url { get; private set; }
        /// <summary>
        /// threadPriority is stored but never read in this stub; in Unity it sets the priority of
        /// the thread that decompresses an asset bundle.
        /// </summary>
        public ThreadPriority threadPriority = ThreadPriority.Normal;

        public WWW(string url) : this(url, null, null) { }
        public WWW(string url, WWWForm form) : this(url, form.data, form.headers) { }
        public WWW(string url, byte[] postData) : this(url, postData, null) { }
        public WWW(string url, byte[] postData, Hashtable headers)
        {
            this.url = url;
            if (url != null && url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                Task.Run(() => ReadFile(url.Substring(7)));
            else
                Task.Run(() => Fetch(postData, headers));
        }

        void ReadFile(string path)
        {
            try
            {
                if (!File.Exists(path)) path = Uri.UnescapeDataString(path);
                if (Path.DirectorySeparatorChar == '\\' && path.Length > 2 && path[0] == '/' && path[2] == ':') path = path.Substring(1);
                data = File.ReadAllBytes(path);
                received = data.Length;
            }
            catch (Exception)
            {
                err = "Couldn't open file " + path;
            }
            Finish();
        }

        async Task Fetch(byte[] postData, Hashtable headers)
        {
            try
            {
                HttpRequestMessage req = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, url);
                if (postData != null) req.Content = new ByteArrayContent(postData);
                if (headers != null)
                    foreach (DictionaryEntry h in headers)
                    {
                        string key = h.Key.ToString(), value = h.Value != null ? h.Value.ToString() : string.Empty;
                        if (key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase) && req.Content != null)
                        {
                            req.Content.Headers.Remove(key);
                            req.Content.Headers.TryAddWithoutValidation(key, value);
                        }
                        else req.Headers.TryAddWithoutValidation(key, value);
                    }
                using (HttpResponseMessage resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                {
                    sent = 1f;
                    Dictionary<string, string> hs = new Dictionary<string, string>();
                    hs["STATUS"] = "HTTP/" + resp.Version + " " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                    foreach (KeyValuePair<string, IEnumerable<string>> h in resp.Headers) hs[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
                    foreach (KeyValuePair<string, IEnumerable<string>> h in resp.Content.Headers) hs[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
                    headersIn = hs;
                    expected = resp.Content.Headers.ContentLength ?? -1;
                    MemoryStream ms = new MemoryStream();
                    using (Stream s = await resp.Content.ReadAsStreamAsync(cancel.Token))
                    {
                        byte[] buf = new byte[65536];
                        int n;
                        while ((n = await s.ReadAsync(buf, 0, buf.Length, cancel.Token)) > 0)
                        {
                            ms.Write(buf, 0, n);
                            Interlocked.Add(ref received, n);
                        }
                    }
                    data = ms.ToArray();
                    if (!resp.IsSuccessStatusCode) err = (int)resp.StatusCode + " " + resp.ReasonPhrase;
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                err = "aborted";
            }
            catch (HttpRequestException e)
            {
                err = e.InnerException != null ? e.InnerException.Message : e.Message;
            }
            catch (Exception e)
            {
                err = e.Message;
            }
            Finish();
        }

        void Finish()
        {
            sent = 1f;
            done = true;
        }

        public bool isDone { get { return done; } }
        public string error { get { return done ? err : null; } }
        public byte[] bytes { get { return done ? data : new byte[0]; } }
        public int size { get { return done ? data.Length : 0; } }
        public string text
        {
            get
            {
                if (!done) return string.Empty;
                string s = Encoding.UTF8.GetString(data);
                return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
            }
        }
        public float progress
        {
            get
            {
                if (done) return 1f;
                long r = Interlocked.Read(ref received);
                return expected > 0 ? Math.Min(0.99f, (float)r / expected) : 0f;
            }
        }
        /// <summary>
        /// Jumps from 0 to 1 when the response headers arrive or the request ends, with no value in
        /// between, unlike Unity, which reports how much of the upload has been sent.
        /// </summary>
        public float uploadProgress { get { return sent; } }
        public Dictionary<string, string> responseHeaders { get { return done ? headersIn : new Dictionary<string, string>(); } }

        // A new texture of the downloaded image's size; not an image: Unity's 8x8 stand-in picture.
        public Texture2D texture
        {
            get
            {
                Texture2D t = new Texture2D(8, 8);
                LoadImageIntoTexture(t);
                return t;
            }
        }
        public void LoadImageIntoTexture(Texture2D tex) { if (done && tex != null) tex.LoadImage(data); }

        /// <summary>
        /// A new empty clip whatever the downloaded bytes are, unlike Unity, which builds the clip
        /// from the downloaded audio data.
        /// </summary>
        public AudioClip audioClip { get { return done && err == null ? new AudioClip() : null; } }

        // The placeholder form of AssetBundle.CreateFromMemory (see AssetBundle.cs); null when not one.
        public AssetBundle assetBundle
        {
            get
            {
                if (!done || err != null) return null;
                if (!bundleMade) { bundle = AssetBundle.Parse(data); bundleMade = true; }
                return bundle;
            }
        }

        public void Dispose() { if (!done) cancel.Cancel(); }

        /// <summary>
        /// version is ignored and nothing is stored, so every call downloads again, unlike Unity,
        /// which keeps the asset bundle in its cache under this URL and version.
        /// </summary>
        public static WWW LoadFromCacheOrDownload(string url, int version) { return new WWW(url); }

        const string forbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";

        public static string EscapeURL(string s) { return EscapeURL(s, Encoding.UTF8); }
        public static string EscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            StringBuilder sb = new StringBuilder();
            foreach (byte b in e.GetBytes(s))
            {
                if (b == ' ') sb.Append('+');
                else if (b < 32 || b > 126 || forbidden.IndexOf((char)b) >= 0) sb.Append('%').Append(b.ToString("x2"));
                else sb.Append((char)b);
            }
            return sb.ToString();
        }
        public static string UnEscapeURL(string s) { return UnEscapeURL(s, Encoding.UTF8); }
        public static string UnEscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            MemoryStream ms = new MemoryStream();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '+') ms.WriteByte((byte)' ');
                else if (s[i] == '%' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2])) { ms.WriteByte(Convert.ToByte(s.Substring(i + 1, 2), 16)); i += 2; }
                else { byte[] b = e.GetBytes(s[i].ToString()); ms.Write(b, 0, b.Length); }
            }
            return e.GetString(ms.ToArray());
        }
    }

    public sealed class WWWForm
    {
        List<string> names = new List<string>();
        List<byte[]> values = new List<byte[]>();
        List<string> fileNames = new List<string>();
        List<string> types = new List<string>();
        bool containsFiles;
        readonly string boundary = Guid.NewGuid().ToString("N");

        public void AddField(string fieldName, string value) { AddField(fieldName, value, Encoding.UTF8); }
        public void AddField(string fieldName, string value, Encoding e)
        {
            names.Add(fieldName); values.Add(e.GetBytes(value ?? string.Empty)); fileNames.Add(null);
            types.Add("text/plain; charset=\"" + e.WebName + "\"");
        }
        public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString()); }
        public void AddBinaryData(string fieldName, byte[] contents) { AddBinaryData(fieldName, contents, null, null); }
        public void AddBinaryData(string fieldName, byte[] contents, string fileName) { AddBinaryData(fieldName, contents, fileName, null); }
        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            containsFiles = true;
            names.Add(fieldName); values.Add(contents ?? new byte[0]); fileNames.Add(fileName ?? fieldName + ".dat");
            types.Add(mimeType ?? "application/octet-stream");
        }

        public Hashtable headers
        {
            get
            {
                Hashtable h = new Hashtable();
                h["Content-Type"] = containsFiles ? "multipart/form-data; boundary=\"" + boundary + "\"" : "application/x-www-form-urlencoded";
                return h;
            }
        }

        public byte[] data
        {
            get
            {
                MemoryStream ms = new MemoryStream();
                if (!containsFiles)
                {
                    for (int i = 0; i < names.Count; i++)
                    {
                        if (i > 0) Write(ms, "&");
                        Write(ms, WWW.EscapeURL(names[i]) + "=" + WWW.EscapeURL(Encoding.UTF8.GetString(values[i])));
                    }
                    return ms.ToArray();
                }
                for (int i = 0; i < names.Count; i++)
                {
                    Write(ms, "--" + boundary + "\r\nContent-Type: " + types[i] + "\r\nContent-disposition: form-data; name=\"" + names[i] + "\"");
                    if (fileNames[i] != null) Write(ms, "; filename=\"" + fileNames[i] + "\"");
                    Write(ms, "\r\n\r\n");
                    ms.Write(values[i], 0, values[i].Length);
                    Write(ms, "\r\n");
                }
                Write(ms, "--" + boundary + "--\r\n");
                return ms.ToArray();
            }
        }

        static void Write(MemoryStream ms, string s) { byte[] b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
    }

    // Unity's web player cache; here nothing is cached, and its licence check (Authorize) always refuses.
    public static class Caching
    {
        public static bool enabled = true;
        public static int expirationDelay = 150 * 24 * 3600;
        /// <summary>
        /// A fixed 50 MiB, unlike Unity, which reports the cache space actually left.
        /// </summary>
        public static long spaceFree { get { return 50L * 1024 * 1024; } }
        public static long spaceOccupied { get { return 0; } }
        public static bool Authorize(string name, string domain, long size, string signature) { return false; }
        public static bool Authorize(string name, string domain, int size, string signature) { return false; }
        public static bool CleanCache() { return true; }
        public static bool IsVersionCached(string url, int version) { return false; }
    }
}
