/*
 * Tests the Chinese chess (xiangqi) engine through its API alone, with no scenes: legality per
 * piece, answering check, end results, FEN and PGN round trips, undo and redo, and computer moves.
 * Each test loads a position with Load, acts on the engine, and checks the Recorder. The
 * Recorder's lists grow by one entry per updateBoard call, so index n is the nth board report, and
 * 0 is the report made at load. Computer moves come from polling update on the test thread in
 * RunComputer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CSharpCChessEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The engine driven through EngineApi the way Board drives it: a callback that records what it
    /// is told, positions loaded in mode 2, moves in coordinates (file a-i, rank 0-9 from red's side).
    /// </summary>
    public class EngineTests
    {
        /// <summary>
        /// The standard opening position, written with the n and b letters that getFen produces.
        /// </summary>
        private const string Start = "rnbakabnr/9/1c5c1/p1p1p1p1p/9/9/P1P1P1P1P/1C5C1/9/RNBAKABNR w - - 0 1";
        /// <summary>
        /// Only the placement is given; Load appends " w - - 0 1", so red moves first.
        /// </summary>
        private const string MateInOne = "3k5/R8/9/9/9/9/9/9/9/1R3K3";

        /// <summary>
        /// All three move lists are filled together, one entry per board report. The thread check
        /// makes every report, including the computer's, arrive on the thread that built the
        /// recorder, which is the test thread.
        /// </summary>
        private class Recorder : IEngineCallBack
        {
            public readonly List<Move> Last = new List<Move>(), Redo = new List<Move>(), Undo = new List<Move>();
            public readonly List<int> Over = new List<int>();
            public int Boards;
            public int Thread = Environment.CurrentManagedThreadId;

            public void reportGameOver(int gameState)
            {
                Over.Add(gameState);
            }

            public void reportHintMove(int fx, int fy, int tx, int ty)
            {
            }

            public void reportResponse(int resp)
            {
            }

            public void updateBoard(int moveNum, bool redMove, int[] board, Move lastMove, Move redoMove, Move undoMove)
            {
                Assert.Equal(Thread, Environment.CurrentManagedThreadId);
                Boards++;
                Last.Add(lastMove);
                Redo.Add(redoMove);
                Undo.Add(undoMove);
            }
        }

        private readonly Recorder rec = new Recorder();

        /// <summary>
        /// For example, "b0c2" becomes fromMove(1, 0, 2, 2). The packed result holds the
        /// from-square in its low byte and the to-square from bit 8 upward, as the unpacking in the
        /// tests assumes.
        /// </summary>
        private static int M(string c)
        {
            return Move.fromMove(c[0] - 'a', c[1] - '0', c[2] - 'a', c[3] - '0').getMove();
        }

        /// <summary>
        /// The position is loaded in mode 2 at level 0 and only then switched to the requested
        /// mode. This is why Load(..., 1) leaves the computer thinking about red's first move in
        /// the loaded position.
        /// </summary>
        private EngineApi Load(string fen, int mode = 2)
        {
            EngineApi engine = new EngineApi();
            Assert.True(engine.init());
            engine.setCallBack(rec);
            engine.setGameMode(2);
            engine.setLv(0);
            engine.loadGame(fen.Contains(' ') ? fen : fen + " w - - 0 1");
            engine.setGameMode(mode);
            return engine;
        }

        /// <summary>
        /// Polls update every 5 ms for up to 10 seconds. The assertion fails the test if the
        /// condition still holds when time runs out.
        /// </summary>
        private static void RunComputer(EngineApi engine, Func<bool> waiting)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (waiting() && clock.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(5);
                engine.update();
            }
            Assert.False(waiting());
        }

        [Theory]
        [InlineData("3k5/9/9/9/9/9/9/9/9/1N2K4", "b0c2", true)]
        [InlineData("3k5/9/9/9/9/9/9/9/1P7/1N2K4", "b0c2", false)] // knight's leg blocked
        [InlineData("p2k5/9/9/9/9/9/9/9/9/2B1K4", "c0e2", true)]
        [InlineData("3k5/9/9/9/9/9/9/9/3P5/2B1K4", "c0e2", false)] // bishop's eye blocked
        [InlineData("p2k5/9/9/9/9/2B6/9/9/9/4K4", "c4e6", false)] // bishop across the river
        [InlineData("3k5/9/9/p8/9/9/P8/9/9/C3K4", "a0a6", true)] // cannon captures over a screen
        [InlineData("3k5/9/9/p8/9/9/9/9/9/C3K4", "a0a6", false)] // no screen
        [InlineData("3k5/9/9/p8/9/9/P8/9/9/C3K4", "a0a5", false)] // jumps without capturing
        [InlineData("3k5/9/9/p8/9/9/P8/9/9/C3K4", "a0a2", true)]
        [InlineData("3k5/9/9/p8/9/9/9/9/9/R3K4", "a0a6", true)]
        [InlineData("3k5/9/9/p8/9/9/9/9/9/R3K4", "a0a7", false)] // rook blocked
        [InlineData("3k5/9/9/p8/9/9/P8/9/9/R3K4", "a0a3", false)] // own piece
        [InlineData("p4k3/9/9/9/9/9/9/9/4A4/3K5", "e1f2", true)]
        [InlineData("p4k3/9/9/9/9/9/9/9/4A4/3K5", "e1e2", false)] // advisor moves diagonally
        [InlineData("p4k3/9/9/9/9/9/9/9/4A4/3K5", "d0c0", false)] // king leaves the palace
        [InlineData("p4k3/9/9/9/9/9/9/9/4A4/3K5", "d0d1", true)]
        [InlineData("p2k5/9/9/9/9/9/9/9/9/4K4", "e0d0", false)] // kings facing on an open file
        [InlineData("3k5/9/9/9/9/4r4/9/9/4N4/4K4", "e1d3", false)] // pinned knight
        [InlineData("5k3/9/9/9/9/9/4P4/9/9/3K5", "e3e4", true)]
        [InlineData("5k3/9/9/9/9/9/4P4/9/9/3K5", "e3d3", false)] // pawn sideways before the river
        [InlineData("5k3/9/9/9/4P4/9/9/9/9/3K5", "e5d5", true)]
        [InlineData("5k3/9/9/9/4P4/9/9/9/9/3K5", "e5e4", false)] // pawn backwards
        public void PiecesMoveByTheRules(string fen, string move, bool legal)
        {
            EngineApi engine = Load(fen);
            // The from-square is in the low byte and the to-square in the bits above, for example
            // (M >> 8).
            int from = M(move) & 255, to = M(move) >> 8;
            Assert.Equal(legal, engine.isValidMove(M(move)));
            Assert.Equal(legal, engine.getPosibleMoves(from).Contains(to));
            // A rook in the open reaches at most 8 squares along its rank plus 9 along its file,
            // which is 17.
            Assert.InRange(engine.getPosibleMoves(from).Count, 0, 17);
            string before = engine.getFen();
            engine.makeMove(M(move));
            // The load already gave one board report. A legal move adds a second, while an illegal
            // one adds no report and leaves the FEN unchanged.
            Assert.Equal(legal ? 2 : 1, rec.Boards);
            Assert.Equal(legal, before != engine.getFen());
            if (legal)
            {
                Assert.Equal(M(move), rec.Last[1].getMove());
            }
        }

        [Theory]
        [InlineData("a3e3", true)] // capture the checking rook
        [InlineData("a3a4", false)] // ignores the check
        public void CheckMustBeAnswered(string move, bool legal)
        {
            // The black rook on e3 checks the red king on e0 along the file; the red rook on a3
            // can capture it.
            EngineApi engine = Load("3k5/9/9/9/9/9/R3r4/9/9/3AK4");
            Assert.True(engine.inCheck());
            engine.makeMove(M(move));
            // A move that ignores the check is refused, leaving the move number at 0, and the game
            // goes on instead of being lost.
            Assert.Equal(legal ? 1 : 0, engine.getMoveNumber());
            Assert.Equal(GameState.Playing, engine.getGameState());
        }

        /// <summary>
        /// Stalemate loses for the stalemated side here: red cannot move, so the result is 1.
        /// </summary>
        [Theory]
        [InlineData(MateInOne, "b0b9", -1)] // black mated
        [InlineData("4k4/9/9/9/8r/9/9/9/9/3K5 b - - 0 1", "i5i1", 1)] // red stalemated: black wins
        [InlineData("3k5/9/9/9/9/9/9/9/4p4/3AK4", "d0e1", 0)] // last pawn taken: no attackers left
        public void GameEndsWithTheRightResult(string fen, string move, int state)
        {
            EngineApi engine = Load(fen);
            engine.makeMove(M(move));
            Assert.Equal(new List<int> { state }, rec.Over);
            Assert.Equal((GameState)state, engine.getGameState());
            // Once the game is over, the piece that just moved has no moves.
            Assert.Empty(engine.getPosibleMoves(M(move) >> 8));
        }

        [Fact]
        public void FenAndPgnGoInAndOut()
        {
            EngineApi engine = Load("rheakaehr/9/1c5c1/p1p1p1p1p/9/9/P1P1P1P1P/1C5C1/9/RHEAKAEHR w - - 0 1");
            // Loading normalises the h and e letters into n and b.
            Assert.Equal(Start, engine.getFen());
            // A loaded position reports no last move.
            Assert.Null(rec.Last[0]);
            engine.makeMove(M("h2e2"));
            Assert.Equal("rnbakabnr/9/1c5c1/p1p1p1p1p/9/9/P1P1P1P1P/1C2C4/9/RNBAKABNR b - - 0 1", engine.getFen());
            // Coordinate overload: black's knight goes from h9 to g7, and black's move advances
            // the FEN full-move counter from 1 to 2.
            engine.makeMove(7, 9, 6, 7);
            string fen = "rnbakab1r/9/1c4nc1/p1p1p1p1p/9/9/P1P1P1P1P/1C2C4/9/RNBAKABNR w - - 0 2";
            Assert.Equal(fen, engine.getFen());
            Assert.EndsWith("h2e2 h9g7", engine.getPgn());

            EngineApi copy = new EngineApi();
            // The copy is never given init or a callback. It rebuilds the position from the PGN
            // alone, and its move number of 2 counts plies, not the FEN's full moves.
            copy.loadPgnGame(engine.getPgn());
            Assert.Equal(fen, copy.getFen());
            Assert.Equal(2, copy.getMoveNumber());
            // An unparsable FEN leaves the current position as it was.
            copy.loadGame("not a fen");
            Assert.Equal(fen, copy.getFen());
        }

        [Fact]
        public void UndoAndRedoSkipTheComputersTurn()
        {
            // In mode 0 a human move sets the computer thinking about black's reply.
            EngineApi engine = Load(Start, 0);
            engine.makeMove(M("h2e2"));
            Assert.True(engine.isThinking());
            RunComputer(engine, engine.isThinking);
            Assert.Equal(2, engine.getMoveNumber());
            string after = engine.getFen();
            Move reply = rec.Last[2];

            // Undo takes back both plies, first the reply (report 3) and then h2e2 (report 4), so
            // the human is to move again. Report 0 was the load, 1 was h2e2 and 2 was the reply.
            engine.undoMove();
            Assert.Equal(0, engine.getMoveNumber());
            Assert.Equal(Start, engine.getFen());
            Assert.Equal(reply.getMove(), rec.Undo[3].getMove());
            Assert.Equal(M("h2e2"), rec.Undo[4].getMove());
            Assert.False(engine.isThinking());

            // Redo replays both plies as reports 5 and 6, and the engine does not start thinking
            // again.
            engine.redoMove();
            Assert.Equal(after, engine.getFen());
            Assert.Equal(M("h2e2"), rec.Redo[5].getMove());
            Assert.Equal(reply.getMove(), rec.Redo[6].getMove());
            Assert.True(engine.isHumanToMove());
            Assert.False(engine.isThinking());
        }

        [Fact]
        public void ComputerOpensWithALegalMoveInUpdate()
        {
            EngineApi engine = Load(Start);
            HashSet<int> legal = new HashSet<int>();
            for (int sq = 0; sq < 90; sq++)
            {
                foreach (int to in engine.getPosibleMoves(sq))
                {
                    // The key has the same layout as getMove, from + to * 256, so the computer's
                    // move can be looked up directly.
                    legal.Add(sq + to * 256);
                }
            }
            // Red has 44 legal first moves from the opening position.
            Assert.Equal(44, legal.Count);
            // Switching to mode 1 with red to move starts the search at once, without a board
            // report, so Boards stays at 1.
            engine.setGameMode(1);
            Assert.True(engine.isThinking());
            Assert.Equal(1, rec.Boards);
            RunComputer(engine, engine.isThinking);
            Assert.Contains(rec.Last[1].getMove(), legal);
            // One ply played gives move number 1, and control passes back to the human.
            Assert.Equal(1, engine.getMoveNumber());
            Assert.True(engine.isHumanToMove());
        }

        [Fact]
        public void ComputerMatesAndReportsItsWin()
        {
            // Even at level 0 the computer must find the one-move mate b0b9 and report black's
            // loss as -1.
            EngineApi engine = Load(MateInOne, 1);
            RunComputer(engine, engine.isThinking);
            Assert.Equal(M("b0b9"), rec.Last[1].getMove());
            Assert.Equal(new List<int> { -1 }, rec.Over);
        }
    }
}
