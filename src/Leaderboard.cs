/*
 * Shows two PlayFab leaderboards on the "score" statistic, the top 20 and the 20 around the
 * current player, each in its own grid. A tab click loads its grid only while that grid is empty,
 * otherwise it just scrolls back to the top. Success callbacks build one row per entry, tint the
 * current player's row, and add rows to createdItems so ClearLeaderBoard can remove both grids'
 * rows together.
 */
using UnityEngine;
using System.Collections.Generic;

public class Leaderboard : MonoBehaviour
{
	public GameObject LeaderboardItemPrefab;
	public UIGrid TopPlayersGrid;
	public UIGrid YourPositionGrid;
	public UIScrollView TopPlayersScrollView;
	public UIScrollView YourPositionScrollView;

	/// <summary>
	/// Blocks a second request while one is in flight; cleared in the success callbacks and in
	/// OnLeaderboardError.
	/// </summary>
	private bool busy = false;

	public BusyDialog BusyDialog;

	/// <summary>
	/// Holds the rows of both grids.
	/// </summary>
	private List<GameObject> createdItems = new List<GameObject>(40);

	void Start()
	{
		TopPlayerClick ();
	}

	public void ClearLeaderBoard()
	{
		foreach (GameObject go in createdItems)
		{
			// Unity destroys objects at the end of the frame, so a childCount check later in the
			// same frame still sees these rows.
			Destroy(go);
		}
		createdItems.Clear ();
	}

	public void TopPlayerClick()
	{
		if (busy)
			return;

		// An empty grid means it was never loaded, so each grid is fetched once until cleared.
		if (TopPlayersGrid.gameObject.transform.childCount == 0)
		{
			GetLeaderboardData ();
		}
		else
		{
			TopPlayersScrollView.ResetPosition();
		}
	}

	public void YourPositionClick()
	{
		if (busy)
			return;

		if (YourPositionGrid.gameObject.transform.childCount == 0)
		{
			GetPlayerScoresData ();
		}
		else
		{
			YourPositionScrollView.ResetPosition();
		}

	}

	void GetLeaderboardData()
	{
		busy = true;
		BusyDialog.Show (30f);

		var request = new PlayFab.ClientModels.GetLeaderboardRequest { 
			StatisticName = "score", 
			MaxResultsCount = 20
		};

		PlayFab.PlayFabClientAPI.GetLeaderboard(request, GetLeaderboardCallback, OnLeaderboardError);
	}

	void GetPlayerScoresData()
	{
		busy = true;
		BusyDialog.Show (30f);

		var request = new PlayFab.ClientModels.GetLeaderboardAroundCurrentUserRequest 
		{ 
			StatisticName = "score", 
			MaxResultsCount = 20 
		};

		PlayFab.PlayFabClientAPI.GetLeaderboardAroundCurrentUser(request, GetLeaderboardAroundCurrentPlayerCallback, OnLeaderboardError);
	}

	public void Reposition()
	{
		TopPlayersGrid.Reposition ();
		TopPlayersScrollView.ResetPosition ();

		YourPositionGrid.Reposition ();
		YourPositionScrollView.ResetPosition ();
	}

	/// <summary>
	/// A failed request lets the tabs ask again; the error goes on to the global handler, as it
	/// does for a request without an error callback.
	/// </summary>
	private void OnLeaderboardError(PlayFab.PlayFabError error)
	{
		busy = false;
		if (PlayFab.PlayFabSettings.GlobalErrorHandler != null)
		{
			PlayFab.PlayFabSettings.GlobalErrorHandler(error);
		}
	}

	private void GetLeaderboardCallback(PlayFab.ClientModels.GetLeaderboardResult result)
	{
		busy = false;
		foreach (var item in result.Leaderboard)
		{
			GameObject go = NGUITools.AddChild(this.TopPlayersGrid.gameObject, LeaderboardItemPrefab);
			LeaderboardItem li = go.GetComponent<LeaderboardItem>();
			li.SetName(item.DisplayName);
			// PlayFab positions start at 0; adding 1 shows the leader as rank 1.
			li.SetPosition(item.Position + 1);
			li.SetScore(item.StatValue);

			// The row matching the signed-in player's PlayFab id gets the highlight color.
			if (Setting.PlayFabId.Equals(item.PlayFabId))
			{
				li.SetCurrentPlayer(true);
			}
			else
			{
				li.SetCurrentPlayer(false);
			}

			createdItems.Add(go);
		}

		TopPlayersGrid.Reposition ();
		TopPlayersScrollView.ResetPosition ();

		BusyDialog.Hide ();
	}

	private void GetLeaderboardAroundCurrentPlayerCallback(PlayFab.ClientModels.GetLeaderboardAroundCurrentUserResult result)
	{
		busy = false;
		foreach (var item in result.Leaderboard)
		{
			GameObject go = NGUITools.AddChild(this.YourPositionGrid.gameObject, LeaderboardItemPrefab);
			LeaderboardItem li = go.GetComponent<LeaderboardItem>();
			li.SetName(item.DisplayName);
			li.SetPosition(item.Position + 1);
			li.SetScore(item.StatValue);
			
			if (Setting.PlayFabId.Equals(item.PlayFabId))
			{
				li.SetCurrentPlayer(true);
			}
			else
			{
				li.SetCurrentPlayer(false);
			}

			createdItems.Add(go);
		}

		YourPositionGrid.Reposition ();
		YourPositionScrollView.ResetPosition ();

		BusyDialog.Hide ();
	}
}
