/*
 * Waits one frame after Start, then splits the left menu's width into three equal cells and sizes
 * the grid and the three claim buttons to match.
 */
using UnityEngine;
using System.Collections;

public class ClaimGrid : MonoBehaviour 
{
	public UIGrid Grid;
	public UIWidget LeftMenu;
	public ButtonResizer ClaimWin;
	public ButtonResizer ClaimDraw;
	public ButtonResizer ClaimLose;

	// Use this for initialization
	void Start () 
	{
		StartCoroutine (PostStart ());
	}

	IEnumerator PostStart()
	{
		yield return 0;
		float w = LeftMenu.width / 3f;
		Grid.cellWidth = w;
		ClaimWin.SetWidth((int)w);
		ClaimDraw.SetWidth((int)w);
		ClaimLose.SetWidth((int)w);
		Grid.Reposition();
	}
}
