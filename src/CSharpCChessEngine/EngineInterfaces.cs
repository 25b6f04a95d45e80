/*
 * Interfaces that split a board-game engine into three roles. IEngineApi is what the game calls:
 * it loads positions from FEN or PGN text, validates, makes, undoes and redoes moves, and sets
 * mode, level and handicap. Moves can be given as one int or as from and to coordinates. Board
 * updates, hint moves, responses and game-over states go to the IEngineCallBack passed to
 * setCallBack. IEngineSearch is the move-search side, run with a depth and a time in milliseconds.
 */
using System.Collections.Generic;

namespace CSharpCChessEngine {
	public interface IEngineApi {
		void enablePonder(bool ponder);
		int[] getBoard();
		string getFen();
		int getMoveNumber();
		int getGameMode();
		GameState getGameState();
		string getPgn();
		void dispose();
		int getPieceAt(int x, int y);
		List<int> getPosibleMoves(int sqSrc);
		bool inCheck();
		bool init();
		bool isHumanToMove();
		bool isRedTurn();
		bool isPieceSameSideWithPlayer(int pc);
		bool isThinking();
		bool isValidMove(int move);
		bool isValidMove(int fx, int fy, int tx, int ty);
		void loadGame(string fen);
		void loadPgnGame(string pgn);
		void makeMove(int move);
		void makeMove(int fx, int fy, int tx, int ty);
		void newGame();
		void redoMove();
		void requestHint();
		void setCallBack(IEngineCallBack engineCallBack);
		void setDelayForAnimation(bool delay);
		void setGameMode(int mode);
		void setHandicap(int handicap);
		void setLv(int lv);
		void stopMove();
		void undoMove();
		void update();
	}

	public interface IEngineCallBack {
		void reportGameOver(int gameState);
		void reportHintMove(int fx, int fy, int tx, int ty);
		void reportResponse(int resp);
		void updateBoard(int moveNum, bool redMove, int[] board, Move lastMove, Move redoMove, Move undoMove);
	}

	public interface IEngineSearch {
		void enablePonder(bool ponder);
		void forceStop();
		void dispose();
		bool hasDrawOffer();
		void init();
		bool isEngineResign();
		void refresh();
		int searchMain(int depth, int millis);
		int suggestMove();
	}
}
