/*
 * Keeps a 9 by 10 grid of piece objects for the board view and maps each cell index (row * 9 +
 * column) to a local position between the corner markers and back. Pieces are taken from and
 * returned to a PiecePool. SetBoard clears the grid and fills it from an engine array. The
 * MovePiece overloads tween a piece and change the grid array only in the tween's finish callback.
 * UpdateSize rescales every stored length so later lookups match the resized board.
 */
using UnityEngine;

public class BoardData
{
	public const int NUMBER_OF_COLUMN = 9;
	public const int NUMBER_OF_ROW = 10;
	public const int NUMBER_OF_CELL = 90;

	private float x;
	private float y;
	private float width;
	private float height;
	private float cellWidth;
	private float cellHeight;

	/// <summary>
	/// Indexed by row * 9 + column; a null entry is an empty cell.
	/// </summary>
	private Piece[] boardPieces;
	private GameObject boardObject;

	/// <summary>
	/// Distance at which a move reaches the full animation time, kept at 2.5 cell heights for
	/// GetDuration.
	/// </summary>
	private float maxAnimationLength;

	private PiecePool piecePool;

	#region Public methods
	/// <summary>
	/// The board is taken to be the corner markers' parent, and their local positions are used.
	/// Only TopLeft, TopRight and BottomRight set the geometry; all four markers are hidden
	/// afterwards.
	/// </summary>
	public BoardData(Transform TopLeft, Transform TopRight, Transform BottomLeft, Transform BottomRight, GameObject piecePrototype)
	{
		boardObject = TopLeft.parent.gameObject;

		Vector3 topLeft = TopLeft.localPosition;
		x = topLeft.x;
		y = topLeft.y;

		width = TopRight.localPosition.x - x;
		height = BottomRight.localPosition.y - y;

		// Cells sit on grid points, so 9 columns have 8 gaps and 10 rows have 9; a width of 800
		// gives cellWidth 100.
		cellWidth = width / (NUMBER_OF_COLUMN - 1);
		cellHeight = height / (NUMBER_OF_ROW - 1);

		maxAnimationLength = cellHeight * 2.5f;

		boardPieces = new Piece[NUMBER_OF_CELL];

		piecePool = new PiecePool(piecePrototype);
		
		TopLeft.gameObject.SetActive(false);
		TopRight.gameObject.SetActive(false);
		BottomLeft.gameObject.SetActive(false);
		BottomRight.gameObject.SetActive(false);
	}

	/// <summary>
	/// Scales origin and size by ratio and recomputes the derived values from them, so a ratio of 2
	/// doubles every cell spacing; the pool is given the same ratio.
	/// </summary>
	public void UpdateSize(float ratio)
	{
		x = x * ratio;
		y = y * ratio;
		width = width * ratio;
		height = height * ratio;

		cellWidth = width / (NUMBER_OF_COLUMN - 1);
		cellHeight = height / (NUMBER_OF_ROW - 1);
		maxAnimationLength = cellHeight * 2.5f;
	
		piecePool.UpdateSize(ratio);
	}

	/// <summary>
	/// Row 0 lies at y + height, and each later row steps back by cellHeight. Example: index 20
	/// gives column 20 % 9 = 2 and row 20 / 9 = 2, so the point is (x + 2 * cellWidth, y + height -
	/// 2 * cellHeight).
	/// </summary>
	public Vector3 GetPositionFromIndex(int index)
	{
		float indexX = index % NUMBER_OF_COLUMN;
		float indexY = index / NUMBER_OF_COLUMN;
		
		return new Vector3(indexX * cellWidth + x, y + height - indexY * cellHeight, 0);
	}

	public int GetIndexFromPosition(Piece p)
	{
		Vector3 position = p.gameObject.transform.localPosition;
		// Adding half a cell before the integer cast rounds the position to the nearest grid
		// point.
		int indexX = (int) ((position.x - x + cellWidth / 2) / cellWidth);
		int indexY = (int) ((y + height + cellHeight / 2 - position.y) / cellHeight);
		
		return indexY * NUMBER_OF_COLUMN + indexX;
	}

	public int GetIndexX(int index)
	{
		return index % NUMBER_OF_COLUMN;
	}

	public int GetIndexY(int index)
	{
		return index / NUMBER_OF_COLUMN;
	}

	public int GetIndex(int indexX, int indexY)
	{
		return indexY * NUMBER_OF_COLUMN + indexX;
	}

	public bool IsOutSideBoard(Piece p)
	{
		Vector3 position = p.gameObject.transform.localPosition;
		int indexX = (int) ((position.x - x + cellWidth / 2) / cellWidth);
		if (indexX < 0 || indexX >= NUMBER_OF_COLUMN)
		{
			return true;
		}
		int indexY = (int) ((y + height + cellHeight / 2 - position.y) / cellHeight);
		if (indexY < 0 || indexY >= NUMBER_OF_ROW)
		{
			return true;
		}
		return false;
	}

	public Piece[] GetBoardPieces ()
	{
		return boardPieces;
	}

	public void ClearBoard()
	{
		for (int i = 0; i < boardPieces.Length; i ++)
		{
			if (boardPieces[i] != null)
			{
				piecePool.Free(boardPieces[i]);
				boardPieces[i] = null;
			}
		}
	}
	
	public Piece CreatePieceIfNotExist(int x, int y, int piece)
	{
		int id = x + y * NUMBER_OF_COLUMN;
		return CreatePieceIfNotExist(id, piece);
	}

	/// <summary>
	/// Returns a piece only when it creates one. A value that maps to None returns null and leaves
	/// the cell unchanged, and an occupied cell only has its type changed before returning null.
	/// </summary>
	public Piece CreatePieceIfNotExist(int id, int piece)
	{
		Piece.PieceType type = Piece.FromEngineType(piece);
		if (type == Piece.PieceType.None)
		{
			return null;
		}
		if (boardPieces[id] != null)
		{
			boardPieces[id].SetPieceType(type);
			return null;
		}
		GameObject go = piecePool.Obtain();
		boardPieces[id] = go.GetComponent<Piece>();
		boardPieces[id].SetPieceType(type);
		boardPieces[id].Index = id;
		
		go.transform.parent = boardObject.transform;
		go.layer = boardObject.layer;
		
		// Set random start point
		int randId = Random.Range(0, NUMBER_OF_CELL);
		// One redraw makes it unlikely that the piece starts on its own cell, so it usually slides
		// in from elsewhere.
		if (randId == id)
		{
			randId = Random.Range(0, NUMBER_OF_CELL);
		}
		go.transform.localPosition = GetPositionFromIndex(randId);

		Vector3 pos = GetPositionFromIndex(id);
		float duration = Setting.FastPieceAnimation ? Setting.FAST_ANIMATION_PIECE_TIME : Setting.ANIMATION_PIECE_TIME;
		// Clearing onFinished drops any callback still attached to a pooled object's tween from an
		// earlier move.
		TweenPosition.Begin(go, duration, pos, false).onFinished.Clear();
		
		
		go.transform.localScale = Vector3.one;
		go.transform.localRotation = Quaternion.identity;
		go.GetComponent<PieceDragAndDrop>().Init();
		
		return boardPieces[id];
	}

	/// <summary>
	/// Until the tween ends, boardPieces still shows fp on fid and any piece on tid; at the end,
	/// whatever sits on tid goes back to the pool.
	/// </summary>
	public Piece MovePiece(int fid, int tid)
	{
		if (boardPieces[fid])
		{
			// Move 1 piece
			Piece fp = boardPieces[fid];

			// Animation
			Vector3 toPos = GetPositionFromIndex(tid);
			TweenPosition tween = TweenPosition.Begin (fp.gameObject, GetDuration (fp.gameObject.transform.localPosition, toPos), toPos, false);
			fp.Float();

			fp.PlayMoveSound();

			tween.SetOnFinished(delegate
			{
				if (boardPieces[tid] != null)
				{
					fp.PlayCapturedSound();

					piecePool.Free(boardPieces[tid]);
					boardPieces[tid] = null;
				}
				boardPieces[tid] = fp;
				boardPieces[fid] = null;
				fp.SetPositionIndex(GetPositionFromIndex(tid), tid);
				fp.UnFloat();
				
				// Remove all event after animation, reset tween
				tween.enabled = false;
				tween.onFinished.Clear();
				
			});
		}
		return null;
	}

	public Piece MovePiece(int fx, int fy, int tx, int ty)
	{
		int fid = fx + fy * NUMBER_OF_COLUMN;
		int tid = tx + ty * NUMBER_OF_COLUMN;
		return MovePiece (fid, tid);
	}

	/// <summary>
	/// A nonzero type puts a new piece of that engine type on the source cell, and that piece
	/// replaces the null the cell would otherwise get when the tween ends. It is returned; null is
	/// returned when type is 0 or fid is empty.
	/// </summary>
	public Piece MovePiece(int fx, int fy, int tx, int ty, int type)
	{
		int fid = fx + fy * NUMBER_OF_COLUMN;
		int tid = tx + ty * NUMBER_OF_COLUMN;

		if (boardPieces[fid])
		{
			// Move 1 piece
			Piece fp = boardPieces[fid];
			Piece tp = null;
				
			// Animation
			Vector3 toPos = GetPositionFromIndex(tid);
			TweenPosition tween = TweenPosition.Begin (fp.gameObject, GetDuration (fp.gameObject.transform.localPosition, toPos), toPos, false);
			fp.Float();
				
			fp.PlayMoveSound();

			if (type != 0)
			{
				// Create eaten piece
				GameObject go = piecePool.Obtain();
				go.transform.parent = boardObject.transform;
				go.layer = boardObject.layer;

				go.transform.localPosition = GetPositionFromIndex(fid);
				go.transform.localScale = Vector3.one;
				go.transform.localRotation = Quaternion.identity;

				go.GetComponent<PieceDragAndDrop>().Init();
				tp = go.GetComponent<Piece>();
				tp.SetPieceType(Piece.FromEngineType(type));
				tp.Index = fid;
			}
			
			tween.SetOnFinished(delegate
			{
				if (boardPieces[tid] != null)
				{
					piecePool.Free(boardPieces[tid]);
					boardPieces[tid] = null;
				}
				boardPieces[tid] = fp;
				boardPieces[fid] = tp;
				fp.SetPositionIndex(GetPositionFromIndex(tid), tid);
				fp.UnFloat();
				
				// Remove all event after animation, reset tween
				tween.enabled = false;
				tween.onFinished.Clear();
			});
			return tp;
		}
		return null;
	}

	/// <summary>
	/// Moves up to the limit take time in proportion to distance: with cellHeight 40 the limit is
	/// 100, so a distance of 50 takes half of ANIMATION_PIECE_TIME. Longer moves, and every move in
	/// fast mode, take the fixed time.
	/// </summary>
	public float GetDuration(Vector3 currentPos, Vector3 targetPos)
	{
		float dist = Vector3.Distance (currentPos, targetPos);
		if (dist > maxAnimationLength)
		{
			return Setting.FastPieceAnimation ? Setting.FAST_ANIMATION_PIECE_TIME : Setting.ANIMATION_PIECE_TIME;
		}
		else if (Setting.FastPieceAnimation)
		{
			return Setting.FAST_ANIMATION_PIECE_TIME;
		}
		return Setting.ANIMATION_PIECE_TIME * dist / maxAnimationLength;
	}

	/// <summary>
	/// Entry i fills cell i. Clearing first returns all pieces to the pool, so no cell is already
	/// occupied when it is filled.
	/// </summary>
	public void SetBoard(int[] board)
	{
		ClearBoard ();

		for (int i = 0; i < board.Length; i++)
		{
			CreatePieceIfNotExist(i, board[i]);
		}
	}
	#endregion
}
