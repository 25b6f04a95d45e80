/*
 * Drag-and-drop for a single piece on the board. The static dragCount, shared by all pieces,
 * allows only one drag at a time, and MenuButton and PullButton also read it. Each drop is
 * reported to the Board through PieceRelease.
 */
using UnityEngine;

public class PieceDragAndDrop : UIDragDropItem
{
	public static int dragCount = 0;
	[HideInInspector]
	public Piece piece;
	[HideInInspector]
	public Board board;
	
	private bool cancel = false;
	
	public void Init()
	{
		if(piece == null)
		{
			piece = gameObject.GetComponent<Piece>();
		}
		if(board == null)
		{
			board = piece.gameObject.transform.parent.GetComponent<Board>();
		}
		// Init resets the shared counter for all pieces, not just this one.
		dragCount = 0;
	}
	
	void OnClick()
	{
		board.PieceSelected(piece);
	}
	
	override protected void OnDragStart()
	{	
		// A drag begins only if the Board allows this piece and no other drag is in progress; the
		// piece is selected first.
		if(board.CanDragPiece(piece) && dragCount == 0)
		{
			board.PieceSelected(piece);
			base.OnDragStart();
		}
	}
	
	override protected void OnDragDropStart()
	{
		if(dragCount == 0)
		{
			dragCount++;
			piece.Float();
			piece.Dragging = true;
			base.OnDragDropStart();
		}
		else if(dragCount != 0)
		{
			// A second drag at the same time is stopped at once, and the Board puts the piece back
			// in place.
			cancel = true;
			StopDragging(piece.gameObject);
			board.PieceReposition(piece);
		}
	}
	
	override protected void OnDragDropMove(Vector2 delta)
	{
		if(board.Flip) {
			// When board.Flip is set, the movement is applied with its sign reversed.
			mTrans.localPosition -= (Vector3) delta;
		}
		else {
			mTrans.localPosition += (Vector3) delta;
		}
	}
	
	/// <summary>
	/// Every surface, and no surface, leads to PieceRelease; the board decides what the drop means.
	/// A cancelled drag never raised the count, so it is not lowered.
	/// </summary>
	override protected void OnDragDropRelease(GameObject surface)
	{
		if(!cancel)
		{
			bool released = false;
			if(surface != null && surface.tag == "MovePoint")
			{
				released = true;
				board.PieceRelease(piece);
			} 
			
			if(!released && surface != null && surface.tag == "Board")
			{
				released = true;
				board.PieceRelease(piece);
			} 
			
			if(!released && surface != null && surface.tag == "Piece")
			{
				released = true;
				board.PieceRelease(piece);
			}
			
			if(!released)
			{
				board.PieceRelease(piece);
			}
			dragCount--;
		}
		cancel = false;
		
		piece.UnFloat();
		piece.Dragging = false;
		
		base.OnDragDropRelease(surface);
	}
}
