/*
 * Holds one level-browser filter's settings and the request it builds. The constructor fixes a
 * label, a browser mode, a level version and some flags. Apply then fills either a Lucene query or
 * a rensadex method name with its parameter table. Callers may run the PreApply coroutine, then
 * call Apply, which subclasses override. They then read the result through the getters, which
 * return the live objects rather than copies.
 */
using System.Collections;

public class BaseLevelFilter
{
    protected bool canApplyAtOnce = true;
    protected string  label;
    protected LevelBrowserMode mode;
    protected bool useSearchEngine;
    protected bool useCustomSettings = true;
    protected LuceneQueryBuilder query = new LuceneQueryBuilder();
    protected MapFilterInfo filterInfo = new MapFilterInfo();
    protected int levelVersion;
    protected Hashtable rensadexParams = new Hashtable();
    protected string rensadexMethod = string.Empty;
    protected string sortByField = string.Empty;
    protected string sessionState = string.Empty;
	protected long sessionOwner;

    /// <summary>
    /// Defaults useCustomSettings to true; only the six-argument constructor can turn it off.
    /// </summary>
    public BaseLevelFilter( string label, LevelBrowserMode mode, bool useSearchEngine, int levelVersion, bool canApplyAtOnce ) : this( label, mode, useSearchEngine, levelVersion, canApplyAtOnce, true )
	{ }

    public BaseLevelFilter( string label, LevelBrowserMode mode, bool useSearchEngine, int levelVersion, bool canApplyAtOnce, bool useCustomSettings ) {
        this.label = label;
        this.mode = mode;
        this.useSearchEngine = useSearchEngine;
        this.levelVersion = levelVersion;
        this.canApplyAtOnce = canApplyAtOnce;
        this.useCustomSettings = useCustomSettings;
    }

    public bool CanApplyAtOnce {
        get{ return canApplyAtOnce; }
    }

    public string Label
    {
        get{ return label; }
    }

    public LevelBrowserMode Mode
    {
        get{ return mode; }
    }

    public bool UseSearchEngine
    {
        get{ return useSearchEngine; }
    }

    public bool UseCustomSettings
    {
        get{ return useCustomSettings;}
    }

    public LuceneQueryBuilder QueryBuilder
    {
        get{ return query; }
    }

    public MapFilterInfo FilterInfo
    {
        get{ return filterInfo; }
    }

    public int LevelVersion
    {
        get{ return levelVersion; }
    }

    public string RensadexMethod
    {
        get{ return rensadexMethod; }
    }

    public Hashtable RensadexParams
    {
        get{ return rensadexParams; }
    }

    public string SessionState
    {
        get{ return sessionState; }
        set{ sessionState = value;}
    }

    public string SortByField
    {
        get{ return sortByField; }
        set{ sortByField = value; }
    }

    public long SessionOwner
    {
        get{ return sessionOwner; }
        set{ sessionOwner = value;}
    }

    /// <summary>
    /// The default yields nothing and ends without invoking callback; FriendsLevelsFilter overrides
    /// it to load its data first and then invoke callback.
    /// </summary>
    public virtual IEnumerator PreApply( Request.RequestCallback callback )
    {
        yield break;
    }

    /// <summary>
    /// Resets only the query, the parameter table and the method name; sortByField, sessionState,
    /// sessionOwner and filterInfo keep their values across calls. Subclasses call this first so
    /// their Hashtable.Add calls do not throw ArgumentException on keys left by an earlier Apply.
    /// </summary>
    public virtual void Apply()
    {
        query.Clear();
        rensadexParams.Clear();
        rensadexMethod = string.Empty;
    }
}
