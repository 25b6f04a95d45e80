/*
 * Shows the winning side's king and spins it. SetRedWin picks red or black, and Start shows the
 * piece and restarts the rotation tween.
 */
using UnityEngine;

public class WinEffect : MonoBehaviour {
	public UISprite WinPiece;
	public TweenRotation TweenRotation;
	
	
	public void SetRedWin(bool win)
	{
		if(win)
		{
			WinPiece.spriteName = "RedKing";
		} 
		else
		{
			WinPiece.spriteName = "BlackKing";
		}
	}
	
	/// <summary>
	/// Because it is named Start, Unity also calls it once when the component first runs.
	/// </summary>
	public void Start()
	{
		WinPiece.gameObject.SetActive(true);
		TweenRotation.enabled = true;
		TweenRotation.ResetToBeginning();
	}
	
	public void Hide()
	{
		WinPiece.gameObject.SetActive(false);
	}
}
