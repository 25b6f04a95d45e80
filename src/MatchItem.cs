/*
 * Represents one row in a list of active matches. It shows the row's position and the two player
 * ids, reports clicks to its ActiveMatches owner, and tints its background when marked current.
 */
using UnityEngine;

public class MatchItem : MonoBehaviour
{
	public UILabel PosLb;
	public UILabel Content;
	public UISprite Bg;
	[HideInInspector]
	public string uid1;
	[HideInInspector]
	public string uid2;
	[HideInInspector]
	public bool current;
	[HideInInspector]
	public ActiveMatches ActiveMatches;

	void OnClick()
	{
		ActiveMatches.SetSelectedMatch (this);
	}

	public void SetPos(int pos)
	{
		PosLb.text = pos.ToString ();
	}

	public void SetContent(string uid1, string uid2)
	{
		this.uid1 = uid1;
		this.uid2 = uid2;
		
		Content.text = uid1 + " .vs. " + uid2;
	}

	/// <summary>
	/// Reads current, which must be set before this call. A current row gets a pale yellow tint,
	/// and any other row turns white.
	/// </summary>
	public void SetSelected()
	{
		if (current) {
			Bg.color = new Color32(255, 230, 144, 255);
		} else {
			Bg.color = Color.white;
		}
	}
}
