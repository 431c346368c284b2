/*
 * Keeps one static, ordered list of level-browser filters for each browser mode (solo, co-op,
 * competitive), built by the first component's Awake, and tracks which filter is current. Callers
 * pick a filter through CurrentFilter or the Set*Filter helpers, then call List, which runs it,
 * after its PreApply coroutine if it has one. For search-engine filters a shared Lucene query is
 * rebuilt from draft, deleted and version terms, mode player counts and the browser's difficulty,
 * rating and time checkboxes, then attached to the filter's own query and sent through Request.
 * Session filters first look up map sessions and restrict results to those level ids. The map list
 * and callbacks live in static fields, so a second List call before the first finishes overwrites
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class LevelFilters : MonoBehaviour
{
	/// <summary>
	/// The component that List uses to start PreApply coroutines, so List needs Awake to have run
	/// first.
	/// </summary>
	private static LevelFilters instance;

	public static XPFilter xpFilter = new XPFilter();

	private static BaseLevelFilter currentFilter;

	/// <summary>
	/// These lists are static and outlive the component; their order is the display order behind
	/// FiltersLabels.
	/// </summary>
	private static List<BaseLevelFilter> soloFilters = new List<BaseLevelFilter>();

	private static List<BaseLevelFilter> coopFilters = new List<BaseLevelFilter>();

	private static List<BaseLevelFilter> compFilters = new List<BaseLevelFilter>();

	private static StringSearchFilter soloSearchFilter;

	private static StringSearchFilter coopSearchFilter;

	private static StringSearchFilter compSearchFilter;

	/// <summary>
	/// Shared by every search and cleared at the start of each one.
	/// </summary>
	private static LuceneQueryBuilder mainQuery = new LuceneQueryBuilder();

	/// <summary>
	/// Saved by List for ExecuteCurrentFilter and the map-session callbacks.
	/// </summary>
	private static List<MapInfo> maps;

	private static Request.RequestCallback onSuccess;

	private static Request.RequestCallback onError;

	/// <summary>
	/// Passed to Request.FindMapSessions and read afterwards to collect level ids.
	/// </summary>
	private static List<MapSessionInfo> userMapSessions = new List<MapSessionInfo>();

	public static BaseLevelFilter CurrentFilter
	{
		get
		{
			return currentFilter;
		}
		set
		{
			// A null value is logged and ignored, and the current filter stays. Otherwise the
			// outgoing filter's maxResults is copied over so the page size carries across. This
			// reads currentFilter, so a filter must already be current, for example one set by
			// SetDefaultFilter.
			if (value != null)
			{
				value.FilterInfo.maxResults = currentFilter.FilterInfo.maxResults;
				currentFilter = value;
			}
			else
			{
				DebugEx.LogError(" Cannot set a NULL LevelFilter!");
			}
		}
	}

	public static List<BaseLevelFilter> ActiveFilters
	{
		get
		{
			switch (LevelBrowser.CurrentMode)
			{
			case LevelBrowserMode.Solo:
				return soloFilters;
			case LevelBrowserMode.Coop:
				return coopFilters;
			case LevelBrowserMode.Comp:
				return compFilters;
			// An unknown mode yields a fresh empty list, so anything added to it is lost.
			default:
				DebugEx.LogWarning("Returning empty ActiveFilters list! LevelBrowser may be in an Invalid mode: " + LevelBrowser.CurrentMode);
				return new List<BaseLevelFilter>();
			}
		}
	}

	public static string[] FiltersLabels
	{
		get
		{
			List<string> list = new List<string>();
			foreach (BaseLevelFilter activeFilter in ActiveFilters)
			{
				// Separators get no label, so array indices drift from ActiveFilters: in solo,
				// label 7 belongs to MySoloLevelsFilter while ActiveFilters[7] is the separator.
				if (!(activeFilter is SeparatorFilter))
				{
					list.Add(activeFilter.Label);
				}
			}
			return list.ToArray();
		}
	}

	private void Awake()
	{
		// A duplicate component logs and returns without touching the lists or the default filter.
		if (instance != null)
		{
			DebugEx.LogError("There can be only one LevelFilters instance!", this);
			return;
		}
		instance = this;
		// Unity's null check treats a destroyed instance as null, so a later component can reach
		// this line. The lists already exist then, so only the default filter is reset.
		if (soloFilters.Count > 0)
		{
			SetDefaultFilter();
			return;
		}
		soloFilters.Add(xpFilter);
		soloFilters.Add(new LOTDsFilter());
		soloFilters.Add(new HandPickedLevels());
		soloFilters.Add(new MostPopRecentLevelsFilter());
		soloFilters.Add(new NewestSoloLevelsFilter());
		soloFilters.Add(new AllSoloLevelsFilter());
		soloFilters.Add(new TutorialsFilter());
		soloFilters.Add(new SeparatorFilter());
		soloFilters.Add(new MySoloLevelsFilter());
		soloFilters.Add(new MyOldSoloLevelsFilter());
		soloFilters.Add(new FriendsLevelsFilter());
		soloFilters.Add(new SeparatorFilter());
		soloSearchFilter = new StringSearchFilter(LevelBrowserMode.Solo);
		soloFilters.Add(soloSearchFilter);
		soloFilters.Add(new TagFilter());
		soloFilters.Add(new DesignerFilter());
		coopFilters.Add(new NewestCoopLevels());
		coopFilters.Add(new AllCoopLevels());
		coopFilters.Add(new SeparatorFilter());
		coopFilters.Add(new MyCoopLevelsFilter());
		coopSearchFilter = new StringSearchFilter(LevelBrowserMode.Coop);
		coopFilters.Add(coopSearchFilter);
		compFilters.Add(new AllGameTypesFilter());
		compFilters.Add(new FreeCombatFilter());
		compFilters.Add(new TeamCombatFilter());
		compFilters.Add(new CaptureTheFlagFilter());
		compFilters.Add(new AtmoBallFilter());
		compFilters.Add(new SeparatorFilter());
		compFilters.Add(new MyCompLevelsFilter());
		compSearchFilter = new StringSearchFilter(LevelBrowserMode.Comp);
		compFilters.Add(compSearchFilter);
		SetDefaultFilter();
	}

	/// <summary>
	/// Matches the exact runtime type, so subclasses don't count. It searches solo, then co-op,
	/// then competitive, and the first match wins. StringSearchFilter is in all three lists, so
	/// looking it up returns the solo one.
	/// </summary>
	public static BaseLevelFilter GetLevelFilterByType(Type filterType)
	{
		foreach (BaseLevelFilter soloFilter in soloFilters)
		{
			if (soloFilter.GetType() == filterType)
			{
				return soloFilter;
			}
		}
		foreach (BaseLevelFilter coopFilter in coopFilters)
		{
			if (coopFilter.GetType() == filterType)
			{
				return coopFilter;
			}
		}
		foreach (BaseLevelFilter compFilter in compFilters)
		{
			if (compFilter.GetType() == filterType)
			{
				return compFilter;
			}
		}
		return null;
	}

	/// <summary>
	/// Writes the field directly, skipping the setter, so it works while no filter is current and
	/// copies no maxResults. An unknown mode leaves the filter unchanged.
	/// </summary>
	public static void SetDefaultFilter()
	{
		switch (LevelBrowser.CurrentMode)
		{
		case LevelBrowserMode.Solo:
			if (Game.isInTutorialMode)
			{
				currentFilter = GetLevelFilterByType(typeof(TutorialsFilter));
			}
			else if (Game.GuestMode)
			{
				currentFilter = GetLevelFilterByType(typeof(HandPickedLevels));
			}
			else
			{
				currentFilter = GetLevelFilterByType(typeof(XPFilter));
			}
			break;
		case LevelBrowserMode.Coop:
			currentFilter = GetLevelFilterByType(typeof(NewestCoopLevels));
			break;
		case LevelBrowserMode.Comp:
			currentFilter = GetLevelFilterByType(typeof(AllGameTypesFilter));
			break;
		}
		// Non-search defaults use their own label as the search string.
		if (currentFilter != null && !(currentFilter is StringSearchFilter))
		{
			currentFilter.FilterInfo.searchString = currentFilter.Label;
		}
	}

	public static void SetSearchFilter(string searchString)
	{
		switch (LevelBrowser.CurrentMode)
		{
		case LevelBrowserMode.Solo:
			CurrentFilter = soloSearchFilter;
			break;
		case LevelBrowserMode.Coop:
			CurrentFilter = coopSearchFilter;
			break;
		case LevelBrowserMode.Comp:
			CurrentFilter = compSearchFilter;
			break;
		}
		// With an unknown mode the previous filter stays current and still gets this string.
		CurrentFilter.FilterInfo.searchString = searchString;
	}

	public static void SetDesignFilter(string searchString)
	{
		switch (LevelBrowser.CurrentMode)
		{
		case LevelBrowserMode.Solo:
		{
			bool flag = false;
			{
				// Every DesignerFilter in the list is assigned in turn, so the last one wins.
				// Co-op and competitive have none and fall back to their plain search filter.
				foreach (BaseLevelFilter soloFilter in soloFilters)
				{
					flag = soloFilter is DesignerFilter;
					if (flag)
					{
						CurrentFilter = soloFilter;
					}
				}
				break;
			}
		}
		case LevelBrowserMode.Coop:
			CurrentFilter = coopSearchFilter;
			break;
		case LevelBrowserMode.Comp:
			CurrentFilter = compSearchFilter;
			break;
		}
		CurrentFilter.FilterInfo.searchString = searchString;
	}

	public static void SetTagFilter(string searchString)
	{
		switch (LevelBrowser.CurrentMode)
		{
		case LevelBrowserMode.Solo:
		{
			bool flag = false;
			{
				// Same pattern as SetDesignFilter, but for TagFilter.
				foreach (BaseLevelFilter soloFilter in soloFilters)
				{
					flag = soloFilter is TagFilter;
					if (flag)
					{
						CurrentFilter = soloFilter;
					}
				}
				break;
			}
		}
		case LevelBrowserMode.Coop:
			CurrentFilter = coopSearchFilter;
			break;
		case LevelBrowserMode.Comp:
			CurrentFilter = compSearchFilter;
			break;
		}
		CurrentFilter.FilterInfo.searchString = searchString;
	}

	public static void List(List<MapInfo> maps, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
	{
		// With no current filter nothing is stored and neither callback is ever called.
		if (currentFilter != null)
		{
			LevelFilters.maps = maps;
			onSuccess = success_cb;
			onError = error_cb;
			if (currentFilter.CanApplyAtOnce)
			{
				ExecuteCurrentFilter();
			}
			else
			{
				// PreApply receives ExecuteCurrentFilter as its continuation.
				instance.StartCoroutine(currentFilter.PreApply(ExecuteCurrentFilter));
			}
		}
	}

	private static void ExecuteCurrentFilter()
	{
		// Order matters: the base query and checkbox terms go into mainQuery, the filter's Apply
		// runs, and then mainQuery joins the filter's own query.
		if (currentFilter.UseSearchEngine)
		{
			ApplyBaseSearchFilter();
			if (currentFilter.UseCustomSettings)
			{
				CheckCustomFilters();
			}
			currentFilter.Apply();
			currentFilter.QueryBuilder.AddSubQuery(mainQuery);
			if (!string.IsNullOrEmpty(currentFilter.SessionState))
			{
				// A SessionOwner of zero or less means the local player.
				PlayerInfo info = ((currentFilter.SessionOwner <= 0) ? User.LocalPlayerInfo : User.GetInfo(currentFilter.SessionOwner));
				Request.FindMapSessions(info, currentFilter.SessionState, userMapSessions, OnMapSessionsSucced, OnMapSessionsFailed);
			}
			else
			{
				Request.SearchMaps(maps, currentFilter, onSuccess, onError);
			}
		}
		else
		{
			// Filters that skip the search engine ignore mainQuery and use GetMapList.
			currentFilter.Apply();
			Request.GetMapList(maps, currentFilter, onSuccess, onError);
		}
	}

	private static void ApplyBaseSearchFilter()
	{
		mainQuery.Clear();
		// The includeDrafts bool becomes "true" or "false".
		mainQuery.AddEquals("draft", currentFilter.FilterInfo.includeDrafts.ToString().ToLower());
		mainQuery.AddEquals("deleted", "false");
		mainQuery.AddEquals("version", currentFilter.LevelVersion.ToString());
		LuceneQueryBuilder luceneQueryBuilder = new LuceneQueryBuilder();
		LuceneQueryBuilder luceneQueryBuilder2 = new LuceneQueryBuilder();
		switch (currentFilter.Mode)
		{
		case LevelBrowserMode.Solo:
			mainQuery.AddEquals("xgms", "1");
			break;
		case LevelBrowserMode.Coop:
			mainQuery.AddEquals("xgmm", "1");
			// Player-count terms are added only while picking a level in a live session with a
			// loaded map config. With maxUsers 4 and MAX_MAP_PLAYERS 8, this gives xgmmp1 in 1..4
			// ORed and xgmmp2 in 4..8 ORed, as two separate subqueries.
			if (LevelBrowser.IsPickingLevel && Net.CurrentSession != null && Map.currentMap != null && Map.currentMap.configInfo != null)
			{
				int maxUsers = Net.CurrentSession.maxUsers;
				for (int i = 1; i <= maxUsers; i++)
				{
					luceneQueryBuilder.AddEquals("xgmmp1", i);
					luceneQueryBuilder.JoinType = "OR";
				}
				for (int j = maxUsers; j <= SessionInfo.MAX_MAP_PLAYERS; j++)
				{
					luceneQueryBuilder2.AddEquals("xgmmp2", j);
					luceneQueryBuilder2.JoinType = "OR";
				}
			}
			// Empty builders are skipped; with maxUsers 0, for example, the first loop adds
			// nothing.
			if (luceneQueryBuilder.ClausesCount > 0)
			{
				mainQuery.AddSubQuery(luceneQueryBuilder);
			}
			if (luceneQueryBuilder2.ClausesCount > 0)
			{
				mainQuery.AddSubQuery(luceneQueryBuilder2);
			}
			break;
		case LevelBrowserMode.Comp:
			mainQuery.AddEquals("xgmc", "1");
			if (LevelBrowser.IsPickingLevel && Net.CurrentSession != null && Map.currentMap != null && Map.currentMap.configInfo != null)
			{
				int maxUsers2 = Net.CurrentSession.maxUsers;
				for (int k = 1; k <= maxUsers2; k++)
				{
					luceneQueryBuilder.AddEquals("xgmcp1", k);
					luceneQueryBuilder.JoinType = "OR";
				}
				for (int l = maxUsers2; l <= SessionInfo.MAX_MAP_PLAYERS; l++)
				{
					luceneQueryBuilder2.AddEquals("xgmcp2", l);
					luceneQueryBuilder2.JoinType = "OR";
				}
			}
			if (luceneQueryBuilder.ClausesCount > 0)
			{
				mainQuery.AddSubQuery(luceneQueryBuilder);
			}
			if (luceneQueryBuilder2.ClausesCount > 0)
			{
				mainQuery.AddSubQuery(luceneQueryBuilder2);
			}
			break;
		}
	}

	private static void CheckCustomFilters()
	{
		// Index 0 of each settings array means "any" and skips that criterion. Otherwise each
		// checked index i adds "difficulty = i", ORed together. For example, {false, true, false,
		// true} gives difficulty 1 OR 3, and no checked boxes add nothing.
		if (!LevelBrowser.difficultySettings[0])
		{
			bool flag = false;
			LuceneQueryBuilder luceneQueryBuilder = new LuceneQueryBuilder();
			for (int i = 1; i < LevelBrowser.difficultySettings.Length; i++)
			{
				if (LevelBrowser.difficultySettings[i])
				{
					luceneQueryBuilder.AddEquals("difficulty", i);
					flag = true;
				}
			}
			luceneQueryBuilder.JoinType = "OR";
			if (flag)
			{
				mainQuery.AddSubQuery(luceneQueryBuilder);
			}
		}
		if (!LevelBrowser.ratingSettings[0])
		{
			bool flag2 = false;
			LuceneQueryBuilder luceneQueryBuilder2 = new LuceneQueryBuilder();
			for (int j = 1; j < LevelBrowser.ratingSettings.Length; j++)
			{
				if (LevelBrowser.ratingSettings[j])
				{
					flag2 = true;
					luceneQueryBuilder2.AddEquals("rating", j);
				}
			}
			luceneQueryBuilder2.JoinType = "OR";
			if (flag2)
			{
				mainQuery.AddSubQuery(luceneQueryBuilder2);
			}
		}
		if (!LevelBrowser.timeSettings[0])
		{
			bool flag3 = false;
			LuceneQueryBuilder luceneQueryBuilder3 = new LuceneQueryBuilder();
			long num = 0L;
			// Only the first checked box among 1 to 4 sets the start. Box 1 subtracts DayOfYear,
			// so 10 March (day 69) at 15:00 becomes 31 December of the previous year at 15:00. Box
			// 2 moves to the last day of the previous month and box 3 to the latest Sunday, both
			// keeping the time of day. Box 4 uses UTC midnight today.
			if (LevelBrowser.timeSettings[1])
			{
				flag3 = true;
				DateTime date = DateTime.UtcNow;
				num = DateUtils.Date2TimeStamp(date.AddDays(-DateTime.UtcNow.DayOfYear)) * 1000;
			}
			else if (LevelBrowser.timeSettings[2])
			{
				flag3 = true;
				DateTime date2 = DateTime.UtcNow;
				num = DateUtils.Date2TimeStamp(date2.AddDays(-DateTime.UtcNow.Day)) * 1000;
			}
			else if (LevelBrowser.timeSettings[3])
			{
				flag3 = true;
				DateTime date3 = DateTime.UtcNow;
				num = DateUtils.Date2TimeStamp(date3.AddDays(-(int)DateTime.UtcNow.DayOfWeek)) * 1000;
			}
			else if (LevelBrowser.timeSettings[4])
			{
				flag3 = true;
				num = DateUtils.Date2TimeStamp(DateTime.UtcNow.Date) * 1000;
			}
			// Both ends are scaled by 1000. The range is built even when no box is checked but is
			// added only when one set the start.
			long num2 = DateUtils.CurrentTimestamp * 1000;
			luceneQueryBuilder3.JoinType = "OR";
			luceneQueryBuilder3.AddRangeEquals("ct", num.ToString(), num2.ToString());
			if (flag3)
			{
				mainQuery.AddSubQuery(luceneQueryBuilder3);
			}
		}
	}

	private static void OnMapSessionsSucced()
	{
		// The found sessions' level ids are ORed into the filter's query. With no sessions the
		// search still runs, without that restriction.
		if (userMapSessions.Count > 0)
		{
			LuceneQueryBuilder luceneQueryBuilder = new LuceneQueryBuilder();
			foreach (MapSessionInfo userMapSession in userMapSessions)
			{
				luceneQueryBuilder.AddEquals("id", userMapSession.levelId);
			}
			luceneQueryBuilder.JoinType = "OR";
			currentFilter.QueryBuilder.AddSubQuery(luceneQueryBuilder);
		}
		Request.SearchMaps(maps, currentFilter, onSuccess, onError);
	}

	private static void OnMapSessionsFailed()
	{
		// A failed session lookup still searches, without the level-id restriction.
		Request.SearchMaps(maps, currentFilter, onSuccess, onError);
	}
}
