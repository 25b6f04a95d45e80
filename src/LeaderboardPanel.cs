/*
 * Toggles the leaderboard panel and, each time it becomes visible, opens the top-players tab,
 * which fetches only if its grid is empty.
 */
using UnityEngine;

public class LeaderboardPanel : MonoBehaviour
{
	public Leaderboard Leaderboard;

	public void ToggleActive()
	{
		gameObject.SetActive (!gameObject.activeSelf);

		if (gameObject.activeSelf)
		{
			Leaderboard.TopPlayerClick();
		}
	}
}
