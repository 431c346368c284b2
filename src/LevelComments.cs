using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The Comments tab of the level card: one page of a level's comments (Request.GetMapComments),
/// a box where the player writes a comment of their own (Request.PostMapComment), and a delete
/// button on the player's own comments (Request.DeleteMapComment). Like Leaderboard, the page is
/// kept statically for the level that was fetched last.
/// </summary>
public static class LevelComments
{
	public const int DEFAULT_MAX_RESULTS = 10;
	public const int MAX_COMMENT_LENGTH = 500;

	private static List<MessageInfo> comments = new List<MessageInfo>();
	private static MessageFilterInfo currentFilter = NewFilter();
	private static MapInfo lastFetchedMap = null;
	private static bool fetching = false;
	private static bool fetchFailed = false;
	private static bool posting = false;
	private static bool sending = false;
	private static string newComment = string.Empty;
	private static Vector2 scrollPosition = Vector2.zero;

	/// <summary>
	/// Changing the page size drops the page that is shown.
	/// </summary>
	public static int MaxResults { get { return currentFilter.maxResults; } set { currentFilter.maxResults = value; Reset(); } }

	/// <summary>
	/// True while the comment box is open, so typing in it does not also zoom the camera.
	/// </summary>
	public static bool IsPosting { get { return posting; } }

	private static MessageFilterInfo NewFilter()
	{
		MessageFilterInfo filter = new MessageFilterInfo();
		filter.maxResults = DEFAULT_MAX_RESULTS;
		return filter;
	}

	public static void Reset()
	{
		lastFetchedMap = null;
		comments.Clear();
		currentFilter.currentPage = 0;
		currentFilter.numberOfPages = 0;
		scrollPosition = Vector2.zero;
		// After a reset the list reads as loading until a fetch completes.
		fetching = true;
		fetchFailed = false;
		HidePosting();
	}

	/// <summary>
	/// Closes the comment box and forgets what was typed in it.
	/// </summary>
	public static void HidePosting()
	{
		posting = false;
		newComment = string.Empty;
	}

	/// <summary>
	/// Fetches the current page of the level's comments; another level starts at its first page.
	/// </summary>
	public static void Get(MapInfo map)
	{
		if (Game.GuestMode || Game.OfflineMode || map == null)
			return;

		// The card may hold a new MapInfo of the same level, so levels are told apart by id.
		if (lastFetchedMap == null || map.id != lastFetchedMap.id)
		{
			Reset();
			lastFetchedMap = map;
		}
		fetching = true;
		fetchFailed = false;
		// The request fills `comments` in place and sets the page count of the filter.
		Request.GetMapComments(map, comments, currentFilter, OnFetchSucceed, OnFetchFailed);
	}

	private static void OnFetchSucceed()
	{
		fetching = false;
	}

	private static void OnFetchFailed()
	{
		fetching = false;
		fetchFailed = true;
	}

	private static void OnPostSucceed()
	{
		sending = false;
		HidePosting();
		// The new comment is looked for on the first page.
		currentFilter.currentPage = 0;
		Get(lastFetchedMap);
	}

	private static void OnPostFailed()
	{
		// The comment stays in the box, so it can be sent again.
		sending = false;
	}

	private static void OnDeleteSucceed()
	{
		Get(lastFetchedMap);
	}

	/// <summary>
	/// Draws the tab: the comments (options size their scroll view) with the page buttons under them
	/// when showPageButtons, and beside them the comment box or the button that opens it.
	/// </summary>
	public static void Paint(MapInfo map, bool showPageButtons, params GUILayoutOption[] options)
	{
		if (Game.GuestMode)
		{
			GUILayout.Label("Comments not available for Guest users.", Skins.AtmoSkin.LeaderboardLetter);
			return;
		}
		if (Game.OfflineMode)
		{
			GUILayout.Label("Comments not available while Offline.", Skins.AtmoSkin.LeaderboardLetter);
			return;
		}

		MessageInfo toDelete = null;

		GUILayout.BeginHorizontal();
		GUILayout.BeginVertical();
		scrollPosition = GUILayout.BeginScrollView(scrollPosition, false, false, options);
		GUILayout.BeginVertical();
		GUIStyle messageStyle = GUILayoutEx.LabelStyle(13, FontStyle.Normal, TextAnchor.UpperLeft, true, Skins.AtmoSkin.LabelMediumDynamic);
		foreach (MessageInfo comment in comments)
		{
			GUILayout.BeginHorizontal();
			string playerName = StringUtils.ShortenText(User.GetInfo(comment.userId).name, 20);
			// An empty name means the user info has not arrived yet.
			GUILayoutEx.UserLink(playerName != string.Empty ? playerName : "loading" + Game.MsgPoints, comment.userId);
			GUILayout.FlexibleSpace();
			// Players may delete only their own comments.
			if (comment.userId == Net.LoginId && GUILayoutEx.Button("DELETE", Skins.LevelBrowserSkin.ButtonMiniBlue, ButtonSound.yes))
			{
				toDelete = comment;
			}
			GUILayout.EndHorizontal();
			GUILayout.Label(comment.message, messageStyle);
			GUILayoutEx.DrawHorizontalSeparator(Skins.LevelBrowserSkin.HDivider);
		}

		if (fetchFailed)
		{
			GUILayout.Label("Comments not available right now.", Skins.AtmoSkin.LeaderboardLetter);
		}
		else if (fetching)
		{
			GUILayout.Label("Loading" + Game.MsgPoints, Skins.AtmoSkin.LeaderboardLetter);
		}
		else if (comments.Count == 0)
		{
			GUILayout.Label("There are no comments on this level yet.\nBe the first to comment!", Skins.AtmoSkin.LeaderboardLetter);
		}
		GUILayout.EndVertical();
		GUILayout.EndScrollView();
		if (showPageButtons)
		{
			GUILayout.Space(2);
			DrawPageControls();
		}
		GUILayout.EndVertical();

		GUILayout.Space(10);

		GUILayout.BeginVertical(GUILayout.Width(270));
		if (posting)
		{
			newComment = GUILayout.TextArea(newComment, GUILayout.Width(270), GUILayout.Height(120));
			if (newComment.Length > MAX_COMMENT_LENGTH)
			{
				newComment = newComment.Substring(0, MAX_COMMENT_LENGTH);
			}
			GUILayout.Label(newComment.Length + "/" + MAX_COMMENT_LENGTH, GUILayoutEx.LabelStyle(12, FontStyle.Normal, TextAnchor.MiddleRight));
			GUILayout.BeginHorizontal();
			if (GUILayoutEx.Button("CANCEL", Skins.LevelBrowserSkin.Button, ButtonSound.no))
			{
				HidePosting();
			}
			GUILayout.FlexibleSpace();
			// Empty comments are not sent; the request would drop them without an answer.
			bool canSend = !sending && newComment.Trim() != string.Empty;
			if (GUILayoutEx.Button(sending ? "SENDING" + Game.MsgPoints : "SEND", Skins.LevelBrowserSkin.Button, ButtonSound.yes, canSend) && canSend)
			{
				sending = true;
				Request.PostMapComment(map, newComment.Trim(), OnPostSucceed, OnPostFailed);
			}
			GUILayout.EndHorizontal();
		}
		else if (GUILayoutEx.Button("POST A COMMENT", Skins.LevelBrowserSkin.Button, ButtonSound.yes))
		{
			posting = true;
			newComment = string.Empty;
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();

		// Deleted after the list is drawn, as the answer refreshes the list.
		if (toDelete != null)
		{
			Request.DeleteMapComment(map, toDelete, OnDeleteSucceed, OnFetchFailed);
		}
	}

	private static void ChangePage(PageCommand command)
	{
		int requestedPage = 0;
		switch (command)
		{
			case PageCommand.First:
				requestedPage = 0;
				break;
			case PageCommand.Previous:
				requestedPage = Mathf.Max(currentFilter.currentPage - 1, 0);
				break;
			case PageCommand.Next:
				requestedPage = Mathf.Max(Mathf.Min(currentFilter.currentPage + 1, currentFilter.numberOfPages - 1), 0);
				break;
			case PageCommand.Last:
				requestedPage = Mathf.Max(currentFilter.numberOfPages - 1, 0);
				break;
		}
		if (currentFilter.currentPage != requestedPage && lastFetchedMap != null)
		{
			currentFilter.currentPage = requestedPage;
			// A new page scrolls back to the top before the fetch.
			scrollPosition = Vector2.zero;
			Get(lastFetchedMap);
		}
	}

	private static void DrawPageControls()
	{
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		if (GUILayout.Button("", Skins.LevelBrowserSkin.ButtonFirstPage))
		{
			ChangePage(PageCommand.First);
		}
		GUILayout.Space(4);
		if (GUILayout.Button("", Skins.AtmoSkin.ButtonPrevious))
		{
			ChangePage(PageCommand.Previous);
		}
		GUILayout.Space(10);
		// Pages are shown 1-based; 0/0 until the page count is known.
		int pages = currentFilter.numberOfPages;
		GUILayout.Label((pages > 0 ? currentFilter.currentPage + 1 : 0) + "/" + pages, GUILayoutEx.LabelStyle(12, FontStyle.Normal, TextAnchor.MiddleCenter));
		GUILayout.Space(8);
		if (GUILayout.Button("", Skins.AtmoSkin.ButtonNext))
		{
			ChangePage(PageCommand.Next);
		}
		GUILayout.Space(4);
		if (GUILayout.Button("", Skins.LevelBrowserSkin.ButtonLastPage))
		{
			ChangePage(PageCommand.Last);
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
	}
}
