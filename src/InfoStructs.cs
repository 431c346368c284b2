using System;
using System.Reflection;

using UnityEngine;

/// <summary>
/// Stores request info of a request that has been handled.
/// </summary>
public class RequestInfo
{
}

/// <summary>
/// Stores meta-data about a map or level.
/// </summary>
public class MapInfo
{
  // Required members
  public string name              = string.Empty;
  public long   id                = 0;
  public bool   isOld             = false;
  public long   designerId        = 0;
  public string designerName      = string.Empty;
  public MapEditMode editMode     = MapEditMode.JustMe;
  public long   dataId            = 0;
  public long   nextLevelId       = 0;
  public long   configId          = 0;
  public long   screenshotId      = 0;
  public int    playCount         = 0;
  public int    version           = 0;
  public bool   isDraft           = false;

  /// <summary>
  /// A new instance is made for each map, so the counters are not shared unless the copy
  /// constructor is used.
  /// </summary>
  public MapStatsInfo stats       = new MapStatsInfo();

  // Optional includes
  public string   description;
  /// <summary>
  /// A null value means no rating has been loaded. Reset returns the field to null.
  /// </summary>
  public RatingInfo rating           = null;
  public MapConfigInfo configInfo    = new MapConfigInfo();
  public bool   screenshotDisabled   = false;
  public float  downloadTime         = 0.0f;
  private Texture2D imageOverview    = null;
  private Texture2D imageSmall       = null;

  /// <summary>
  /// Reset is not called here. Fields not passed in keep their initializer values, and the textures
  /// are stored without going through the destroying setters.
  /// </summary>
  public MapInfo( int p_id, int p_designerId, string p_description, Texture2D p_small, Texture2D p_big )
  {
    id          = p_id;
    designerId  = p_designerId;
    description = p_description;
    imageSmall  = p_small;
    imageOverview      = p_big;
  }

  /// <summary>
  /// The field initializers already build stats and configInfo. Reset replaces them again, and it
  /// also runs the image setters on the still-null textures, which destroy nothing.
  /// </summary>
  public MapInfo() { Reset(); }
  public MapInfo( string mapName ) { Reset(); name = mapName; }

  /// <summary>
  /// Like the id-based constructor, this relies on the field initializers rather than Reset.
  /// </summary>
  public MapInfo( long id, long assetId )
  {
    this.id = id;
    this.dataId = assetId;
  }

  /// <summary>
  /// This is a shallow copy. configInfo, stats, rating and both textures are shared with the
  /// source. Changes to the shared objects show in both maps. Setting an image property on either
  /// map destroys the texture the other still refers to.
  /// </summary>
  public MapInfo( MapInfo mi )
  {
    id = mi.id;
    configId = mi.configId;
    configInfo = mi.configInfo;
    description = mi.description;
    designerId = mi.designerId;
    designerName = mi.designerName;
    downloadTime = mi.downloadTime;
    editMode = mi.editMode;
    imageOverview = mi.imageOverview;
    imageSmall = mi.imageSmall;
    isDraft = mi.isDraft;
    isOld = mi.isOld;
    name = mi.name;
    nextLevelId = mi.nextLevelId;
    playCount = mi.playCount;
    rating = mi.rating;
    screenshotDisabled = mi.screenshotDisabled;
    screenshotId = mi.screenshotId;
    stats = mi.stats;
    version = mi.version;

    dataId = mi.dataId;
    configInfo = mi.configInfo;
    stats = mi.stats;
  }

    public Texture2D ImageOverview {
        get {
      return imageOverview;
    }

        set {
      // The shared "not found" placeholder is never destroyed because other maps may show the same
      // texture. Any other texture held before is destroyed, so a caller must not still need the
      // old texture after replacing it.
      if( imageOverview != null && imageOverview != Interface.ScreenshotNotFoundBig )
      {
        Texture2DEx.DestroySafely( imageOverview );
      }

      imageOverview = value;
    }
  }

    public Texture2D ImageSmall {
        get {
      return imageSmall;
    }

        set {
      // The same rule as ImageOverview applies, with the small placeholder. Only a texture other
      // than the placeholder is destroyed.
      if( imageSmall != null && imageSmall != Interface.ScreenshotNotFoundSmall )
      {
        Texture2DEx.DestroySafely( imageSmall );
        imageSmall = null;
      }
      imageSmall = value;
    }
  }
 
  /// <summary>
  /// An id of 0 or below means the map has no following level.
  /// </summary>
  public bool HasNextLevel { get { return nextLevelId > 0;} }

  public void Reset()
  {
    // Reset goes through the ImageSmall and ImageOverview properties so that textures already held
    // are destroyed. Assigning the private fields directly would drop the references without
    // releasing them. nextLevelId, playCount, version, isDraft and screenshotDisabled are not
    // touched here and keep their values.
    id             = designerId = dataId = configId = screenshotId = 0;
    description    = name = string.Empty;
    isOld          = false;
    editMode       = MapEditMode.JustMe;
    ImageSmall            = null;
    ImageOverview          = null;
    rating         = null;
    downloadTime   = 0.0f;
    // Fresh stats and config objects are created, not cleared in place, so a copy made with the
    // copy constructor keeps its old data.
    stats          = new MapStatsInfo();
    configInfo     = new MapConfigInfo();
  }
}

/// <summary>
/// This class holds the decoded level settings that correspond to the MapProperty keys.
/// </summary>
public class MapConfigInfo
{
  // Mode availability
  public bool isLOTD;
  public bool canPlaySolo;
  public bool canHostCoop;
  public int  minCoopPlayers;
  public int  maxCoopPlayers;

  // Solo finisher conditions
  public bool findFinishFlag;
  public bool surviveTimeLimit;
  public bool beatScore;
  public bool defeatEnemies;
  public bool defeatBosses;

  // Competitive settings
  public int minCompPlayers;
  public int maxCompPlayers;
  public int defaultCompTime;
  public bool friendLyFireEnabled;

  public bool canHostFreeCombat;
  public bool canHostTeamCombat;
  public bool canHostCTF;
  public bool canHostAtmoBall;

  // Abilities settings
  public AbilitiesOptions.AbilitiesState abilitiesState;
  /// <summary>
  /// This array is not cleared by Reset, so it may still hold ids from an earlier level.
  /// </summary>
  public long[] allowedAbilities;

  // MapItems amount stat
  public int capacityPoints;
  public int mapItemsCount;
  public int enemiesCount;
  public int powerUpsCount;
  public int collectablesCount;
  public int treasuresCount;
  public int ammoCount;
  public int physicItemsCount;
  public int doorsCount;
  public int keysCount;
  public int gravityChangersCount;
  public int movingPlatformsCount;
  public int skyboxesCount;
  public int hazardsCount;
  public int musicItemsCount;

  public string topMapItem;

  /// <summary>
  /// -1 is the initial value. Reset overwrites it with 0.
  /// </summary>
  public int xpReward = -1;

  // Design stats
  public float designTime;
  public float testTime;
  public int editCount;
  public int testCount;
  public int operationCount;
  public int pasteOperationCount;

    public void Reset()
  {
    // Only public fields are found, and only bool, int, long, float and string fields are cleared.
    // abilitiesState and allowedAbilities keep their current values. xpReward ends up at 0, not at
    // its initial -1.
    FieldInfo[] fields = typeof( MapConfigInfo ).GetFields();
    foreach( FieldInfo field in fields )
    {
      if( field.FieldType == typeof( bool ) )
      {
        field.SetValue( this, false );
      }
      else if( field.FieldType == typeof( int ) || field.FieldType == typeof( long ) )
      {
        field.SetValue( this, 0 );
      }
      else if( field.FieldType == typeof( float ) )
      {
        field.SetValue( this, 0f );
      }
      else if( field.FieldType == typeof( string ) )
      {
        field.SetValue( this, string.Empty );
      }
    }
  }
}

/// <summary>
/// Data of player avatars.
/// </summary>
public class AvatarInfo
{
  public Texture2D image;
  public long  assetId     = -1;
  public long  userId      = -1;
  public float lastTimeUsed = 0;

    public void Reset()
  {
    // -1 marks the avatar as unassigned. lastTimeUsed is left unchanged.
    assetId = userId = -1;
    // The texture is released before the reference is dropped, so a reset avatar does not keep it
    // alive.
    if( image != null )
    {
      Texture2DEx.DestroySafely( image );
      image = null;
    }
  }
}

/// <summary>
/// Data of the level or map filter per search query.
/// </summary>
public class MapFilterInfo
{
  // Results
  public int  maxResults;
  public long total;

  // Pages
  public int  currentPage;
  public int  numberOfPages;

  // Filter parameters
  public int    currentDifficulty;
  /// <summary>
  /// The field starts empty rather than null, so it can be read without a null check.
  /// </summary>
  public string searchString =string.Empty;
  public bool   searchScreenshots;
  public bool   includeDrafts = false;
}

/// <summary>
/// Score information used for ingame, filter and leaderboard.
/// </summary>
public class RecordInfo
{
  public long   userId;
  public string userName = string.Empty;
  public int    score;  
}

/// <summary>
/// Message information used for ingame or on chat page.
/// </summary>
public class MessageInfo
{
  public long   id;
  public long   userId;
  public string userName = string.Empty;
  public string message = string.Empty;
}

/// <summary>
/// Filter information used in the message screen.
/// </summary>
public class MessageFilterInfo
{
  // Results
  public int maxResults;

  // Pages
  public int currentPage;
  public int numberOfPages;
  public int totalResults;
}

/// <summary>
/// Test rating information.
/// </summary>
public class RatingInfo
{
  public long  id;
  public float starRating       = 0.0f;
  public float difficultyRating = 0.0f;
}

/// <summary>
/// Filter information used in the leaderboard screen.
/// </summary>
public class LeaderboardFilterInfo
{
  // Results
  public int maxResults;

  // Pages
  public int currentPage;
  public int numberOfPages;
}

/// <summary>
/// Information about map sessions.
/// </summary>
public class MapSessionInfo 
{
  public long     id;
  public long     levelId;
  public long     userId;
  public string   state;
  public GameMode mode;
  public long     lastUpdated;

  public MapSessionInfo()
  {
  }

  /// <summary>
  /// mode and lastUpdated are left at their defaults.
  /// </summary>
  public MapSessionInfo( long id, long levelId, long userId, string state )
  {
    this.id = id;
    this.levelId = levelId;
    this.userId = userId;
    this.state = state;
  }
}

/// <summary>
/// Aggregated information for a single map.
/// </summary>
public class MapStatsInfo
{
  public int soloWon;
  public int soloLost;
  public int soloAbandon;

  public int coopWon;
  public int coopLost;
  public int coopAbandon;

  public int compWon;
  public int compLost;
  public int compAbandon;
}

/// <summary>
/// Filter parameters for quering sessions.
/// </summary>
public class SessionsFilterInfo
{
  // Results
  public int maxResults;

  // Pages
  public int currentPage;
  public int numberOfPages;

  // Filter parameters
  public long   sessionId;
  public long   ownerId;
  public long   levelId;
  public string state   =string.Empty;
}

/// <summary>
/// Contains information about user's presence - which game and level is he playing.
/// </summary>
public class PresenceInfo 
{
  // The uid of the user to whom the presence information belongs.
  public long uid;

  // Url/id of the game of this player.
  public long gameURL;

  // Id of the level/map of the game/session.
  public long levelId;

  // Status of the game/session of this user.
  public string state = string.Empty;
}

/// <summary>
/// Filter parameters for quering friends (in adition to Xp filter).
/// </summary>
public class FriendsFilterInfo 
{
  // Results
  public int maxResults;

  // Pages
  public int currentPage;
  public int numberOfPages;
  public int totalResults;
}

// Users

/// <summary>
/// Stores a user's account data and stats as the server gives them.
/// </summary>
public class PlayerInfo
{
  public long     id;
  public string   name              = string.Empty;
  public DateTime created;
  public int      flags;
  public string   locale            = string.Empty;
  public string   paidBy            = string.Empty;
  public bool     verified;
  public bool     isExternal;
  public bool     isMSAUser;
  public bool     isLoaded;
  public long     xp;
  public int      atmoScore;
  public long     itemInstanceSetId;

  // Stats
  public int      won;
  public int      lost;
  public int      abandoned;
  public DateTime memberSince;
  public long     totalLevelsOwned;
  public long     forumPosts;
  public long     levelComments;
  public long     designTime;

  // Currencies
  public AccountInfo atmoAccount    = new AccountInfo();
  public AccountInfo stratoAccount  = new AccountInfo();

  public bool IsClubMember { get; set; }
  public bool IsVerified { get { return verified; } }
  public long XP { get { return xp; } }

  /// <summary>
  /// The highest level whose XP the player has reached (User.XPNeddedForLevel); 0 below level 1.
  /// </summary>
  public int Level
  {
    get {
      int level = 0;
      while( User.XPNeddedForLevel( level + 1 ) <= xp )
        level++;
      return level;
    }
  }

  /// <summary>
  /// A PlayerInfo tests as true when there is one, like the engine's objects.
  /// </summary>
  public static implicit operator bool( PlayerInfo info )
  {
    return (object)info != null;
  }
}

/// <summary>
/// Stores a user's game profile. The player it belongs to is playerInfo.
/// </summary>
public class ProfileInfo
{
  public PlayerInfo playerInfo;
  public long     id;
  public DateTime created;
  public long     avatarAssetId     = -1;  // negative until the profile is fetched (ImageCache, UploadAvatarRequest wait on it)
  public string   signature         = string.Empty;
  public string   sessionToken      = string.Empty;
  public string   cheatString       = string.Empty;
  public string   activableItems    = string.Empty;
  public bool     redCarpetDone     = false;
  public bool     saInstalled       = false;
  public bool     isDev             = false;
  public bool     isLOTDMaster      = false;
  public bool     isXPMaster        = false;

  public ProfileInfo( PlayerInfo playerInfo )
  {
    this.playerInfo = playerInfo;
  }

  /// <summary>
  /// The profile of the user with this id, on a new PlayerInfo that holds only the id.
  /// </summary>
  public ProfileInfo( long uid ) : this( new PlayerInfo() )
  {
    playerInfo.id = uid;
  }

  /// <summary>
  /// A profile that was flagged (its cheat string is set) counts as a cheater.
  /// </summary>
  public bool isCheater { get { return !string.IsNullOrEmpty( cheatString ); } }

  public void SetRedCarpetDone()
  {
    Request.SetRedCarpetDone( this, null, null );
  }
}

/// <summary>
/// Stores a user's account in one currency.
/// </summary>
public class AccountInfo
{
  public long   id;
  public long   currencyId;
  public string name    = string.Empty;
  public long   amount;
}

/// <summary>
/// Information about a multiplayer session. connectedPlayers holds the user ids wrapped in commas,
/// such as ",12,42,".
/// </summary>
public class SessionInfo
{
  // Most players a session may be created for, and most players a level can be set to take.
  public const int MAX_ALLOWED_PLAYERS  = 8;
  public const int MAX_MAP_PLAYERS      = 16;

  public long     sessionId;
  public long     levelId;
  public long     ownerId;
  public string   name              = string.Empty;
  public string   state             = string.Empty;
  public GameMode mode;
  public int      maxUsers;
  public int      maxConnectedPlayers;
  public string   connectedPlayers  = string.Empty;
  public string   ipAddressLocal    = string.Empty;
  public string   ipAddressExternal = string.Empty;
  public string   ipAddressNat      = string.Empty;
  public int      port;
  public int      natPort;
  public bool     useNat;
  public long     created;
  public long     lastUpdated;
  public Ping     ping;

  public string[] GetConnectedPlayers()
  {
    return connectedPlayers.Split( new char[]{ ',' }, StringSplitOptions.RemoveEmptyEntries );
  }

  public override string ToString()
  {
    return "Session " + sessionId + " '" + name + "' level " + levelId + ", owner " + ownerId + ", " + mode + ", " + state
      + ", players " + GetConnectedPlayers().Length + "/" + maxUsers + ", " + ipAddressLocal + ":" + port + (useNat ? " NAT" : string.Empty);
  }
}

// Inventory

/// <summary>
/// Stores information about an inventory item.
/// </summary>
public class CharItemInfo
{
  public long   id;
  public long   typeId;
  public string name              =string.Empty;
  public string label             =string.Empty;
  public string description       =string.Empty;
  public string upgradeDescription=string.Empty;
  public EquipmentItemInfo equipmentInfo = new EquipmentItemInfo();
    public long   created;
  public bool   isFree         = false;
  public bool   isPro          = false;
  public bool   isGift         = false;
  public bool   isFeatured     = false;
  public bool   isRCextra      = false;
  public bool   isExpired      = false;
  public int    duration       = 0;
  public float  cost           = 0.0f;      
  public int    minXpLevel     = 0;
}

/// <summary>
/// Stores information about an equipment item.
/// </summary>
public class EquipmentItemInfo
{
  public GearType gearType;
  public int  damagePoints;
  public int  damagePluses;
  public int  impulsePoints;
  public int  impulsePluses;
  public int  blockFactorPoints;
  public int  blockFactorPluses;
  public int  impulseBlockFactorPoints;
  public int  impulseBlockFactorPluses;
}

/// <summary>
/// Stores information about an inventory set.
/// </summary>
public class CharSetInfo
{
  public long   id;
  public string name        =string.Empty;
  public string label       =string.Empty;
  public string description =string.Empty;
  public long[] items;
  public long   created;
  public bool   isFree      = false;
  public bool   isPro       = false;
  public bool   isGift      = false;
  public bool   isFeatured  = false;
  public bool   isRCextra   = false;
  public float  cost        = 0.0f;      
  public int    minXpLevel  = 0;
}

// Shop

[System.Serializable]
public class OfferInfo
{
  public int      id;
  public int      buyValueId;
  public int      sellValueId;
  public int      thingForSaleId;
  public string   thingForSaleType=string.Empty;
  public int      counterId;
  public string   name      =string.Empty;
  public int      cost;
  public int      currency;
  public DateTime effectiveFrom;
  public DateTime effectiveUntil;
}

public class ValueInfo
{
  public long itemId;
  public long itemSetId;
  public long id;
  public int  moneyAmount;
  public long moneyCurrencyId;
  public long currencyId;
  public long debitAccountId;
}

/// <summary>
/// Store and display tips.
/// </summary>
public class TipInfo
{
  public string category=string.Empty;
  public string text    =string.Empty;
  
  public TipInfo( string category, string text )
  {
    this.category = category;
    this.text = text;
  }
}

public class LOTDInfo
{
  public long   levelId;
  public string url;
  public string date;
}

/// <summary>
/// These short keys name level settings when they are stored. Changing a value makes settings saved
/// under the old key unreadable. Each key must stay unique within this class.
/// </summary>
public class MapProperty
{
  // Mode availability
  public const string CAN_PLAY_SOLO         = "gms";
  public const string CAN_HOST_COOP         = "gmm";

  // Coop available settings
  public const string FIND_FINISH_FLAG      = "gff";
  public const string SURVIVE_TIME_LIMIT    = "gsv";
  public const string BEAT_SCORE            = "gbs";
  public const string DEFEAT_ENEMIES        = "gde";
  public const string DEFEAT_BOSSES         = "gdb";
  public const string MIN_COOP_PLAYERS      = "gmmp1";
  public const string MAX_COOP_PLAYERS      = "gmmp2";
  
  public const string CAN_HOST_COMP         = "gmc";
  public const string CAN_HOST_CTF          = "gctf";
  public const string CAN_HOST_ATMOBALL     = "gab";
  public const string CAN_HOST_FREE_COMBAT  = "gco";
  public const string CAN_HOST_TEAM_COMBAT  = "gtc";
  public const string MIN_COMP_PLAYERS      = "gmcp1";
  public const string MAX_COMP_PLAYERS      = "gmcp2";
  public const string DEFAULT_COMP_TIME     = "gmcdt";
  public const string FRIENDLY_FIRE_ENABLED = "gmcff";

  // Abilities settings
  public const string ABILITIES_STATE  = "ast";
  public const string ABILITIES_ALLOWED = "aal";
  
  // Design - item count stats
  public const string CAPACITY_POINTS           = "dcap";
  public const string MAPITEMS_COUNT            = "dmic";
  public const string ENEMIES_COUNT             = "denc";
  public const string POWERUPS_COUNT            = "dpuc";
  public const string COLLECTABLES_COUNT        = "dcoc";
  public const string TREASURES_COUNT           = "dtrc";
  public const string AMMO_COUNT                = "damc";
  public const string PHYSIC_ITEMS_COUNT        = "dphc";
  public const string DOORS_COUNT               = "ddoc";
  public const string KEYS_COUNT                = "dkec";
  public const string GRAVITY_CHANGERS_COUNT    = "dgcc";
  public const string MOVING_PLATFORMS_COUNT    = "dmvc";
  public const string SKYBOXES_COUNT            = "dsbc";
  public const string HAZARDS_COUNT             = "dhzc";
  public const string MUSIC_ITEMS_COUNT         = "dmuc";

  // Design - comon most used item
  public const string TOP_MAPITEM  = "dtmi";

  // Design - time/count stats
  public const string DESIGN_TIME           = "ddtm";
  public const string TEST_TIME             = "dttm";
  public const string EDIT_COUNT            = "dedc";
  public const string TEST_COUNT            = "dtsc";
  public const string OPERATION_COUNT       = "dopc";
  public const string PASTE_OPERATION_COUNT = "dpoc";
}
