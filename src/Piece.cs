/*
 * One board piece: its type, sprite, board index, sounds and draw depth. SetPieceType keeps the
 * sprite and the stored type in step. FromEngineType turns an engine piece code into a PieceType.
 * Float and UnFloat raise the sprite depth while the piece is dragged and then restore it.
 */
using UnityEngine;

public class Piece : MonoBehaviour {
	/// <summary>
	/// IsRedPiece and IsBlackPiece test ranges over this order. Members must stay grouped by color,
	/// with each king first and each pawn last.
	/// </summary>
	public enum PieceType {
		None, RedKing, RedAdvisor, RedBishop, RedRook, RedKnight, RedCannon, RedPawn,
		BlackKing, BlackAdvisor, BlackBishop, BlackRook, BlackKnight, BlackCannon, BlackPawn
	};
	
	private PieceType type = PieceType.None;
	
	public UISprite Sprite;
	[HideInInspector]
	public int Index;

	[HideInInspector]
	public bool Dragging = false;
	
	public AudioSource CapturedSound;
	public AudioSource MoveSound;
	public AudioSource WrongSound;
	
	const int PIECE_DEPTH = 5;
	const int PIECE_TOP = 10;
	
	public void SetPieceType(PieceType type)
	{
		// Each sprite name equals the name of the enum member; None clears the sprite.
		switch(type)
		{
		case PieceType.RedKing:
			Sprite.spriteName = "RedKing";
			break;
		case PieceType.RedAdvisor:
			Sprite.spriteName = "RedAdvisor";
			break;
		case PieceType.RedBishop:
			Sprite.spriteName = "RedBishop";
			break;
		case PieceType.RedRook:
			Sprite.spriteName = "RedRook";
			break;
		case PieceType.RedKnight:
			Sprite.spriteName = "RedKnight";
			break;
		case PieceType.RedCannon:
			Sprite.spriteName = "RedCannon";
			break;
		case PieceType.RedPawn:
			Sprite.spriteName = "RedPawn";
			break;
		case PieceType.BlackKing:
			Sprite.spriteName = "BlackKing";
			break;
		case PieceType.BlackAdvisor:
			Sprite.spriteName = "BlackAdvisor";
			break;
		case PieceType.BlackBishop:
			Sprite.spriteName = "BlackBishop";
			break;
		case PieceType.BlackRook:
			Sprite.spriteName = "BlackRook";
			break;
		case PieceType.BlackKnight:
			Sprite.spriteName = "BlackKnight";
			break;
		case PieceType.BlackCannon:
			Sprite.spriteName = "BlackCannon";
			break;
		case PieceType.BlackPawn:
			Sprite.spriteName = "BlackPawn";
			break;
		case PieceType.None:
			Sprite.spriteName = string.Empty;
			break;
		}
		
		this.type = type;
	}
	
	public PieceType GetPieceType()
	{
		return type;
	}
	
	/// <summary>
	/// Engine codes are not in enum order: 0x0B gives RedKnight and 0x0C gives RedRook, the reverse
	/// of the enum. Any code not listed here, such as 0x0F, throws a UnityException.
	/// </summary>
	public static PieceType FromEngineType(int type)
	{
		if(type == 0x00)
		{
			return PieceType.None;
		}
		else if(type == 0x08)
		{
			return PieceType.RedKing;
		}
		else if(type == 0x09)
		{
			return PieceType.RedAdvisor;
		}
		else if(type == 0x0A)
		{
			return PieceType.RedBishop;
		}
		else if(type == 0x0B)
		{
			return PieceType.RedKnight;
		}
		else if(type == 0x0C)
		{
			return PieceType.RedRook;
		}
		else if(type == 0x0D)
		{
			return PieceType.RedCannon;
		}
		else if(type == 0x0E)
		{
			return PieceType.RedPawn;
		}
		else if(type == 0x10)
		{
			return PieceType.BlackKing;
		}
		else if(type == 0x11)
		{
			return PieceType.BlackAdvisor;
		}
		else if(type == 0x12)
		{
			return PieceType.BlackBishop;
		}
		else if(type == 0x13)
		{
			return PieceType.BlackKnight;
		}
		else if(type == 0x14)
		{
			return PieceType.BlackRook;
		}
		else if(type == 0x15)
		{
			return PieceType.BlackCannon;
		}
		else if(type == 0x16)
		{
			return PieceType.BlackPawn;
		}
		else
		{
			throw new UnityException("Unknown piece type " + type);
		}
	}
	
	public void PlayCapturedSound()
	{
		CapturedSound.Play();
	}
	
	public void PlayMoveSound()
	{
		MoveSound.Play();
	}
	
	public void PlayWrongSound()
	{
		WrongSound.Play();
	}
	
	public bool IsRedPiece()
	{
		// For example, RedRook lies between RedKing and RedPawn, so it counts as red; None is
		// neither red nor black.
		return type >= PieceType.RedKing && type <= PieceType.RedPawn;
	}
	
	public bool IsBlackPiece()
	{
		return type >= PieceType.BlackKing && type <= PieceType.BlackPawn;
	}
	
	public void SetPositionIndex(Vector3 localPos, int index)
	{
		this.gameObject.transform.localPosition = localPos;
		this.Index = index;
	}
	
	public void Float()
	{
		// PIECE_TOP 10 is above the resting PIECE_DEPTH 5, so the floating piece draws over pieces
		// at rest.
		Sprite.depth = PIECE_TOP;
	}
	
	public void UnFloat()
	{
		Sprite.depth = PIECE_DEPTH;
	}
}
