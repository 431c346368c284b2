/*
 * Keeps a static cache of leaderboard record pages for one config id, fetches pages through
 * Request.GetMapLeaderBoard, and draws the current page with paging controls. ChangePage moves
 * currentFilter.currentPage and calls Get, which decides from the cache whether to issue a
 * request. The success and failure callbacks clear fetching and set fetchFailed on failure, and
 * Paint reads the cache and these flags each time it draws. Reset clears the cache and the paging
 * fields, and guest or offline mode skips both fetching and record drawing.
 */
using System.Collections.Generic;
using UnityEngine;

public class Leaderboard : MonoBehaviour {
	public const int DEFAULT_MAX_RESULTS = 10;

	public Texture2D[] badgesButtons;

	static Leaderboard instance;

	#region Debugging
	/// <summary>
	/// Indexed by page number. Slots below the highest fetched page can be empty placeholder lists.
	/// </summary>
	private static List<List<RecordInfo>> pages = new List<List<RecordInfo>>();

	/// <summary>
	/// -1 means no page has been fetched for the current config id.
	/// </summary>
	private static int lastFetchedPage = -1;
	private static bool fetching = false;

	/// <summary>
	/// Passed to the request on every fetch and read by paging. Its currentPage is the zero-based
	/// index into pages.
	/// </summary>
	private static LeaderboardFilterInfo currentFilter = new LeaderboardFilterInfo();
	private static Vector2 scrollPosition = Vector2.zero;
	private static long lastFetchConfigId = -1;
	private static bool fetchFailed = false;

	/// <summary>
	/// Setting this clears the cache and paging through Reset, so pages cached at the old size are
	/// discarded.
	/// </summary>
	public static int MaxResults { get { return currentFilter.maxResults; } set { currentFilter.maxResults = value; Reset(); } }
	public static long LastFetchedConfigId { get { return lastFetchConfigId; } }
	public static int CurrentPage { get { return currentFilter.currentPage; } }

	public void Awake() {
		if (instance != null) {
			DebugEx.LogError("There can be only one Leaderboard instance!", this);
		}
		instance = this;
		currentFilter.numberOfPages = 1;
		currentFilter.maxResults = DEFAULT_MAX_RESULTS;
	}

	/// <summary>
	/// Refetches for the last config id. When none is known (-1), Get takes the reset branch
	/// instead.
	/// </summary>
	public static void Get() {
		Get(lastFetchConfigId);
	}

	public static void Get(long cid) {
		Get(cid, false);
	}

	/// <summary>
	/// A fetch happens when forced, when the config id changes (after a Reset), or when the id
	/// matches but the page differs from the last fetched one and its slot is missing or empty. The
	/// same id on the same page skips the fetch unless forced.
	/// </summary>
	public static void Get(long cid, bool force) {
		if (Game.GuestMode || Game.OfflineMode)
			return;

		if (cid > 0) {
			bool doFetch = false;
			if (force) {
				doFetch = true;
				pages.Clear();
			} else if (cid == lastFetchConfigId) {
				if (currentFilter.currentPage != lastFetchedPage) {
					// Example: with 2 cached slots and currentPage 3, the slot is missing and a
					// fetch starts; with currentPage 1 and that slot already filled, nothing is
					// requested.
					if (currentFilter.currentPage >= pages.Count || pages[currentFilter.currentPage].Count == 0) {
						doFetch = true;
					}
				}
			} else {
				doFetch = true;
				// Reset cache, it's a different Config Id
				Reset();
			}

			if (doFetch) {
				fetching = true;
				lastFetchConfigId = cid;
				lastFetchedPage = currentFilter.currentPage;

				List<RecordInfo> page;
				if (currentFilter.currentPage < pages.Count) {
					page = pages[currentFilter.currentPage];
				} else {
					// Pads with empty lists so the new list lands at index currentPage: with 1
					// slot and page 3, empty lists are added at 1 and 2 and the new list at 3.
					while (pages.Count < currentFilter.currentPage) {
						pages.Add(new List<RecordInfo>());
					}
					page = new List<RecordInfo>();
					pages.Add(page);
				}
				// The list passed here is the same object stored in pages, which is the one Paint
				// iterates for this page.
				Request.GetMapLeaderBoard(lastFetchConfigId, currentFilter, page, OnFetchSucceed, OnFetchFailed);
			}
		} else {
			// A non-positive config id clears the cache and clears the loading state.
			Reset();
			fetching = false;
		}
	}

	public static void OnFetchSucceed() {
		fetching = false;
	}

	public static void OnFetchFailed() {
		fetching = false;
		fetchFailed = true;
	}

	/// <summary>
	/// Leaves fetching set to true, so Paint shows the loading text rather than "no records" until
	/// a fetch callback, or Get with a non-positive id, clears it.
	/// </summary>
	public static void Reset() {
		lastFetchedPage = -1;
		lastFetchConfigId = -1;
		currentFilter.currentPage = 0;
		currentFilter.numberOfPages = 0;
		pages.Clear();
		fetching = true;
		fetchFailed = false;
	}
	#endregion

	public static Texture2D[] BadgesButtons { get { return instance ? instance.badgesButtons : null; } }

	public static void Paint(params GUILayoutOption[] options) {
		Paint(true, options);
	}

	public static void Paint(bool showPageButtons, params GUILayoutOption[] options) {
		Paint(showPageButtons, true, options);
	}

	public static void Paint(bool showPageButtons, bool showTitle, params GUILayoutOption[] options) {
		Paint(showPageButtons, showTitle, false, options);
	}

	public static void Paint(bool showPageButtons, bool showTitle, bool fitVerticalSpace, params GUILayoutOption[] options) {
		if (Game.GuestMode) {
			GUILayout.Label("Leaderboards not available for Guest users.", Skins.AtmoSkin.LeaderboardLetter);
		} else if (Game.OfflineMode) {
			GUILayout.Label("Leaderboards not available while Offline.", Skins.AtmoSkin.LeaderboardLetter);
		} else {
			GUILayout.BeginVertical();

			if (showTitle) {
				GUILayout.BeginHorizontal();
				GUILayout.Label("Global Leaderboards", Skins.AtmoSkin.Label14);
				GUILayout.FlexibleSpace();
				GUILayout.EndHorizontal();
				GUILayoutEx.DrawHorizontalSeparator();
			}

			scrollPosition = GUILayout.BeginScrollView(scrollPosition, false, false, options);
			GUILayout.BeginVertical();
			int visibleRecords = 0;
			GUIStyle scoreStyle = GUILayoutEx.LabelStyle(15, FontStyle.Normal, TextAnchor.MiddleLeft);
			GUIStyle rankStyle = GUILayoutEx.LabelStyle(15, FontStyle.Normal, TextAnchor.MiddleRight);
			// Guards against a currentPage past the cache, which can happen while padding has not
			// yet reached it.
			if (pages.Count > 0 && currentFilter.currentPage < pages.Count) {
				foreach (RecordInfo record in pages[currentFilter.currentPage]) {
					// The local player's own row gets a highlighted background.
					if (record.userId == Net.LoginId) {
						GUILayout.BeginHorizontal(Skins.AtmoSkin.UserRecordBackground);
					} else {
						GUILayout.BeginHorizontal();
					}
					GUILayout.Space(5);
					++visibleRecords;
					// Rank comes from the page index times DEFAULT_MAX_RESULTS plus the position
					// on the page: the third record on page index 2 shows 23.
					int rank = currentFilter.currentPage * Leaderboard.DEFAULT_MAX_RESULTS + visibleRecords;
					GUILayout.Label(rank.ToString(), rankStyle, GUILayout.Width(40));
					GUILayout.Space(5);
					
					string playerName = StringUtils.ShortenText(User.GetInfo(record.userId).name, 13);
					// An empty name shows the loading text while the user info is still missing.
					GUILayoutEx.UserLink(playerName != string.Empty ? playerName : "loading" + Game.MsgPoints, record.userId, GUILayout.Width(120));
					GUILayout.FlexibleSpace();
					
					GUILayout.Label(record.score.ToString(), scoreStyle);
					GUILayout.Space(5);
					GUILayout.EndHorizontal();
				}
			}

			// Only one status line appears, in this priority: failure first, then loading, then
			// the empty-board message when no row was drawn.
			if (fetchFailed) {
				GUILayout.Label("Leaderboards not available right now.", Skins.AtmoSkin.LeaderboardLetter);
			} else if (fetching) {
                GUILayout.Label("Loading" + Game.MsgPoints, Skins.AtmoSkin.LeaderboardLetter);
			} else if (visibleRecords < 1) {
				GUILayout.BeginHorizontal();
				GUILayout.FlexibleSpace();
				GUILayout.Label("There are no records on this level yet.\nBe the first to play!", Skins.AtmoSkin.LeaderboardLetter);
				GUILayout.FlexibleSpace();
				GUILayout.EndHorizontal();
			}
			GUILayout.EndVertical();
			GUILayout.EndScrollView();
			if (showPageButtons) {
				// Flexible space pushes the page controls to the bottom of the available area.
				if (fitVerticalSpace) {GUILayout.FlexibleSpace();}
				GUILayout.Space(6);
				GUILayout.Label("", Skins.LevelBrowserSkin.HDivider);
				GUILayout.Space(2);
				DrawPageControls();
				GUILayout.Space(2);
				GUILayout.Label("", Skins.LevelBrowserSkin.HDivider);
			}
			if (Rulebook.IsSoloMode && Rulebook.DisallowedAbilityUsed) {
				GUILayout.Space(2);
				GUILayout.BeginHorizontal();
				GUILayout.FlexibleSpace();
				GUILayoutEx.Label("This designer has disabled high scores when using abilities.", Skins.AtmoSkin.Label12, Color.white);
				GUILayout.FlexibleSpace();
				GUILayout.EndHorizontal();
			}
			GUILayout.EndVertical();
		}
	}

	/// <summary>
	/// Examples: Previous from page 0 stays at 0; Last with numberOfPages 5 requests 4, and with 0
	/// pages it requests 0.
	/// </summary>
	public static void ChangePage(PageCommand command) {
		int requestedPage = 0;
		switch (command) {
			case PageCommand.First:
				requestedPage = 0;
				break;
			case PageCommand.Previous:
				requestedPage = Mathf.Max(currentFilter.currentPage - 1, 0);
				break;
			case PageCommand.Next:
				// With no known pages, `numberOfPages` - 1 is -1, so the result is kept at 0 or
				// above. The requested page only changes if it differs from the current one.
				requestedPage = Mathf.Max(Mathf.Min(currentFilter.currentPage + 1, currentFilter.numberOfPages - 1), 0);
				break;
			case PageCommand.Last:
				requestedPage = Mathf.Max(currentFilter.numberOfPages - 1, 0);
				break;
		}
		if (currentFilter.currentPage != requestedPage) {
			DebugEx.Log("Change Page: " + requestedPage + ", Total: " + currentFilter.numberOfPages);
			currentFilter.currentPage = requestedPage;
			// The scroll resets so the new page starts at its top.
			scrollPosition.x = scrollPosition.y = 0;
			Get();
		}
	}
	
	private static void DrawPageControls() {
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		if(GUILayout.Button("", Skins.LevelBrowserSkin.ButtonFirstPage)) {
			ChangePage(PageCommand.First);
		}
		GUILayout.Space(4);
		if(GUILayout.Button("", Skins.AtmoSkin.ButtonPrevious)) {
			ChangePage(PageCommand.Previous);
		}
		GUILayout.Space(10);
		GUILayout.BeginVertical();
		GUILayout.Space(1);
		GUIStyle pageStyle = GUILayoutEx.LabelStyle(12, FontStyle.Normal, TextAnchor.MiddleCenter);
		GUILayout.Label(CurrentVisiblePage + "/" + LastVisiblePage, pageStyle);
		GUILayout.EndVertical();
		GUILayout.Space(8);
		if(GUILayout.Button("", Skins.AtmoSkin.ButtonNext)) {
			ChangePage(PageCommand.Next);
		}
		GUILayout.Space(4);
		if(GUILayout.Button("", Skins.LevelBrowserSkin.ButtonLastPage)) {
			ChangePage(PageCommand.Last);
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	}

	/// <summary>
	/// Reads as (not fetching and the cache has pages) or numberOfPages above zero, and shows the
	/// one-based page: index 2 of 5 appears as "3/5", otherwise "0/0".
	/// </summary>
	public static int CurrentVisiblePage {
		get {
			return (!fetching && pages.Count > 0 || currentFilter.numberOfPages > 0) ? currentFilter.currentPage+1 : 0;
		}
	}

	public static int LastVisiblePage {
		get {
			return (!fetching && pages.Count > 0 || currentFilter.numberOfPages > 0) ? currentFilter.numberOfPages : 0;
		}
	}
}
