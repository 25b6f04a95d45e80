using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Routes menu buttons to the board and ignores them while any piece is being dragged.
/// </summary>
public class GameContainer : MonoBehaviour 
{
	[HideInInspector]
	public readonly bool FALSE = false;
	[HideInInspector]
	public readonly bool TRUE = true;

	public ChatDialog ChatDialog;
	// Board
	public Board board;
	private Transform boardTransform;

	private List<Piece> allPieces;

	// Rotation
	private bool boardFlip;
	private bool redFlip;
	private bool blackFlip;

	public InfomationDialog InfoDialog;

	// Init when start app
	private void Start ()
	{
		// Reused for every flip so that collecting child pieces does not allocate a new list each
		// time.
		allPieces = new List<Piece>(32);
		boardTransform = board.gameObject.transform;
	}

	#region Public methods
	/// <summary>
	/// Call this method to go back to menu scene.
	/// </summary>
	public void ToMenuForce()
	{
		// Loads the menu straight away with no confirmation and without saving.
		Application.LoadLevel("Menu");
	}

	/// <summary>
	/// Leave game without saving current session, use only when Finished or Surrendered.
	/// </summary>
	public void ToMenu()
	{
		InfoDialog.HideExe(false);
		InfoDialog.SetTitle(Localization.Get("quitGame"));
		InfoDialog.SetContent(Localization.Get("quitGameMsg"));
		InfoDialog.AddButton("Ok", ToMenuForce, false);
		InfoDialog.AddButton(Localization.Get("cancel"), InfoDialog.Hide, false);
		InfoDialog.Show();
	}

	/// <summary>
	/// Undo the move, only available in free game
	/// </summary>
	public void Undo()
	{
		if (PieceDragAndDrop.dragCount == 0)
		{
			board.Undo ();
		}
	}

	/// <summary>
	/// Redo the move, only available in free game
	/// </summary>
	public void Redo()
	{
		if (PieceDragAndDrop.dragCount == 0)
		{
			board.Redo ();
		}
	}

	public void ClaimWin()
	{
		if (PieceDragAndDrop.dragCount == 0)
		{
			board.ClaimWin ();
		}
	}

	public void ClaimDraw()
	{
		if (PieceDragAndDrop.dragCount == 0)
		{
			board.ClaimDraw ();
		}
	}

	public void ClaimLose()
	{
		if (PieceDragAndDrop.dragCount == 0)
		{
			board.ClaimLose ();
		}
	}

	public void ReMatch()
	{
		if (PieceDragAndDrop.dragCount == 0)
		{
			// Online, the rematch button opens chat instead of restarting the board.
			if (board.IsOnline())
			{
				OpenChat();
			}
			else
			{
				board.ReMatch();
			}
		}
	}
	
	public void OpenChat()
	{
		if (PieceDragAndDrop.dragCount == 0 && !ChatDialog.gameObject.activeSelf)
		{
			ChatDialog.SenderUsername = NetworkService.GetInstance().Username;
			ChatDialog.SetTarget(NetworkService.GetInstance().oppName);
			ChatDialog.gameObject.SetActive(true);
			ChatDialog.LoadHistory();
		}
	}

	/// <summary>
	/// Rotates the board.
	/// </summary>
	public void RotateBoard()
	{
		if (PieceDragAndDrop.dragCount == 0)
		{
			FlipBoard (!boardFlip);
		}
	}
	
	/// <summary>
	/// Rotates the red pieces.
	/// </summary>
	public void RotateRed()
	{
		if (PieceDragAndDrop.dragCount == 0)
		{
			FlipRed (!redFlip);
		}
	}
	
	/// <summary>
	/// Rotates the black pieces.
	/// </summary>
	public void RotateBlack()
	{
		if (PieceDragAndDrop.dragCount == 0)
		{
			FlipBlack (!blackFlip);
		}
	}

	/// <summary>
	/// The flag is copied to the board so it knows the view is turned 180 degrees.
	/// </summary>
	public void FlipBoard(bool flip)
	{
		if (PieceDragAndDrop.dragCount == 0)
		{
			boardFlip = flip;
			board.Flip = flip;
			if (flip)
			{
				boardTransform.localRotation = Quaternion.Euler(0, 0, 180);
			}
			else
			{
				boardTransform.localRotation = Quaternion.Euler(0, 0, 0);
			}
		}
	}

	public void FlipRed(bool flip)
	{
		if (PieceDragAndDrop.dragCount == 0)
		{
			allPieces.Clear();
			// Pieces are collected again on every call because pieces can be created or freed
			// between flips.
			board.transform.GetComponentsInChildren<Piece>(allPieces);
			redFlip = flip;
			board.RedFlip = flip;
			for (int i = 0, len = allPieces.Count; i < len; i++)
			{
				Piece piece = allPieces[i];
				// check if it's a red piece
				if (piece.IsRedPiece())
				{
					if (flip)
					{
						// Turning pieces 180 degrees keeps them upright on a rotated board or for
						// a player on the far side.
						piece.transform.localRotation = Quaternion.Euler(0, 0, 180);
					}
					else
					{
						piece.transform.localRotation = Quaternion.Euler(0, 0, 0);
					}
				}
			}
		}
	}

	public void FlipBlack(bool flip)
	{
		if (PieceDragAndDrop.dragCount == 0)
		{
			allPieces.Clear();
			board.transform.GetComponentsInChildren<Piece>(allPieces);
			blackFlip = flip;
			board.BlackFlip = flip;
			for (int i = 0, len = allPieces.Count; i < len; i++)
			{
				Piece piece = allPieces[i];
				// check if it's a black piece
				if (piece.IsBlackPiece())
				{
					if (flip)
					{
						piece.transform.localRotation = Quaternion.Euler(0, 0, 180);
					}
					else
					{
						piece.transform.localRotation = Quaternion.Euler(0, 0, 0);
					}
				}
			}
		}
	}
	#endregion
}
