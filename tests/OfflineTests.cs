/*
 * Plays offline games on the OfflineGame scene through taps, drags and button clicks, and checks
 * each step by reading the board back as text rows. BoardTest holds the shared helpers: NewGame
 * opens a game from the menu's dialog, Play repeats taps until the board accepts a move, and
 * PlayAgainstComputer also waits for the engine's answer. OfflineTests uses them for red, black
 * and two-player games, undo and redo, a new match, quitting, a drag that is refused, a loaded
 * mating position, and the rotate buttons.
 */
using System;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// A game on the OfflineGame scene, played as the user plays it: moves are taps (or drags) on
    /// the board, made once the board takes input (its move points show).
    /// </summary>
    public abstract class BoardTest : GameTest
    {
        /// <summary>
        /// Ten rows from y = 9 down to y = 0, nine squares each plus a newline; upper case is red,
        /// lower case black, '.' empty. PlayAgainstComputer indexes into this layout.
        /// </summary>
        protected const string StartRows = "rnbakabnr\n.........\n.c.....c.\np.p.p.p.p\n.........\n"
            + ".........\nP.P.P.P.P\n.C.....C.\n.........\nRNBAKABNR\n";

        protected static Board TheBoard
        {
            // Null on any other scene, so waits can test it before the game scene has loaded.
            get { return Host.SceneName == "OfflineGame" ? Scenes.Find<Board>() : null; }
        }

        /// <summary>A new game from the menu's new-game dialog, with these toggles clicked.</summary>
        protected void NewGame(params string[] toggles)
        {
            Start();
            Do("call Login.OpenNewGameDialog");
            foreach (string toggle in toggles)
            {
                Do("click " + toggle);
            }
            Do("click PlayBtn");
            // The game counts as started once the board data exists and the rows hold a red king.
            WaitFor(() => TheBoard != null && TheBoard.GetBoardData() != null && BoardRows().Contains("K"));
        }

        /// <summary>
        /// Move points carry a square index y * 9 + x; (4, 2) is 22.
        /// </summary>
        protected static bool PointShown(int x, int y)
        {
            foreach (PossibleMovePoint point in Object.FindObjectsOfType<PossibleMovePoint>())
            {
                if (point.Index == y * 9 + x)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Taps the piece until its move points show, then taps (or drags it to) the target until
        /// the board takes the move (its points go), as a user tries again while pieces still move.
        /// </summary>
        protected void Play(int fx, int fy, int tx, int ty, bool drag = false)
        {
            // Each pass either taps the piece again, while the target point is not shown yet, or
            // taps or drags to the target; it succeeds only when the point has gone, meaning the
            // board took the move.
            WaitFor(() =>
            {
                if (!PointShown(tx, ty))
                {
                    Do("tap " + fx + " " + fy);
                    return false;
                }
                Do(drag ? "drag " + fx + " " + fy + " " + tx + " " + ty : "tap " + tx + " " + ty);
                return !PointShown(tx, ty);
            }, 30);
        }

        protected void Play(int move)
        {
            // Splits from + to * 256: 19 + 22 * 256 gives from 19 = (1, 2) and to 22 = (4, 2).
            Play(move % 256 % 9, move % 256 / 9, (move >> 8) % 9, (move >> 8) / 9);
        }

        /// <summary>Plays a move and waits until the computer's answer shows on the board too.</summary>
        protected void PlayAgainstComputer(int fx, int fy, int tx, int ty, bool drag = false)
        {
            string before = BoardRows();
            char[] mine = before.ToCharArray();
            // The row is 9 - y because rows run down from y = 9, and each row is ten characters
            // with its newline: (1, 2) is at 71 and (4, 2) at 74.
            mine[(9 - ty) * 10 + tx] = mine[(9 - fy) * 10 + fx];
            mine[(9 - fy) * 10 + fx] = '.';
            Play(fx, fy, tx, ty, drag);
            // The rows must differ from the start and from the player's move alone, so the wait
            // ends only after the computer has also moved.
            WaitFor(() => BoardRows() != before && BoardRows() != new string(mine));
        }

        protected static bool Turned(Component c)
        {
            // Turning 180 degrees about z makes the quaternion's z about ±1, so anything above 0.9
            // counts as turned.
            return Math.Abs(c.transform.localRotation.z) > 0.9f;
        }
    }

    public class OfflineTests : BoardTest
    {
        [Fact]
        public void J1_RedTapsAndDragsTheComputerAnswersAndMateWins()
        {
            NewGame("PlayRedToggle", "EasyToggle");
            Assert.Equal(StartRows, BoardRows());
            // The red cannon goes from (1, 2) to (4, 2).
            PlayAgainstComputer(1, 2, 4, 2);
            Assert.Equal('C', At(4, 2));
            // A drag dropped where no surface is hit is refused, and the next drag still works.
            WaitFor(() =>
            {
                Do("tap 2 3");
                return PointShown(2, 4);
            });
            // Index 3 * 9 + 2 is the pawn at (2, 3) that the taps selected.
            GameObject pawn = TheBoard.GetBoardData().GetBoardPieces()[3 * 9 + 2].gameObject;
            // The drag messages are sent by hand with nothing under the drop, so the pawn must
            // stay put and the next drag must still work.
            pawn.SendMessage("OnDragStart");
            pawn.SendMessage("OnDrag", new Vector2(0, 180));
            pawn.SendMessage("OnDragEnd");
            PlayAgainstComputer(2, 3, 2, 4, true);
            Assert.Equal('P', At(2, 4));

            // A short position, taken by the board from the game's engine as any loaded game is.
            CSharpCChessEngine.IEngineApi engine = ChessEngine.GetInstance();
            // In this FEN black's king is on (3, 9), a red rook on (0, 8), another on (1, 0) and
            // the red king on (5, 0); the rook to (1, 9) checks along the top row while the other
            // rook holds row 8.
            engine.loadGame("3k5/R8/9/9/9/9/9/9/9/1R3K3 w - - 0 1");
            Play(1, 0, 1, 9);
            GameOverDialog over = Scenes.Find<GameOverDialog>();
            WaitFor(() => over.gameObject.activeSelf);
            Assert.Equal(Localization.Get("youWin"), over.Content.text);
            // The computer's side is the right profile, and its status shows it is checked.
            Assert.Equal(Localization.Get("checked"), TheBoard.RightProfile.Status.text);
        }

        [Fact]
        public void J2_BlackOnTheTurnedBoardAfterTheComputerOpens()
        {
            NewGame("PlayBlackToggle");
            // As black, the player lets the computer open as red, so the rows leave the start
            // position before any tap.
            WaitFor(() => BoardRows() != StartRows && BoardRows().Contains("K"));
            Assert.Contains("Turned: board, red pieces, black pieces", Screen());
            Assert.Equal(Profile.BLACK_KING, TheBoard.LeftProfile.Piece.spriteName);
            // The black pawn at (2, 6) is dragged one row down on the turned board.
            PlayAgainstComputer(2, 6, 2, 5, true);
            Assert.Equal('p', At(2, 5));
        }

        [Fact]
        public void J3_TwoPlayersMoveRedThenBlack()
        {
            NewGame("Play2PToggle");
            Play(7, 2, 4, 2);
            WaitFor(() => At(4, 2) == 'C');
            // Black's horse goes from (7, 9) to (6, 7); the expected rows show both moves.
            Play(7, 9, 6, 7);
            WaitFor(() => BoardRows() == "rnbakab.r\n.........\n.c....nc.\np.p.p.p.p\n.........\n"
                + ".........\nP.P.P.P.P\n.C..C....\n.........\nRNBAKABNR\n");
        }

        [Fact]
        public void J4_UndoTakesBackToThePlayersTurnAndRedoReplays()
        {
            NewGame("PlayRedToggle");
            PlayAgainstComputer(1, 2, 4, 2);
            string after = BoardRows();
            // Undo is clicked until the start rows return, which means the computer's answer and
            // the player's move are both taken back.
            WaitFor(() =>
            {
                Do("click UndoBtn");
                return BoardRows() == StartRows;
            });
            // The left profile thinking means it is the player's turn again.
            Assert.Equal(Localization.Get("thinking"), TheBoard.LeftProfile.Status.text);
            WaitFor(() =>
            {
                Do("click RedoBtn");
                return BoardRows() == after;
            });
        }

        [Fact]
        public void J5_NewMatchResetsTheBoardAndQuitGoesToTheMenu()
        {
            NewGame("Play2PToggle");
            Play(1, 2, 4, 2);
            WaitFor(() => At(4, 2) == 'C');
            Do("click NewMatchBtn");
            WaitFor(() => BoardRows() == StartRows);
            Do("click QuitBtn");
            Assert.Equal(Localization.Get("quitGameMsg"), DialogContent());
            Do("click Button1");
            WaitFor(() => Host.SceneName == "Menu" && Scenes.Find<Login>() != null);
        }

        [Fact]
        public void J6_RotateBoardRedPiecesAndBlackPieces()
        {
            NewGame("Play2PToggle");
            Board board = TheBoard;
            Do("click RotateBoardBtn", "click RotateRedBtn");
            // RotateBoardBtn turns the board and RotateRedBtn turns only the red pieces, as the
            // loop checks.
            Assert.True(Turned(board));
            foreach (Piece p in board.GetBoardData().GetBoardPieces())
            {
                Assert.True(p == null || Turned(p) == p.IsRedPiece());
            }
            // Turning black and then the board back leaves the board straight while every piece is
            // turned.
            Do("click RotateBlackBtn", "click RotateBoardBtn");
            Assert.False(Turned(board));
            foreach (Piece p in board.GetBoardData().GetBoardPieces())
            {
                Assert.True(p == null || Turned(p));
            }
        }
    }
}
