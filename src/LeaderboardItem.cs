/*
 * One leaderboard row: sets rank, name and score labels, and tints the background pale yellow for
 * the current player, white for everyone else.
 */
using UnityEngine;

public class LeaderboardItem : MonoBehaviour {

	public UILabel Position;
	public UILabel Name;
	public UILabel Score;

	public UISprite Bg;

	public void SetPosition(int pos)
	{
		Position.text = pos.ToString ();
	}

	public void SetName(string name)
	{
		Name.text = name;
	}

	public void SetScore(int score)
	{
		Score.text = score.ToString ();
	}

	public void SetCurrentPlayer(bool current)
	{
		if (current)
		{
			Bg.color = new Color32(255, 230, 144, 255);
		}
		else
		{
			Bg.color = Color.white;
		}
	}

}
