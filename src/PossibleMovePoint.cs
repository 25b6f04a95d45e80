/*
 * A move target on the board that reports its Index to the parent Board when it is selected.
 */
using UnityEngine;
using System.Collections;

public class PossibleMovePoint : MonoBehaviour {
	Board board;
	
	[HideInInspector]
	public int Index;

	// Use this for initialization
	void Start () {
		StartCoroutine(PostStart());
	}
	
	IEnumerator PostStart()
	{
		yield return 0;
		// The Board is looked up one frame after Start, so a selection before then does nothing.
		board = this.gameObject.transform.parent.GetComponent<Board>();
	}
	
	void OnSelect(bool selected)
	{
		if(board != null)
		{
			board.MovePointSelected(Index);
		}
	}
}
