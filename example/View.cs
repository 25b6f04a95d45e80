/*
 * Writes a text picture of the current scene to a TextWriter: the scene name, each shown label
 * with its path, then the toggles that are on, the choices whose lock shows, the shown dialogs
 * with their visible buttons, and finally the board. Show walks the objects from Scenes.All once.
 * It prints labels as it meets them but collects toggles, locks and dialogs in lists, so those
 * follow all the labels. Labels inside a dialog or a collapsed menu are left out of the label
 * lines, and dialog text appears only in the dialog's own line. ShowBoard builds the board lines
 * through Rank and Letter.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    // The screen as text: the scene, the shown labels, the toggles that are on, the choices whose
    // lock shows, the shown dialogs and the board.
    public static class View
    {
        /// <summary>
        /// Indexed by a piece type's distance from the first type of its colour, so a red type two
        /// past RedKing gives 'B' and a black type two past BlackKing gives 'b'.
        /// </summary>
        private const string RedLetters = "KABRNCP";

        public static void Show(TextWriter output)
        {
            output.WriteLine("Scene: " + Host.SceneName);
            List<string> toggles = new List<string>();
            List<string> locks = new List<string>();
            List<string> dialogs = new List<string>();
            foreach (GameObject go in Scenes.All())
            {
                // Inactive objects are skipped for every check below, not just for labels.
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                UILabel label = go.GetComponent<UILabel>();
                // Labels with empty text are not printed.
                if (label != null && label.text.Length > 0 && !InDialog(go) && !Folded(go))
                {
                    output.WriteLine(Scenes.PathOf(go) + ": " + label.text);
                }
                UIToggle toggle = go.GetComponent<UIToggle>();
                if (toggle != null && toggle.value)
                {
                    toggles.Add(Scenes.PathOf(go));
                }
                if (Locked(go))
                {
                    locks.Add(Scenes.PathOf(go));
                }
                InfomationDialog info = go.GetComponent<InfomationDialog>();
                if (info != null)
                {
                    // Gives a line like "Dialog: title | content | [name] text [name] text", with
                    // one bracketed entry per button.
                    StringBuilder line = new StringBuilder("Dialog: " + info.Title.text + " | " + info.Content.text + " |");
                    foreach (Transform t in info.ButtonsGrid.transform)
                    {
                        DialogButton button = t.GetComponent<DialogButton>();
                        // activeSelf checks only the button's own flag; the dialog object itself
                        // already passed the activeInHierarchy test above.
                        if (button != null && t.gameObject.activeSelf)
                        {
                            line.Append(" [" + t.gameObject.name + "] " + button.label.text);
                        }
                    }
                    dialogs.Add(line.ToString());
                }
                BusyDialog busy = go.GetComponent<BusyDialog>();
                if (busy != null)
                {
                    dialogs.Add("Busy: " + busy.TitleLb.text);
                }
            }
            if (toggles.Count > 0)
            {
                output.WriteLine("Toggles on: " + string.Join(", ", toggles));
            }
            if (locks.Count > 0)
            {
                output.WriteLine("Locked: " + string.Join(", ", locks));
            }
            foreach (string line in dialogs)
            {
                output.WriteLine(line);
            }
            ShowBoard(output);
        }

        // A board or piece-set choice whose lock shows; the lock covers it from clicks.
        internal static bool Locked(GameObject go)
        {
            BoardPieceLock boardLock = go.GetComponent<BoardPieceLock>();
            return boardLock != null && boardLock.IsLock();
        }

        // Ten ranks, black's back rank (9) first, in FEN letters; '.' is an empty point.
        private static void ShowBoard(TextWriter output)
        {
            Board board = Object.FindObjectOfType<Board>();
            // With no board, or no board data yet, nothing about the board is written.
            if (board == null || board.GetBoardData() == null)
            {
                return;
            }
            // Counting y down from 9 puts black's back rank at the top and red's at the bottom.
            for (int y = 9; y >= 0; y--)
            {
                output.WriteLine(y + " " + Rank(board, y));
            }
            // The two leading spaces line the file digits up under the squares, past each rank's
            // "y " prefix.
            output.WriteLine("  012345678");
            List<string> turned = new List<string>();
            if (board.Flip)
            {
                turned.Add("board");
            }
            if (board.RedFlip)
            {
                turned.Add("red pieces");
            }
            if (board.BlackFlip)
            {
                turned.Add("black pieces");
            }
            if (turned.Count > 0)
            {
                output.WriteLine("Turned: " + string.Join(", ", turned));
            }
        }

        // Rank y (0 is red's back rank) of the board in FEN letters, '.' an empty point.
        public static string Rank(Board board, int y)
        {
            // The pieces array is read row by row, nine points per rank, so x=4 on rank y=2 is
            // entry 22.
            Piece[] pieces = board.GetBoardData().GetBoardPieces();
            StringBuilder row = new StringBuilder();
            for (int x = 0; x < 9; x++)
            {
                row.Append(Letter(pieces[y * 9 + x]));
            }
            return row.ToString();
        }

        private static char Letter(Piece piece)
        {
            // An empty slot and an inactive piece both print as an empty point.
            if (piece == null || !piece.gameObject.activeInHierarchy)
            {
                return '.';
            }
            Piece.PieceType type = piece.GetPieceType();
            if (piece.IsRedPiece())
            {
                return RedLetters[type - Piece.PieceType.RedKing];
            }
            if (piece.IsBlackPiece())
            {
                return char.ToLowerInvariant(RedLetters[type - Piece.PieceType.BlackKing]);
            }
            // A piece that is neither red nor black also prints as empty.
            return '.';
        }

        // Inside a menu scaled to nothing (a closed pop-up menu).
        private static bool Folded(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                // Only the x scale is tested, on the object itself and on every ancestor up to the
                // root.
                if (t.localScale.x == 0f)
                {
                    return true;
                }
            }
            return false;
        }

        // Labels of dialogs are shown with their dialog.
        private static bool InDialog(GameObject go)
        {
            // The walk starts at the object itself, so a dialog's own label counts as inside the
            // dialog.
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                if (t.GetComponent<InfomationDialog>() != null || t.GetComponent<BusyDialog>() != null)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
