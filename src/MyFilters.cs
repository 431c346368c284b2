/*
 * Defines the concrete level-browser filters for solo, coop and competitive modes as
 * BaseLevelFilter subclasses. Each constructor fixes label, mode, version and whether the search
 * engine is used. Every Apply override first calls base.Apply to clear earlier output. Filters
 * built with useSearchEngine true then add Lucene query terms. Those built with false set a
 * rensadex method name and a parameter table with paging and version sub-tables. Filters without
 * an override leave both empty. FriendsLevelsFilter alone is built with canApplyAtOnce false and
 * loads its friend list in PreApply before Apply uses it.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SeparatorFilter : BaseLevelFilter
{
    /// <summary>
    /// Uses a dashed label and adds nothing in Apply.
    /// </summary>
    public SeparatorFilter() : base("------", LevelBrowserMode.Solo, false, 0, true ) {}
}

//
// SOLO LEVELS FILTERS
//
public class AllLevelsByUserFilter : BaseLevelFilter
{
    /// <summary>
    /// Set by the caller before Apply and sent as authorId.
    /// </summary>
    public long uid;
    
    public AllLevelsByUserFilter() : base(string.Empty, LevelBrowserMode.Solo, false, Map.currentVersion, true ) {}

    /// <summary>
    /// Builds a getLevelsByAuthorReq call for uid's levels of the filter's version, excluding
    /// deleted levels and passing filterInfo.includeDrafts as retDrafts.
    /// </summary>
    public override void Apply()
    {
        base.Apply();
        Hashtable freq = new Hashtable();
        Hashtable version = new Hashtable();

        rensadexMethod = "getLevelsByAuthorReq";
        // The nested tables are added before they are filled. The entries below still reach
        // rensadexParams because the same objects are referenced.
        rensadexParams.Add( "freq", freq );
        rensadexParams.Add( "version", version );
        rensadexParams.Add( "retDeleted", false);
        rensadexParams.Add( "retDrafts", filterInfo.includeDrafts );
        rensadexParams.Add( "authorId", uid );
        
        freq.Add( "_t", "freq");
        // Paging is zero-based: page 2 with maxResults 20 gives start 40 and blockSize 20.
        freq.Add( "start", filterInfo.currentPage * filterInfo.maxResults );
        freq.Add( "blockSize", filterInfo.maxResults );
        freq.Add( "skipCount", "false" );
        
        version.Add( "_t", "versionSearch" );
        version.Add( "searchMode", "EQUALS" );
        // Asks only for levels whose version equals levelVersion, which the constructor took from
        // Map.currentVersion.
        version.Add( "p1", levelVersion );
    }
}

public class SoloLevelsByUserFilter : BaseLevelFilter
{
    public long uid;
    
    public SoloLevelsByUserFilter() : base( string.Empty, LevelBrowserMode.Solo, true, Map.currentVersion, true ) {}
    
    public override void Apply()
    {
        base.Apply();
        // uid must be set before Apply; otherwise its default of 0 is matched.
        query.AddEquals( "ownerId", uid );
    }
}

public class LevelsUserFilter : BaseLevelFilter
{
    public long uid;
    
    public LevelsUserFilter( LevelBrowserMode mode) : base( string.Empty, mode, true, Map.currentVersion, true ) {}

    public override void Apply()
    {
        base.Apply();
        query.AddEquals( "ownerId", uid );
    }
}

public class StringSearchFilter : BaseLevelFilter
{
    public StringSearchFilter( LevelBrowserMode mode) : base( "Search", mode, true, Map.currentVersion, true ) {
	}
    
    public override void Apply()
    {
        base.Apply();
        // With a null or empty search string nothing is added and the cleared query stays empty.
        if( !string.IsNullOrEmpty( filterInfo.searchString ) )
        {
            LuceneQueryBuilder searchString = new LuceneQueryBuilder();
            searchString.AddEquals( "name", filterInfo.searchString );
            searchString.AddEquals( "description", filterInfo.searchString );
            searchString.AddEquals( "author", filterInfo.searchString );
            // The three terms are joined with OR, so a match on name, description or author is
            // enough, and the group enters the main query as one sub-query.
            searchString.JoinType = "OR";
            query.AddSubQuery( searchString );
        }
    }
}

public class DesignerFilter : BaseLevelFilter
{
    public long uid;
    
    public DesignerFilter() : base( "Designer Search", LevelBrowserMode.Solo, true, Map.currentVersion, true ) { }
    
    public override void Apply()
    {
        base.Apply();
		// base.Apply does not reset sortByField, so this sort on ct stays set on the filter after
		// later Apply calls.
		sortByField = "ct";
        LuceneQueryBuilder searchByDesignerQuery = new LuceneQueryBuilder();
        // Every occurrence of the designer: prefix is removed, so designer:abc searches author
        // abc.
        searchByDesignerQuery.AddEquals("author", filterInfo.searchString.Replace("designer:", string.Empty));
        query.AddSubQuery(searchByDesignerQuery);
    }
}

public class TagFilter : BaseLevelFilter
{
    public long uid;
    
    public TagFilter() : base( "Tag Search", LevelBrowserMode.Solo, false, Map.currentVersion, true ) { }
    
    public override void Apply()
    {
        base.Apply();
        Hashtable freq = new Hashtable();
        Hashtable version = new Hashtable();

        rensadexMethod = "searchLevelsByTagReq";
        rensadexParams.Add( "freq", freq );
        rensadexParams.Add( "version", version );
        rensadexParams.Add( "retDeleted", false);
        // Removes every tag: prefix the same way, so tag:abc sends query abc.
        rensadexParams.Add( "query", filterInfo.searchString.Replace( "tag:", string.Empty ) );
        
        freq.Add( "_t", "freq");
        freq.Add( "start", filterInfo.currentPage * filterInfo.maxResults );
        freq.Add( "blockSize", filterInfo.maxResults );
        freq.Add( "skipCount", "false" );
        
        version.Add( "_t", "versionSearch" );
        version.Add( "searchMode", "EQUALS" );
        version.Add( "p1", levelVersion );
    }
}

public class MostPopRecentLevelsFilter : BaseLevelFilter
{
	public MostPopRecentLevelsFilter() : base( "Most Popular Recent Levels", LevelBrowserMode.Solo, true, Map.currentVersion, true ) { }
	
	public override void Apply()
	{
		base.Apply();
		// The range runs from 14 days before now up to now, with both ends scaled by 1000 alike.
		long from = DateUtils.Date2TimeStamp(DateTime.UtcNow.AddDays(-14))*1000;
		long to = DateUtils.CurrentTimestamp*1000;
		query.AddRangeEquals( "ct", from.ToString(), to.ToString() );
		// In Lucene syntax a leading minus marks a term that must not match; here it targets
		// author Tutorial.
		query.AddEquals( "-author", "Tutorial" );
		query.AddRangeEquals( "rating", "4", "5" );
	}
}

public class NewestSoloLevelsFilter : BaseLevelFilter
{
    public NewestSoloLevelsFilter() : base( "Newest Levels", LevelBrowserMode.Solo, true, Map.currentVersion, true ) { }
    
    public override void Apply()
    {
        base.Apply();
        long from = DateUtils.Date2TimeStamp(DateTime.UtcNow.AddDays(-14))*1000;
        long to = DateUtils.CurrentTimestamp*1000;
        query.AddRangeEquals( "ct", from.ToString(), to.ToString() );
    }
}

public class AllSoloLevelsFilter : BaseLevelFilter
{
    public AllSoloLevelsFilter() : base( "All Levels", LevelBrowserMode.Solo, true, Map.currentVersion, true ) { }
}

public class MySoloLevelsFilter : BaseLevelFilter
{
    public MySoloLevelsFilter() : base( "My Levels", LevelBrowserMode.Solo, true, Map.currentVersion, true ) { }
    
    public override void Apply()
    {
        base.Apply();
        query.AddEquals( "ownerId", Net.LoginId );
    }
}

public class MyOldSoloLevelsFilter : BaseLevelFilter
{
    /// <summary>
    /// Version is fixed at 1 rather than Map.currentVersion, and Apply hard-codes the same 1 in the
    /// version table.
    /// </summary>
    public MyOldSoloLevelsFilter() : base( "My Old Levels", LevelBrowserMode.Solo, false, 1, true ) { }
    
    /// <summary>
    /// Same request shape as AllLevelsByUserFilter, but for the logged-in user and without
    /// retDrafts.
    /// </summary>
    public override void Apply()
    {
        base.Apply();
        Hashtable freq = new Hashtable();
        Hashtable version = new Hashtable();

        rensadexMethod = "getLevelsByAuthorReq";
        rensadexParams.Add( "freq", freq );
        rensadexParams.Add( "version", version );
        rensadexParams.Add( "retDeleted", false);
        rensadexParams.Add( "authorId", Net.LoginId );
        
        freq.Add( "_t", "freq");
        freq.Add( "start", filterInfo.currentPage * filterInfo.maxResults );
        freq.Add( "blockSize", filterInfo.maxResults );
        freq.Add( "skipCount", "false" );
        
        version.Add( "_t", "versionSearch" );
        version.Add( "searchMode", "EQUALS" );
        version.Add( "p1", 1 );
    }
}

public class HandPickedLevels : BaseLevelFilter
{
    public HandPickedLevels() : base( "Studio Choice Levels", LevelBrowserMode.Solo, false, Map.currentVersion, true ) { }
    
    public override void Apply()
    {
        base.Apply();
        Hashtable freq = new Hashtable();
        Hashtable version = new Hashtable();

        // Sends only paging, version and retDeleted parameters, with no author or query.
        this.rensadexMethod = "getFirstUserExperienceReq";
        rensadexParams.Add( "freq", freq );
        rensadexParams.Add( "version", version );
        rensadexParams.Add( "retDeleted", false);
        
        freq.Add( "_t", "freq");
        freq.Add( "start", filterInfo.currentPage * filterInfo.maxResults );
        freq.Add( "blockSize", filterInfo.maxResults );
        freq.Add( "skipCount", "false" );
        
        version.Add( "_t", "versionSearch" );
        version.Add( "searchMode", "EQUALS" );
        version.Add( "p1", levelVersion );
    }
}

public class FriendsLevelsFilter : BaseLevelFilter
{
    /// <summary>
    /// Cleared by either callback, which ends the wait in PreApply.
    /// </summary>
    bool requestingFriends = false;
    private List<long> friends;

    public FriendsLevelsFilter() : base( "Friends Levels", LevelBrowserMode.Solo, true, Map.currentVersion, false ) { }

    public override IEnumerator PreApply( Request.RequestCallback callback )
    {
        requestingFriends = true;
        // friends holds whatever list GetFriends returns at call time; Apply reads it after a
        // callback has run.
        friends = User.GetFriends( Net.LoginId, OnGetFriendsSucced, OnGetFriendsFailed );

        // Polls once per frame end; success and failure both end the loop, so callback runs in
        // either case.
        while( requestingFriends ) {
            yield return new WaitForEndOfFrame();
        }

        if( callback != null ) {
            callback();
        }
    }

    void OnGetFriendsSucced() {
        requestingFriends = false;
    }

    void OnGetFriendsFailed() {
        requestingFriends = false;
    }

    public override void Apply()
    {
        base.Apply();
        LuceneQueryBuilder friendsQuery = new LuceneQueryBuilder();
        // One ownerId term per friend, OR-joined, selects levels owned by any friend; Apply relies
        // on PreApply having set friends.
        foreach( long friend in friends ) {
            friendsQuery.AddEquals( "ownerId", friend );
        }
        friendsQuery.JoinType = "OR";
        query.AddSubQuery( friendsQuery );
    }
}

public class TutorialsFilter : BaseLevelFilter
{
    public long uid;
    
    public TutorialsFilter() : base( "Tutorials", LevelBrowserMode.Solo, true, Map.currentVersion, true ) {}

    public override void Apply()
    {
        base.Apply();
        query.AddEquals( "ownerId",  LevelBrowser.tutorialUserId);
    }
}

/*************************
 *     Coop Filters
 *************************/

public class NewestCoopLevels : BaseLevelFilter
{
    public NewestCoopLevels() : base( "Newest Levels", LevelBrowserMode.Coop, true, Map.currentVersion, true) {}
    public override void Apply()
    {
        base.Apply();
        // Same 14-day ct window as NewestSoloLevelsFilter, applied to coop levels.
        long from = DateUtils.Date2TimeStamp( DateTime.UtcNow.AddDays(-14) ) * 1000;
        long to = DateUtils.CurrentTimestamp * 1000;
        query.AddRangeEquals( "ct", from.ToString(), to.ToString() );
    }
}

/*************************
 *     Generic Filters
 *************************/
public class LOTDsFilter : BaseLevelFilter
{
    public long uid;
    
    public LOTDsFilter() : base( "Levels Of The Day", LevelBrowserMode.Solo, true, Map.currentVersion, true ) { }
    
    public override void Apply()
    {
        base.Apply();
        query.AddEquals( "xis.lotd", "1" );
    }
}

public class XPFilter : BaseLevelFilter
{
    public long uid;
    
    public XPFilter() : base( "XP Levels", LevelBrowserMode.Solo, true, Map.currentVersion, true ) { }

    public override void Apply()
    {
        base.Apply();
        var xpQuery = new LuceneQueryBuilder();
        var lotdQuery = new LuceneQueryBuilder();
        // Builds xp.level = true OR (is.lotd = true) and adds it as one sub-query of the main
        // query.
        xpQuery.AddEquals("xp.level", "true");
        lotdQuery.AddEquals("is.lotd", "true");
        xpQuery.JoinType = "OR";
        xpQuery.AddSubQuery(lotdQuery);
        query.AddSubQuery(xpQuery);
    }
}

public class TopRatedLevelsFilter : BaseLevelFilter
{
	/// <summary>
	/// The only filter in this file built with useCustomSettings false.
	/// </summary>
	public TopRatedLevelsFilter() : base( "Top Rated Levels", LevelBrowserMode.Solo, true, Map.currentVersion, true, false ) {}
	
	public override void Apply()
	{
		base.Apply();
		LuceneQueryBuilder combinationQuery = new LuceneQueryBuilder();
		// Ratings 4 and 5 are joined with OR; the main query also gets a minus-prefixed playedBy
		// term for the logged-in user, the same form as in MostPopRecentLevelsFilter.
		combinationQuery.AddEquals("rating", 4);
		combinationQuery.AddEquals("rating", 5);
		combinationQuery.JoinType = "OR";
		query.AddSubQuery(combinationQuery);
		query.AddEquals("-playedBy", Net.LoginId);
	}
}

/*************************
 *     All Levels
 *************************/
 
public class AllCoopLevels : BaseLevelFilter
{
    public AllCoopLevels() : base( "All Levels", LevelBrowserMode.Coop, true, Map.currentVersion, true) { }
}

/*************************
 *   My Levels (owned)
 *************************/
public class MyCoopLevelsFilter : BaseLevelFilter
{
    public MyCoopLevelsFilter() : base( "My Levels", LevelBrowserMode.Coop, true, Map.currentVersion, true) { }

    public override void Apply()
    {
        base.Apply();
        query.AddEquals( "ownerId", Net.LoginId );
    }
}

/*************************
 *     Comp  Filters
 *************************/

public class AllGameTypesFilter : BaseLevelFilter
{
    public AllGameTypesFilter() : base( "All Game Types", LevelBrowserMode.Comp, true, Map.currentVersion, true ) {}
}

public class FreeCombatFilter : BaseLevelFilter
{
    public FreeCombatFilter() : base( "Free Combat", LevelBrowserMode.Comp, true, Map.currentVersion, true ) {}

    public override void Apply()
    {
        base.Apply();
        // Each competitive filter matches one game-type field equal to 1: xgco here, and xgtc,
        // xgctf and xgab below.
        query.AddEquals( "xgco", "1" );
    }
}

public class TeamCombatFilter : BaseLevelFilter
{
    public TeamCombatFilter() : base( "Team Combat", LevelBrowserMode.Comp, true, Map.currentVersion, true ) {}
    
    public override void Apply()
    {
        base.Apply();
        query.AddEquals( "xgtc", "1" );
    }
}

public class CaptureTheFlagFilter : BaseLevelFilter
{
    public CaptureTheFlagFilter() : base( "Capture The Flag", LevelBrowserMode.Comp, true, Map.currentVersion, true ) {}

    public override void Apply()
    {
        base.Apply();
        query.AddEquals( "xgctf", "1" );
    }
}

public class AtmoBallFilter : BaseLevelFilter
{
    public AtmoBallFilter() : base( "Atmo Ball", LevelBrowserMode.Comp, true, Map.currentVersion, true ) {}

    public override void Apply()
    {
        base.Apply();
        query.AddEquals( "xgab", "1" );
    }
}

public class MyCompLevelsFilter : BaseLevelFilter
{
    public MyCompLevelsFilter() : base( "My Levels", LevelBrowserMode.Comp, true, Map.currentVersion, true ) {}
    
    public override void Apply()
    {
        base.Apply();
        query.AddEquals( "ownerId", Net.LoginId );
    }
}
