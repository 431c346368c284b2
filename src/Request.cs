/*
 * Central network gateway for the game client: one scene object holds the server URLs and session
 * credentials, and static methods start a request coroutine for each server call. Awake must run
 * first, because it registers the single instance and picks the URL set that every static property
 * reads. Once the security token is set, an AES cipher is built from a key mixed with a salt taken
 * from that token, and EncryptBody and DecryptBody rely on it. Each request method checks its ids,
 * then passes a request object with the caller's callbacks to Coroutiner.Start. A few helpers keep
 * their own static state: the keep-alive loop, rating aggregation and response timing.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;

/// <summary>
/// The static methods reach per-object state through the static instance, so exactly one Request
/// component must exist and be awake before any of them runs.
/// </summary>
public class Request : MonoBehaviour {

	/// <summary>
	/// Seconds of real time between profile refreshes in request_keep_alive, measured with
	/// Time.realtimeSinceStartup so that pausing or slowing game time does not stretch the
	/// interval.
	/// </summary>
	public const float KEEP_ALIVE_INTERVAL = 90f;
	public const float MINIMUM_KEEP_ALIVE_DOWNTIME = 5f;

	public const float RETRY_TIME = 2f;
	public const int MAX_RETRIES = 3;

	public enum DefaultSite {
		development,
		staging,
		production,
		norvezoImac,
		norvezoMacbook,
		fennotroPC,
		custom,
	}
	/// <summary>
	/// Unity serializes public fields, so the value set in the inspector wins over this
	/// initializer; in the editor, Awake may still replace it from request.txt.
	/// </summary>
	public DefaultSite defaultSite = DefaultSite.custom;

	public const string SITE_URL	= "http://www.gamesite.example";
	
	/// <summary>
	/// All of these start empty; Awake fills only the service and asset URLs (plus image and map
	/// URLs for the development site), and the rest stay empty until their static setters are
	/// called.
	/// </summary>
	string serviceUrl = string.Empty;
	string assetsUrl = string.Empty;
	string imageAssetsUrl = string.Empty;
	string mapAssetsUrl = string.Empty;
	string avatarAssetsUrl = string.Empty;
	string mailboxUrl = string.Empty;
	string friendsUrl = string.Empty;
	string securityToken = string.Empty;
	string betaKey = string.Empty;
	string sessionToken = string.Empty;

	public const int CLIENT_VERSION		= 1;
	public const int APPLICATION_ID		= 31;
	public const int ATMO_CURRENCY_ID	= 12;
	public const int STRATO_CURRENCY_ID	= 13;

	public enum AppId {
		ThePlatform = APPLICATION_ID,
	}

	/// <summary>
	/// The first 16 UTF-8 bytes of this constant are XORed with a salt in GetPassKey to form the
	/// AES key, so the string must be at least 16 bytes long.
	/// </summary>
	private const string PASS_KEY		= "PASS_KEY_16BYTES";

	public static bool requestingGameContext	= false;
	public static bool gameContextRequested		= false;

	/// <summary>
	/// Used only when the site resolves to custom; in the editor, request.txt can overwrite both
	/// before Awake copies them into the active URLs.
	/// </summary>
	public string customServiceURL	= "http://192.168.1.118/api/json/v1";
	public string customAssestsURL	= "http://192.168.1.118/asset/stream";

	public delegate void RequestCallback();
	public delegate void RequestPingCallback( long timeStamp );
	public delegate void RequestParamCallback( params object [] pars );
	public delegate void MeasureCallback( float totalTime, object container );
	
	/// <summary>
	/// Set once by the first Awake; later Request objects leave it unchanged.
	/// </summary>
	static Request instance;
	/// <summary>
	/// Built by InitializeEncryption and kept in a static field, so it outlives the instance and is
	/// replaced each time a non-empty token is set.
	/// </summary>
	static Atmo.AES aes = null;
	static byte[] aesPublicKey = null;

	/// <summary>
	/// Guards KeepAlive so that repeated calls never start a second copy of the polling coroutine.
	/// </summary>
	private bool keepingAlive = false;

	public static Atmo.AES Aes { get { return aes; } }

	public static bool USE_ENCRYPTION = false;
	
	/// <summary>
	/// With no form, Unity's WWW sends a GET; the overload below switches to POST when form fields
	/// are given.
	/// </summary>
	public static WWW NewWWW(string url) {
		return NewWWW(url, null);
	}

	public static WWW NewWWW(string url, WWWForm form) {

		// When LiveLogin is off, the object is still created; this only logs a warning, and in the
		// editor also prints it to the console.
		if(!Game.LiveLogin) {
			string message = "Creating a WWW with LiveLogin == false. " + url;
			DebugEx.LogWarning(message);
			if(Game.IsEditor)
				print(message);
		}

		return form==null ? new WWW(url) : new WWW(url, form);
	}
	
	// Use this for initialization
	void Awake () {
	
		// Awake logs an error and returns if an instance already exists, so a duplicate never
		// overwrites the first one's URLs.
		if(instance!=null) {
			DebugEx.LogError("There can be only one Request2 instance!", this);
			return;
		}

		// Must be assigned before the switch below, because the ServiceURL setter writes through
		// instance.
		instance = this;

			
		// The request.txt override is read only in the Windows or macOS editor, never in built
		// players.
		if(Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor) {
				
			try {
	
				// Application.dataPath is the Assets folder, so this file sits in the project root
				// next to it.
				string request_path = Application.dataPath + "/../request.txt";
					
				if(File.Exists(request_path)) {
						
					FileStream fs = File.OpenRead(request_path);
					StreamReader sr = new StreamReader(fs);
					string defaultSiteStr = sr.ReadLine();

					// Only the first line picks the site: two fixed keywords choose development
					// and two choose staging.
					if(defaultSiteStr == "msa" || defaultSiteStr == "development") {
							
						defaultSite = DefaultSite.development;
						Debug.LogWarning("Using development site");
						
					} else if(defaultSiteStr == "mailer" || defaultSiteStr == "staging") {
							
						defaultSite = DefaultSite.staging;
						Debug.LogWarning("Using staging site");
						
					} else {
							
						// Any other first line is taken as the service URL and the second line as
						// the assets URL; a missing second line leaves the assets URL null.
						customServiceURL  = defaultSiteStr;
						customAssestsURL  = sr.ReadLine();
						defaultSite = DefaultSite.custom;
	
						Debug.LogWarning("customServiceURL: " + customServiceURL);
						Debug.LogWarning("customAssestsURL: " + customAssestsURL);
						
					}
						
					// The reader is not closed separately; closing the underlying stream ends the
					// read.
					fs.Close();
						
				}

			}
			catch(System.Exception e) {
				// Any read or parse error is logged and Awake continues with the inspector's
				// defaultSite.
				Debug.LogError("Exception trying to read request.custom: " + e);
			}		
		}
		
		// Set the default site
		switch(defaultSite) {
			case DefaultSite.development:
				// Only the development site also sets the image and map asset URLs; every other
				// case leaves them empty.
				ServiceURL = "http://dev.gamesite.example:8080/api/json/v1";
				assetsUrl = "http://dev.gamesite.example:8080/asset/stream";
				imageAssetsUrl = "http://dev.gamesite.example:9000/image";
				mapAssetsUrl = "http://dev.gamesite.example:9000/map";
			break;
		case DefaultSite.staging:
				ServiceURL = "http://staging.gamesite.example/api/json/v1";
				assetsUrl = "http://staging.gamesite.example/game/asset/stream";
			break;
		
		case DefaultSite.production:
				ServiceURL = "http://www.gamesite.example/api/json/v1";
				assetsUrl = "http://www.gamesite.example/game/asset/stream";
			break;
			
		case DefaultSite.norvezoImac:
				ServiceURL = "http://192.168.1.118:80/game/api/json/v1";
				assetsUrl = "http://192.168.1.118:80/game/asset/stream";
			break;
			
		case DefaultSite.norvezoMacbook:
				ServiceURL = "http://192.168.1.121:8080/game/api/json/v1";
				assetsUrl = "http://192.168.1.121:8080/game/asset/stream";
			break;
			
		case DefaultSite.fennotroPC:
				ServiceURL = "http://192.168.1.100/api/json/v1";
				assetsUrl = "http://192.168.1.100/asset/stream";
			break;
			
		// The custom case copies the inspector or request.txt values, so an empty inspector field
		// gives an empty service URL.
		case DefaultSite.custom:
				ServiceURL = customServiceURL;
				assetsUrl = customAssestsURL;
			break;
		}
	}
	
	public static Request Instance { get { return instance; }}


	// -------------------------------
	// Properties

	public static string SecurityToken {
		// Of these accessors, only SecurityToken tolerates a missing instance and returns an empty
		// string; BetaKey, SessionToken and the URL properties all assume Awake has already run.
		get { return instance ? instance.securityToken : string.Empty; }
		set {
			DebugEx.Log("securityToken set");
			if(instance)
				instance.securityToken = value;
			else DebugEx.LogError("Request instance is null");
			// InitializeEncryption runs on every assignment, even when no instance exists, so
			// setting a new token always rebuilds the cipher from it.
			InitializeEncryption();
		}
	}
	public static string BetaKey {
		get { return instance.betaKey; }
		set {
			DebugEx.Log("betaKey set");
			instance.betaKey = value;
		}
	}

	public static string SessionToken {
		get { return instance.sessionToken; }
		set { instance.sessionToken = value; }
	}
	
	/// <summary>
	/// A session counts as created only when the token is neither null nor empty and
	/// Game.profileUpdated is true; the keep-alive loop waits on this.
	/// </summary>
	public static bool IsSessionCreated {
		get { return SessionToken != null && SessionToken != string.Empty && Game.profileUpdated; }
	}

	public static string ServiceURL {
		get { return instance.serviceUrl; }
		set {
			DebugEx.Log("Request.ServiceURL=" + value);
			instance.serviceUrl = value;
		}
	}
	public static string AssetsURL {
		get { return instance.assetsUrl; }
		set {
			DebugEx.Log("assetsUrl=" + value);
			instance.assetsUrl = value;
		}
	}
	public static string ImageAssetsURL {
		get { return instance.imageAssetsUrl; }
		set {
			DebugEx.Log("imageAssetsUrl=" + value);
			instance.imageAssetsUrl = value;
		}
	}
	public static string MapAssetsURL {
		get { return instance.mapAssetsUrl; }
		set {
			DebugEx.Log("mapAssetsUrl=" + value);
			instance.mapAssetsUrl = value;
		}
	}
	public static string AvatarAssetsURL {
		get { return instance.avatarAssetsUrl; }
		set {
			DebugEx.Log("avatarAssetsUrl=" + value);
			instance.avatarAssetsUrl = value;
		}
	}
	public static string MailboxURL {
		get { return instance.mailboxUrl; }
		set {
			DebugEx.Log("mailboxUrl=" + value);
			instance.mailboxUrl = value;
		}
	}
	public static string FriendsURL {
		get { return instance.friendsUrl; }
		set {
			DebugEx.Log("friendsUrl=" + value);
			instance.friendsUrl = value;
		}
	}
	
	// -------------------------------
	// Encryption

	public static void InitializeEncryption() {
		// Reads the token through instance, so Awake must have run before the token is set.
		DebugEx.Log("InitializeEncryption");
		// With an empty token, no cipher is built and aes keeps whatever value it had before.
		if(!string.IsNullOrEmpty(instance.securityToken)) {
			try {
				// If the AES constructor throws, the error is logged and aes is left as it was, so
				// EncryptBody and DecryptBody keep using the previous cipher or none.
				aes = new Atmo.AES(GetPassKey());
			}
			catch(Exception e) {
				DebugEx.LogError("InitializeEncryption on new AES: " + e);
			}
		}
		else {
			DebugEx.Log("Request Encryption Initialization failed: invalid token");
		}
	}
	/// <summary>
	/// Builds the AES key by XORing the constant's bytes with 16 salt bytes taken from the "s="
	/// pair of the comma-separated token. Example: token "u=7,s=abc" gives salt "abc" padded to
	/// "abc0123456789ABC", and byte 0 of the key becomes the first key byte XOR the byte for 'a'.
	/// </summary>
	private static byte[] GetPassKey() {
		
		byte [] passkey = System.Text.Encoding.UTF8.GetBytes(PASS_KEY); 
		
		// The token is treated as comma-separated key=value pairs; no other separator is
		// recognised.
		string [] arr_pairs = instance.securityToken.Split( new char[]{','} );
		byte [] saltkey = null;
		
		for(int i=0; i<arr_pairs.Length; i++) {
			
			// A pair matches when "s=" appears anywhere in it, and its value is everything after
			// the first two characters; if several pairs match, the last one wins.
			if(arr_pairs[i].Contains("s=")) {
				
				string saltPairValue = arr_pairs[i].Substring(2);
				// Short values are padded with the hex-digit sequence before being cut to exactly
				// 16 characters, so a salt of any length yields 16 characters.
				if(saltPairValue.Length<16) saltPairValue += "0123456789ABCDEF";
				saltkey = System.Text.Encoding.UTF8.GetBytes(saltPairValue.Substring(0, 16));
			}
		}
		
		// With no salt pair in the token, the bare padding sequence becomes the salt, so the key
		// still has 16 mixed bytes.
		if(saltkey==null) saltkey = System.Text.Encoding.UTF8.GetBytes("0123456789ABCDEF");
		
		// Only the first 16 bytes are mixed; both arrays must hold at least 16 bytes or the
		// indexing throws.
		for(int i=0; i<16; i++) {
			
			passkey[i] = (byte)((passkey[i] & 0xFF) ^ (saltkey[i] & 0xFF));
		}
		
		return passkey;
	}
	
		
	/// <summary>
	/// Serializes the table to JSON and then ciphers it, so the server must decrypt before parsing;
	/// this relies on InitializeEncryption having set Aes.
	/// </summary>
	public static string EncryptBody(Hashtable body)	{
		return Aes.Cipher(JSON.JsonEncode(body));
	}

	/// <summary>
	/// The reverse of EncryptBody: decipher first, then parse; the cast assumes the decrypted JSON
	/// is an object, not an array or scalar.
	/// </summary>
	public static Hashtable DecryptBody(string encBody) {
		return (Hashtable)JSON.JsonDecode(Aes.InvCipher(encBody));
	}

	// -------------------------------
	// Requests


	public static void GetPing( RequestPingCallback success_cb, RequestCallback error_cb) {
		
		Coroutiner.Start
			(new PingRequest(success_cb, error_cb));
	}

	public static void GetGameContext( RequestCallback success_cb, RequestCallback error_cb ) {

		Coroutiner.Start
			(new ContextRequest(success_cb, error_cb));
	}

	/// <summary>
	/// The Login method. This will do the login request to the server
	/// </summary>
	/// <param name="username">Username.</param>
	/// <param name="password">Password.</param>
	/// <param name="rememberMe">If set to <c>true</c> remember me.</param>
	/// <param name="success_cb">Success_cb callback.</param>
	/// <param name="error_cb">Error callback.</param>
	public static void GetLogin( string username, string password, bool rememberMe, RequestCallback success_cb, RequestCallback error_cb) {

		// Login is the one request that refuses to start before Awake, logging instead of
		// throwing.
		if(instance==null) {
			DebugEx.LogError("Trying to login, but Request was not awakened yet!");
			return;
		}
		
		Coroutiner.Start
			(new LoginRequest(username, password, rememberMe, success_cb, error_cb));
	}

	public static void GetPlayerInfo( long id, PlayerInfo player, RequestParamCallback success_cb, RequestCallback error_cb ) {

		// Like many methods below, an id of zero or less starts no request and gives no callback,
		// so the caller hears nothing back.
		if(id>0)
			Coroutiner.Start
			(new PlayerRequest(id, player, success_cb, error_cb));
	}

	public static void UpdatePlayerInfo( PlayerInfo player, RequestCallback success_cb, RequestCallback error_cb ) {
		
		Coroutiner.Start
			(new UpdatePlayerRequest(player, success_cb, error_cb));
	}

	public static void GetPlayerClubStatus(  PlayerInfo player, RequestCallback success_cb, RequestCallback error_cb ) {

		if(player.id>0)
			Coroutiner.Start
			(new ClubMemberRequest(player, success_cb, error_cb));
	}
	
	public static void GetPlayerBadgeStats(  PlayerInfo player, RequestCallback success_cb, RequestCallback error_cb ) {

		if(player.id>0)
			Coroutiner.Start
			(new BadgesRequest(player, success_cb, error_cb));
	}

	public static void GetPlayerFriends(long uid, List<long> friends, FriendsFilterInfo filter, 
		RequestCallback success_cb, RequestCallback error_cb) {
		
		// Unlike most id checks here, this one accepts a uid of 0.
		if(uid>=0)
			Coroutiner.Start
				(new FriendsRequest(uid, friends, filter, success_cb, error_cb));
	}
	
	public static void AddPlayerFriend(long uid, long friendId, RequestCallback success_cb, RequestCallback error_cb) {
		
		if(uid>0 && friendId>0)
			Coroutiner.Start
				(new ModifyFriendRequest(ModifyFriendRequest.ModifyFriendAction.addFriend, 
					uid, friendId, success_cb, error_cb));
	}
	
	public static void RemovePlayerFriend(long uid, long friendId, RequestCallback success_cb, RequestCallback error_cb) {
		
		if(uid>0 && friendId>0)
			Coroutiner.Start
				(new ModifyFriendRequest(ModifyFriendRequest.ModifyFriendAction.removeFriend, 
					uid, friendId, success_cb, error_cb));
	}

	public static void GetPlayerMailbox(long uid, List<MessageInfo> mails, MessageFilterInfo filter, 
		RequestCallback success_cb, RequestCallback error_cb) {
		
		if(uid>0)
			Coroutiner.Start
				(new MailboxRequest(uid, mails, filter, success_cb, error_cb));

	}

	public static void UploadAvatarImage(long uid, Texture2D image, RequestCallback success_cb, RequestCallback error_cb) {

		Coroutiner.Start
				(new UploadAvatarRequest(uid, image, success_cb, error_cb));
	}

	public static void GetAvatarImage(long uid, AvatarInfo avatar) {
		
		if(uid>0)
			Coroutiner.Start
				(new AvatarRequest(uid, avatar));			
	}

	public static void UploadMap(MapInfo map, Stream mapStream, RequestCallback success_cb, RequestCallback error_cb) {
		
		Coroutiner.Start
			(new UploadMapRequest(map, mapStream, success_cb, error_cb));
	}
	
	public static void UpdateMapPlaycount(MapInfo map) {
		
		if(map.id>0) {
			Coroutiner.Start
				(new UpdateMapPlayCountRequest(map));
		}
	}

	public static void GetSessionsList( SessionsFilterInfo filter, RequestCallback success_cb, RequestCallback error_cb ) {
		
		Coroutiner.Start
			(new SessionListRequest(filter, success_cb, error_cb));
	}

	public static void CreateSession( SessionInfo session, RequestCallback success_cb, RequestCallback error_cb ) {
		
		// Only one session creation may be in flight at a time, tracked by CreateSessionRequest's
		// static counter; a second call fails at once through error_cb without contacting the
		// server.
		if(IsCreatingSession) {
			DebugEx.LogError("Already creating a session. Please wait.");
			if(error_cb != null) {
				error_cb();
			}
			return;
		}
		Coroutiner.Start
			(new CreateSessionRequest(session, success_cb, error_cb));
	}
	
	public static bool IsCreatingSession {
		get { return CreateSessionRequest.CurrentCreatingSessionCount > 0; }
	}
	
	public static void UpdateSession( SessionInfo session, RequestCallback success_cb, RequestCallback error_cb ) {
		
		Coroutiner.Start
			(new UpdateSessionRequest(session, success_cb, error_cb));
	}
	
	public static void CancelCreateUpdateSession() {
	}

	public static void SearchMaps( List<MapInfo> maps, BaseLevelFilter filter, RequestCallback success_cb, RequestCallback error_cb ) {
        // In offline mode the map queries return at once without calling either callback.
        if (Game.OfflineMode) return;
        Coroutiner.Start
			(new SearchMapsRequest(maps, filter, success_cb, error_cb));
	}

	public static void GetMap( long id, MapInfo map, RequestCallback success_cb = null, RequestCallback error_cb = null ) {
        if (Game.OfflineMode) return;
        Coroutiner.Start
			(new MapRequest(id, map, success_cb, error_cb));
	}

	public static void GetMapList(List<MapInfo> maps, BaseLevelFilter filter, RequestCallback success_cb, RequestCallback error_cb ) {
        if (Game.OfflineMode) return;
        Coroutiner.Start
			(new MapListRequest(maps, filter, success_cb, error_cb));
	}

	// note: the maps' screenshots are downloaded separately
	public static void GetMapScreenshot(MapInfo map) {
		if (Game.OfflineMode) return;
		// A positive screenshot id starts a download; otherwise a map with a real id gets the
		// placeholder images at once, and a map with neither id is left untouched.
		if(map.screenshotId > 0) {
			Coroutiner.Start
				(new MapScreenshotRequest(map));
		} else if (map.id > 0) {
			// no screenshot for this map -> assign screenshot not found image
			DebugEx.LogWarning("NOT SCREENSHOT");
			map.ImageOverview = Interface.ScreenshotNotFoundBig;
			map.ImageSmall = Interface.ScreenshotNotFoundSmall;
		}
	}

	/// <summary>
	/// Matches the MeasureCallback signature, so MeasureResponse can report back; it stores the
	/// measured total time on the MapInfo passed as the container.
	/// </summary>
	void OnMeasureScreenshotTimeEnded(float total, object container){
		if (container != null) {
			MapInfo map = container as MapInfo;
			map.downloadTime = total;
		}
	}

	public static void GetMapRating(long mapId, RatingInfo info) {
		if(mapId>0) {
			// Both rating kinds are requested at the same time into the same RatingInfo, and no
			// callback reports when they finish.
			Coroutiner.Start
				(new MapRatingRequest(mapId, info, RatingThingType.LevelStar));
			Coroutiner.Start
				(new MapRatingRequest(mapId, info, RatingThingType.LevelDifficulty));

		}
	}
	
	public static void GetMapUserRating(
		long uid, long mapId, RatingInfo info,
		RequestCallback success_cb,
		RequestCallback error_cb) {

		// Both requests report through the shared static callbacks below, so a second call made
		// before the first pair finishes resets the counter and replaces the caller's callbacks.
		if(uid>0 && mapId>0) {
			onRatingSucceed = success_cb;
			onRatingFailed = error_cb;
			// The counter restarts here so that EvaluateRatingRequestResult fires exactly when
			// both replies of this pair have arrived.
			ratingRequestsCount = 0;

			Coroutiner.Start
				(new MapUserRatingRequest(uid, mapId, info, 
					RatingThingType.LevelStar, 
					OnStarRatingSucceed,
					OnStarRatingFailed)
				);
			Coroutiner.Start
				(new MapUserRatingRequest(uid, mapId, info, 
					RatingThingType.LevelDifficulty,
					OnDifficultyRatingSucceed,
					OnDifficultyRatingFailed)
				);
		}
	}
	
	/// <summary>
	/// Shared state for GetMapUserRating: the number of replies received, the caller's final
	/// callbacks, and the outcome of each rating kind.
	/// </summary>
	private static int ratingRequestsCount = 0;
	private static RequestCallback onRatingSucceed;
	private static RequestCallback onRatingFailed;
	
	private static bool starSucceed = false;
	private static bool difficultySucceed = false;

	/// <summary>
	/// Acts only on the second reply and reports success only if both kinds succeeded. Example:
	/// star succeeds (count 1, no call), then difficulty fails (count 2), so onRatingFailed runs
	/// once.
	/// </summary>
	private static void EvaluateRatingRequestResult() {
		if(ratingRequestsCount == 2) {
			if(starSucceed && difficultySucceed) {
				onRatingSucceed();
			} else {
				onRatingFailed();
			}
		}
	}
	
	/// <summary>
	/// Each of these four handlers records its outcome before evaluating, so the flag is already
	/// set when the count reaches two.
	/// </summary>
	private static void OnStarRatingSucceed() {
		ratingRequestsCount++;
		starSucceed = true;
		EvaluateRatingRequestResult();
	}

	private static void OnStarRatingFailed() {
		ratingRequestsCount++;
		starSucceed = false;
		EvaluateRatingRequestResult();
	}
	
	private static void OnDifficultyRatingSucceed() {
		ratingRequestsCount++;
		difficultySucceed = true;
		EvaluateRatingRequestResult();
	}
	
	private static void OnDifficultyRatingFailed() {
		ratingRequestsCount++;
		difficultySucceed = false;
		EvaluateRatingRequestResult();
	}

	// MAP SESSIONS

	public static void GetMapSession(PlayerInfo player, MapInfo map, MapSessionInfo session, 
			RequestParamCallback success_cb, RequestParamCallback error_cb) {
		
		Coroutiner.Start
			(new MapSessionRequest(player, map, session, success_cb, error_cb));

	}
	
	public static void GetMapSessionsBatch(List<MapInfo> maps, List<MapSessionInfo> sessions,
			RequestParamCallback success_cb, RequestParamCallback error_cb) {

		// An empty map list only logs and calls neither callback.
		if(maps.Count>0) {
			Coroutiner.Start
				(new MapSessionBatchRequest(maps, sessions, success_cb, error_cb));
		}
		else {
			DebugEx.Log("GetMapSessionsBatch: empty map list");
		}
	}

	/// <summary>
	/// This overload forwards false for disallowedPerk.
	/// </summary>
	public static void UpdateMapSession(MapSessionInfo session, RequestCallback success_cb, RequestCallback error_cb) {
		Coroutiner.Start
			(new UpdateMapSessionRequest(session, false, success_cb, error_cb));
	}
	
	public static void UpdateMapSession(MapSessionInfo session, bool disallowedPerk, RequestCallback success_cb, RequestCallback error_cb) {
		Coroutiner.Start
			(new UpdateMapSessionRequest(session, disallowedPerk, success_cb, error_cb));
	}	
	
	public static void FindMapSessions(PlayerInfo player, string status, List<MapSessionInfo> sessions, RequestCallback success_cb, RequestCallback error_cb) {

		Coroutiner.Start
			(new FindMapSessionRequest(player, status, sessions, success_cb, error_cb));
	}

	public static void AddMapRating(long mapId, RatingInfo info) {

		// Unverified users are blocked here, before any request starts, and no caller is notified.
		if(!User.LocalPlayerInfo.IsVerified) {
			DebugEx.LogError("Only verified users can vote maps");
			return;
		}

		// A rating of zero or less means that kind was not chosen, so zero, one or two requests
		// may start.
		if(info.starRating > 0) {
			Coroutiner.Start
				(new AddMapRatingRequest(mapId, info, RatingThingType.LevelStar));
		}
		
		if(info.difficultyRating > 0) {
			Coroutiner.Start
				(new AddMapRatingRequest(mapId, info, RatingThingType.LevelDifficulty));
		}
	}
	
	public static void DeleteMap(MapInfo map, RequestCallback success_cb, RequestCallback error_cb) {

		// Accepts id 0 as well, unlike the update and report checks.
		if(map.id>=0) {

			Coroutiner.Start
				(new DeleteMapRequest(map, success_cb, error_cb));
		}
	}
	
	public static void ReportMap(MapInfo map, PlayerInfo player, RequestCallback success_cb, RequestParamCallback error_cb) {

		// Both ids must be positive to report; the warnings below name only ids that are exactly
		// 0, so negative ids are skipped without a log entry.
		if(map.id>0 && player.id>0) {
			Coroutiner.Start
				(new ReportMapRequest(map, player, success_cb, error_cb));
		} else {
			if(map.id==0) DebugEx.LogWarning("Report Map: the given map id is 0");
			if(player.id==0) DebugEx.LogWarning("Report Map: the given user id is 0");
		}
	}
	
    public static void GetMapLeaderBoard( long cid, LeaderboardFilterInfo filter, List<RecordInfo> records, RequestCallback success_cb, RequestCallback error_cb ) {
		if(cid>0) {
			Coroutiner.Start
				(new LeaderboardRequest(cid, filter, records, success_cb, error_cb));

		}
    }
    public static void PostToMapLeaderBoard( RecordInfo newScore, MapInfo mapInfo, RequestCallback success_cb, RequestCallback error_cb) {
        // A score of 0 is accepted; only a negative score or a non-positive user id is rejected,
        // and that only logs.
        if (newScore.userId>0 && newScore.score>=0) {
            Coroutiner.Start
                (new AddLeaderboardRequest(newScore, mapInfo, success_cb, error_cb));
        } else {
            DebugEx.Log("PostToMapLeaderboard error: invalid values. User: "+newScore.userId+", Score: "+newScore.score);
        }
    }
    public static void DeleteMapLeaderBoard( MapInfo map, RequestCallback success_cb, RequestCallback error_cb ) {
		if(map.id>0) {
			Coroutiner.Start
				(new DeleteLeaderboardRequest(map, success_cb, error_cb));
		}
    }
	
	public static void GetMapDataAndLoadLocal(MapInfo mapInfo, 
		                                  RequestParamCallback success_cb,
		                                  RequestCallback error_cb,
		                                  RequestCallback cancel_cb) {
		Coroutiner.Start(
			new MapDataRequest(mapInfo, success_cb, error_cb, cancel_cb));
	}

	public static void CancelMapDataRequest() {
		// Stops the map-data coroutine by passing the full type name of MapDataRequest to
		// Coroutiner.StopExclusive.
		Coroutiner.StopExclusive(typeof(MapDataRequest).ToString());
	}

	public static void PostMapComment( MapInfo map, string post, RequestCallback success_cb, RequestCallback error_cb ) {
        // Skips an empty post or a map without a positive id, calling neither callback.
        if (map.id>0 && post!=string.Empty) {
			Coroutiner.Start
				(new AddMapCommentRequest(map, post, success_cb, error_cb));
		}
	}
	
	public static void GetMapComments( MapInfo map, List<MessageInfo> comments, MessageFilterInfo filter, RequestCallback success_cb, RequestCallback error_cb ) {
        if (map.id>=0) {
			Coroutiner.Start
				(new MapCommentsRequest(map, comments, filter, success_cb, error_cb));
		}
	}

	public static void DeleteMapComment( MapInfo map, MessageInfo msg, RequestCallback success_cb, RequestCallback error_cb ) {
        if (map.id>=0) {
			Coroutiner.Start
				(new DeleteMapCommentRequest(map, msg, success_cb, error_cb));
		}
	}

	// Presence

	public static void GetPresence( PresenceInfo info, RequestCallback success_cb, RequestCallback error_cb ) {
		
		Coroutiner.Start
			(new PresenceRequest(info, success_cb, error_cb));
	}

	public static void UpdatePresence() {
		
		if(Net.LoggedIn) {
			Coroutiner.Start
				(new UpdatePresenceRequest(null, null));
		}
	}

	// -------------------------------
	// Keep Alive
	public static void KeepAlive() {
		
		// keepingAlive is never cleared in this class, so only the first call starts the loop, and
		// it runs for the object's lifetime.
		if(!instance.keepingAlive) {
			instance.keepingAlive = true;
			instance.StartCoroutine(instance.request_keep_alive());
		}
	}

	/// <summary>
	/// Waits frame by frame until a session exists, then refreshes the logged-in profile and waits
	/// KEEP_ALIVE_INTERVAL seconds of real time before checking again.
	/// </summary>
	private IEnumerator request_keep_alive() {
		while(true) {

			// Checked again on every pass, so if the session is lost the loop goes back to waiting
			// one frame at a time.
			if(IsSessionCreated) {
				User.GetProfile(Net.LoginId, true);
				// Example: a refresh at 100.0 s of real time sets end to 190.0, and the next
				// refresh happens on the first pass after that.
				float end = Time.realtimeSinceStartup + KEEP_ALIVE_INTERVAL;
				while(Time.realtimeSinceStartup < end)
					yield return new WaitForEndOfFrame();
			}
			else {
				yield return new WaitForEndOfFrame();
			}
		}
	}

	// -------------------------------
	// Items and Offers

	public static void GetItems(RequestCallback success_cb, RequestCallback error_cb) {
		
		Coroutiner.Start
			(new ItemsRequest(success_cb, error_cb));
	}

	public static void GetItemSets(RequestCallback success_cb, RequestCallback error_cb) {
		
		Coroutiner.Start
			(new ItemSetsRequest(success_cb, error_cb));
	}

	public static void GetPlayerItems(PlayerInfo player, RequestCallback success_cb, RequestCallback error_cb) {
		
		Coroutiner.Start
			(new PlayerItemsRequest(player, success_cb, error_cb));
	}

	public static void UpdatePlayerItems(PlayerInfo player, RequestCallback success_cb, RequestCallback error_cb) {
		
		Coroutiner.Start
			(new UpdatePlayerItemsRequest(player, success_cb, error_cb));
	}

	public static void GetPlayerMultiplierItems(PlayerInfo player, RequestCallback success_cb, RequestCallback error_cb) {
		
		Coroutiner.Start
			(new MultiplierItemsRequest(player, success_cb, error_cb));
	}

	public static void GetMarketPlaceOffers(RequestCallback success_cb, RequestCallback error_cb) {
		
		Coroutiner.Start
			(new OffersRequest(success_cb, error_cb));
	}

	public static void GetValue( OffersRequest offerRequest, OfferInfo offer, RequestCallback success_cb, RequestCallback error_cb ) {

		// Starts up to two requests, one per positive value id, and both share the same callbacks,
		// so the caller may be called twice.
		if(offer.sellValueId>0)
			Coroutiner.Start
			(new ValueRequest(offerRequest, offer, ItemValueType.SellValue, success_cb, error_cb));
		
		if(offer.buyValueId>0)
			Coroutiner.Start
			(new ValueRequest(offerRequest, offer, ItemValueType.BuyValue, success_cb, error_cb));
	}

	public static void PurchaseOffers( long[] itemOffersId, RequestCallback success_cb, RequestCallback error_cb ) {
		
		Coroutiner.Start
			(new PurchaseRequest(itemOffersId, success_cb, error_cb));
	}

	public static void PurchaseSubscription( int amount, RequestCallback success_cb, RequestCallback error_cb ) {
		
		Coroutiner.Start
			(new PurchaseSubscriptionRequest(amount, success_cb, error_cb));
	}

	public static void GetPlayerAccounts(PlayerInfo player, RequestCallback success_cb = null, RequestCallback error_cb = null) {
		
		Coroutiner.Start
			(new AccountsRequest(player, success_cb, error_cb));
	}

	// -------------------------------
	// Events

	public static void PostEventGuestPlayLevel(long sid) {
		// Guest events are posted only in guest mode, and PostEvent drops them too unless
		// LiveLogin is on.
		if(Game.GuestMode) {
			Hashtable table = new Hashtable();
			table.Add("uid",	2);				// guests have profile id 2
			table.Add("type",	"guestPlay");
			table.Add("v1",		string.Empty);
			table.Add("v2",		string.Empty);
			table.Add("v3",		sid);
			PostEvent(table);
		}
	}

	public static void PostEventGuestDesign() {
		if(Game.GuestMode) {
			Hashtable table = new Hashtable();
			table.Add("uid",	2);				// guests have profile id 2
			table.Add("type",	"guestPlay");	// not a typo, we're griding the groomers (it will not be registered as guestData)
			table.Add("v1",		string.Empty);
			table.Add("v2",		string.Empty);
			table.Add("v3",		0);
			PostEvent(table);
		}
	}

	public static void PostEventFirstLogin() {
		
		// The PlayerPrefs flag is written before posting, so the event is attempted once per
		// install even if the post later fails.
		if(Game.IsStandAlone && Net.LoggedIn && !PlayerPrefsEx.HasKey("firstInstallAndLogin")) {
			
			PlayerPrefsEx.SetInt("firstInstallAndLogin", 1);
			
			Hashtable table = new Hashtable();
			table.Add("uid",	Net.LoginId);
			table.Add("type",	"firstInstallAndLogin");
			table.Add("v1",		string.Empty);
			table.Add("v2",		string.Empty);
			table.Add("v3",		0);
			PostEvent(table);
		}
	}
	
	public static void PostEvent(Hashtable eventTable) {

		// Events are dropped silently when LiveLogin is off, with no warning, unlike NewWWW.
		if(!Game.LiveLogin)
			return;

		if(instance==null) {
			DebugEx.LogError("Request instance is null in PostEvent");
			return;
		}
		
		Coroutiner.Start
			(new PostEventRequest(eventTable, null, null));
	}

	// -------------------------------
	// Profanity List

	public static void GetProfanityList() {
		
		Coroutiner.Start
			(new ProfanitiesRequest(null, null));
	}

	// -------------------------------
	// Player Profile

	public static void GetProfile(ProfileInfo profile) {
		GetProfile(profile, null, null);
	}

	public static void GetProfile(ProfileInfo profile, RequestCallback success_cb, RequestCallback error_cb) {
		
		// A profile without a positive player id only logs a warning and calls neither callback.
		if(profile.playerInfo.id>0) {
			
			Coroutiner.Start
				(new ProfileRequest(profile, success_cb, error_cb));
		}
		else {
			DebugEx.LogWarning("Get Profile: Invalid User Id");
		}
	}

	public static void UpdatePlayerProfile(ProfileInfo profileInfo, RequestCallback success_cb, RequestCallback error_cb) {
		Coroutiner.Start
				(new UpdateProfileRequest(profileInfo, success_cb, error_cb));
	}

	public static void GetPlayerIp() {

		Coroutiner.Start
			(new LocalIpRequest(null, null));
	}

	// Red Carpet

	public static void GetRedCarpet(ProfileInfo profileInfo, RequestCallback success_cb, RequestCallback error_cb) {
		Coroutiner.Start(new GetRedCarpetRequest(profileInfo, success_cb, error_cb));
	}
	
	public static void SetRedCarpetDone(ProfileInfo profileInfo, RequestCallback success_cb, RequestCallback error_cb) {
		Coroutiner.Start(new SetRedCarpetRequest(profileInfo, success_cb, error_cb));
	}
	
	public static void GetLoadingTip(TipInfo tip, RequestCallback success_cb, RequestCallback error_cb)
	{
        if (!Game.OfflineMode)
        {
            Coroutiner.Start(new LoadingTipRequest(tip, success_cb, error_cb));
        }
	}

	public static void RegisterNewUser(string username, string password, string email, RequestCallback success_cb, RequestCallback error_cb)
	{
		Coroutiner.Start(new RegisterUserRequest(username, password, email, success_cb, error_cb));
	}

	public static void ChangeUsername(PlayerInfo player, string username, RequestCallback success_cb, RequestCallback error_cb) {
		Coroutiner.Start (new ChangeUserNameRequest (player, username, success_cb, error_cb));
	}
	
	public static void GetMapConfig(MapInfo map, RequestCallback success_cb, RequestCallback error_cb) {
		Coroutiner.Start(new MapConfigRequest(map, success_cb, error_cb));
	}
	
	public static void UpdateMapConfig(MapInfo map, RequestCallback success_cb, RequestCallback error_cb) {
		Coroutiner.Start(new SetMapConfigRequest(map, success_cb, error_cb));
	}

	// Tags
	public static void GetLevelTags(MapInfo mapInfo, List<string> tags, RequestCallback success_cb, RequestCallback error_cb) {
		Coroutiner.Start(new GetMapTagsRequest(mapInfo, tags, success_cb, error_cb));
	}

	public static void SetLevelTags(MapInfo mapInfo, string newTags, List<string> tags, RequestCallback success_cb = null, RequestCallback error_cb = null) {
		// Null or empty tag text starts no request.
		if(!string.IsNullOrEmpty(newTags)) {
			Coroutiner.Start(new SetMapTagsRequest(mapInfo, newTags, tags, success_cb, error_cb));
		}
	}

	// Quick Stats

	public static void GetPlayerQuickStats(PlayerInfo playerInfo, RequestCallback success_cb, RequestCallback error_cb) {
		Coroutiner.Start(new GetPlayerQuickStatsRequest(playerInfo, success_cb, error_cb));
	}

	// -------------------------------
	// UTIL

	// generic function to show lite error messages
	public static void ShowRequestError(string req, bool goToMainMenu = false) {
		// goToMainMenu does not affect the result; every call shows the same light error message.
		Interface.ShowErrorLite(req);
	}

	// -------------------------------
	// STATIC

	static IEnumerator MeasureResponse(WWW www, string label, MeasureCallback measure_cb, object container) {
		
		// A null WWW ends the coroutine at once, so measure_cb is not called.
		if(www==null) yield break;
		
		float startTime = Time.realtimeSinceStartup;
		
		// Waiting until progress first rises above zero marks when the first response bytes
		// arrived.
		while(www.progress<=0) {
			yield return new WaitForEndOfFrame();
		}
		
		// endTime records only the first-progress moment; the logged response time is endTime
		// minus startTime.
		float endTime = Time.realtimeSinceStartup;
			
		while(!www.isDone) {
			yield return new WaitForEndOfFrame();
		}
		
		// Total time runs from the start of measuring to completion. Example: start 10.0 s, first
		// progress at 10.3 s, done at 11.5 s gives a response time of 0.3 s and a total of 1.5 s,
		// and the total is what measure_cb receives.
		float totalTime = Time.realtimeSinceStartup - startTime;
		
		if(measure_cb!=null)
			measure_cb(totalTime, container);

		DebugEx.LogVerbose("* "+label+" RESPONSE TIME: " + (endTime-startTime) + ", TOTAL DOWNLOAD TIME: " + totalTime);
	}
}
