/*
 * Holds a Chinese chess position as 90 square codes and keeps derived state in step with it
 * incrementally. Load parses a FEN into a local board and, only if it is valid, rebuilds
 * everything through Put. Apart from that clearing, only Put and Take change Squares, and together
 * they update the Zobrist key, per-side material, piece counts and king squares. Make, MakeNull
 * and Push record the move, the captured piece and the pre-move key on stacks indexed by Ply, so
 * Unmake and UnmakeNull can restore each change exactly in reverse order. Generate yields
 * pseudo-legal moves, and TryMake discards those that leave the mover's king attacked (InCheck).
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CSharpCChessEngine
{
    /// <summary>
    /// A position and the moves that led to it since it was loaded. Squares are y * 9 + x (y = 0 red's
    /// back rank); piece codes are 8 + type for red and 16 + type for black, with the types below;
    /// side 0 is red, 1 black. Material, a hash key and the king squares follow every move.
    /// </summary>
    internal sealed class Position
    {
        /// <summary>
        /// The type is recovered with pc &amp; 7 for either colour, and the side with pc &gt;&gt;
        /// 4: codes 8-14 give 0 and 16-22 give 1.
        /// </summary>
        public const int King = 0, Advisor = 1, Bishop = 2, Knight = 3, Rook = 4, Cannon = 5, Pawn = 6;
        /// <summary>
        /// Small bonus that Evaluate always gives to the side to move.
        /// </summary>
        private const int Tempo = 3;
        /// <summary>
        /// Four (dx, dy) pairs read two at a time: right, left, up, down; used for king steps and
        /// rook and cannon rays.
        /// </summary>
        private static readonly int[] Orth = { 1, 0, -1, 0, 0, 1, 0, -1 };
        /// <summary>
        /// Diagonal unit steps: advisors take one, and bishops take two, with the single step being
        /// the eye square that must be empty.
        /// </summary>
        private static readonly int[] Diag = { 1, 1, -1, 1, 1, -1, -1, -1 };
        // Knight jumps: dx, dy, then the leg square (relative to the knight) that must be empty.
        private static readonly int[] Jumps =
        {
            1, 2, 0, 1, -1, 2, 0, 1, 1, -2, 0, -1, -1, -2, 0, -1,
            2, 1, 1, 0, 2, -1, 1, 0, -2, 1, -1, 0, -2, -1, -1, 0
        };
        /// <summary>
        /// Indexed by piece code and square; rows 0-7 and 15 are never filled and stay zero.
        /// </summary>
        private static readonly int[,] Value = new int[23, 90];
        /// <summary>
        /// Key is the XOR of one entry per piece on the board, plus SideKey while black is to move.
        /// </summary>
        private static readonly ulong[,] Zobrist = new ulong[23, 90];
        private static readonly ulong SideKey;

        /// <summary>
        /// 0 marks an empty square; anything else is a piece code.
        /// </summary>
        public readonly int[] Squares = new int[90];
        public int Side;
        public ulong Key;
        /// <summary>
        /// Moves made since Load, null moves included; it is also the top of the moves, captures
        /// and keys stacks.
        /// </summary>
        public int Ply;
        public string StartFen;
        /// <summary>
        /// Sum of Value over each side's pieces, indexed by pc &gt;&gt; 4.
        /// </summary>
        private readonly int[] material = new int[2];
        /// <summary>
        /// King square per side, or -1 when Load found no king; Take never resets it.
        /// </summary>
        private readonly int[] kings = new int[2];
        private readonly int[] count = new int[23];
        /// <summary>
        /// Stacks indexed by ply: the move, the piece it captured (0 for none), and Key as it was
        /// before the move.
        /// </summary>
        private int[] moves = new int[256], captures = new int[256];
        private ulong[] keys = new ulong[256];
        /// <summary>
        /// Half-moves played before the loaded position, taken from the FEN's move number and side;
        /// Fen adds Ply to it.
        /// </summary>
        private int firstHalfMove;

        static Position()
        {
            // A fixed seed gives a repeatable sequence, so the keys are the same on each run.
            Random random = new Random(20240601);
            SideKey = (ulong)random.NextInt64();
            for (int type = King; type <= Pawn; type++)
            {
                for (int s = 0; s < 90; s++)
                {
                    // mirror reflects the square across the river to (x, 9 - y), so a black piece
                    // on its own nth rank scores like a red piece on red's nth rank.
                    int x = s % 9, y = s / 9, mirror = (9 - y) * 9 + x;
                    // Example: a knight on (1, 0) is worth 400 - 30 - 15 = 355, both for red on
                    // square 1 and for black on square 82.
                    Value[8 + type, s] = Value[16 + type, mirror] = PieceValue(type, x, y);
                    Zobrist[8 + type, s] = (ulong)random.NextInt64();
                    Zobrist[16 + type, s] = (ulong)random.NextInt64();
                }
            }
        }

        /// <summary>
        /// Material plus a little for place, for a red piece at (x, y); pawns gain across the river
        /// and near the palace, knights and cannons in the centre, rooks on advanced ranks.
        /// </summary>
        private static int PieceValue(int type, int x, int y)
        {
            // Distance from the central file: 0 on x = 4 and 4 on either edge.
            int centre = Math.Abs(x - 4);
            switch (type)
            {
                case King:
                    // The king has no base value; each rank it leaves its back rank costs 8, so y
                    // = 2 gives -16.
                    return -8 * y;
                case Advisor:
                case Bishop:
                    return 120 + (x == 4 ? 5 : 0);
                case Knight:
                    return 400 - 10 * centre + (y >= 3 && y <= 7 ? 20 : 0) - (y == 0 ? 15 : 0);
                case Rook:
                    return 900 + (y >= 4 ? 15 : 0) + (x == 3 || x == 5 ? 10 : 0);
                case Cannon:
                    return 450 + (x == 4 ? 15 : 0) + (y == 2 || y == 7 ? 5 : 0);
                default:
                    // Pawns are worth 100 on their own half (y < 5) and 120 on the far back rank;
                    // in between, 180 - 10 per file from centre, plus 10 per rank beyond 5 on
                    // ranks 6-8. Examples: (4, 7) gives 200 and (0, 5) gives 140.
                    return y < 5 ? 100 : y == 9 ? 120 : 180 - 10 * centre + (y >= 6 && y <= 8 ? 10 * (y - 5) : 0);
            }
        }

        private static bool OnBoard(int x, int y)
        {
            return x >= 0 && x < 9 && y >= 0 && y < 10;
        }

        private static bool InPalace(int x, int y, int side)
        {
            // The palace is files 3-5 on ranks 0-2 for red and ranks 7-9 for black.
            return x >= 3 && x <= 5 && (side == 0 ? y >= 0 && y <= 2 : y >= 7 && y <= 9);
        }

        /// <summary>
        /// Reads the board and side of a FEN; on a malformed FEN nothing changes and false is returned.
        /// </summary>
        public bool Load(string fen)
        {
            // Accepts null, surrounding spaces or quotes, and repeated spaces between fields.
            string[] parts = (fen ?? "").Trim().Trim('"').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return false;
            }
            // Pieces go into a local board first, so a failure part-way leaves the current
            // position as it was.
            int[] board = new int[90];
            // FEN ranks are listed from y = 9, black's back rank, down to y = 0.
            int x = 0, y = 9;
            foreach (char c in parts[0])
            {
                // Letters 0-6 follow the type order; 'e' (7) and 'h' (8) become Bishop and Knight
                // after subtracting 5. Upper case is red.
                int type = "kabnrcpeh".IndexOf(char.ToLowerInvariant(c));
                // A slash is accepted only after exactly nine files, and only while lower ranks
                // remain.
                if (c == '/' && x == 9 && y > 0)
                {
                    x = 0;
                    y--;
                }
                else if (c >= '1' && c <= '9' && x + c - '0' <= 9)
                {
                    x += c - '0';
                }
                else if (type >= 0 && x < 9)
                {
                    board[y * 9 + x++] = (type > Pawn ? type - 5 : type) + (char.IsUpper(c) ? 8 : 16);
                }
                else
                {
                    return false;
                }
            }
            // The board is complete only if the last rank reached y = 0 and filled all nine files,
            // which means exactly ten ranks.
            if (x != 9 || y != 0)
            {
                return false;
            }
            // Incremental state is reset so the Put calls below rebuild it from scratch.
            Array.Clear(Squares);
            Array.Clear(material);
            Array.Clear(count);
            kings[0] = kings[1] = -1;
            Key = 0;
            Ply = 0;
            for (int s = 0; s < 90; s++)
            {
                if (board[s] != 0)
                {
                    Put(s, board[s]);
                }
            }
            // Any second field other than "b" means red to move; fields 2-4 are ignored.
            Side = parts.Length > 1 && parts[1] == "b" ? 1 : 0;
            Key = Side == 1 ? Key ^ SideKey : Key;
            int fullMove;
            // Example: "... b - - 0 5" gives (5 - 1) * 2 + 1 = 9. A missing, unparsable or
            // non-positive move number counts as 1.
            firstHalfMove = ((parts.Length > 5 && int.TryParse(parts[5], out fullMove) && fullMove > 0 ? fullMove : 1) - 1) * 2 + Side;
            // StartFen is the normalised form, with "w" or "b", "- - 0" and the move number,
            // whatever the input used.
            StartFen = Fen();
            return true;
        }

        public string Fen()
        {
            StringBuilder fen = new StringBuilder();
            for (int y = 9; y >= 0; y--)
            {
                int empty = 0;
                for (int x = 0; x < 9; x++)
                {
                    int pc = Squares[y * 9 + x];
                    if (pc == 0)
                    {
                        empty++;
                        continue;
                    }
                    if (empty > 0)
                    {
                        fen.Append(empty);
                    }
                    empty = 0;
                    // pc & 7 selects the letter, so bishops and knights are always written as B
                    // and N, never E or H.
                    char c = "KABNRCP"[pc & 7];
                    fen.Append(pc < 16 ? c : char.ToLowerInvariant(c));
                }
                if (empty > 0)
                {
                    fen.Append(empty);
                }
                if (y > 0)
                {
                    fen.Append('/');
                }
            }
            // Example: firstHalfMove 9 with Ply 1 gives 10 / 2 + 1 = 6.
            return fen.Append(Side == 0 ? " w - - 0 " : " b - - 0 ").Append((firstHalfMove + Ply) / 2 + 1).ToString();
        }

        public Position Clone()
        {
            Position copy = new Position();
            Array.Copy(Squares, copy.Squares, 90);
            Array.Copy(material, copy.material, 2);
            Array.Copy(kings, copy.kings, 2);
            Array.Copy(count, copy.count, count.Length);
            // The history stacks are cloned too, so the copy can Unmake moves made before Clone
            // without touching this instance.
            copy.moves = (int[])moves.Clone();
            copy.captures = (int[])captures.Clone();
            copy.keys = (ulong[])keys.Clone();
            copy.Side = Side;
            copy.Key = Key;
            copy.Ply = Ply;
            copy.StartFen = StartFen;
            copy.firstHalfMove = firstHalfMove;
            return copy;
        }

        /// <summary>
        /// This expects an empty square; Make and Unmake call Take on the square first.
        /// </summary>
        private void Put(int s, int pc)
        {
            Squares[s] = pc;
            Key ^= Zobrist[pc, s];
            material[pc >> 4] += Value[pc, s];
            count[pc]++;
            if ((pc & 7) == King)
            {
                kings[pc >> 4] = s;
            }
        }

        /// <summary>
        /// kings is left as it was, so after a king is taken its old square stays recorded until a
        /// king is Put again.
        /// </summary>
        public void Take(int s)
        {
            int pc = Squares[s];
            if (pc != 0)
            {
                Squares[s] = 0;
                Key ^= Zobrist[pc, s];
                material[pc >> 4] -= Value[pc, s];
                count[pc]--;
            }
        }

        /// <summary>
        /// Returns 0 for a ply made by MakeNull.
        /// </summary>
        public int MoveAt(int ply)
        {
            return moves[ply];
        }

        private void Push(int move, int captured)
        {
            // When full, all three stacks double together (256, 512, ...) so they stay indexed
            // alike.
            if (Ply == moves.Length)
            {
                Array.Resize(ref moves, Ply * 2);
                Array.Resize(ref captures, Ply * 2);
                Array.Resize(ref keys, Ply * 2);
            }
            moves[Ply] = move;
            captures[Ply] = captured;
            keys[Ply++] = Key;
        }

        public void Make(int move)
        {
            // Low byte is the from square and the rest is the to square, the encoding Generate
            // writes.
            int from = move & 255, to = move >> 8, pc = Squares[from];
            // Pushing before any change records the captured piece and the pre-move Key.
            Push(move, Squares[to]);
            // The captured piece is removed first so its value and key leave before the mover's
            // are added on the target.
            Take(to);
            Take(from);
            Put(to, pc);
            Side ^= 1;
            Key ^= SideKey;
        }

        public void Unmake()
        {
            // The moving piece is read from its destination, because the board is still in its
            // post-move state.
            int move = moves[--Ply], from = move & 255, to = move >> 8, pc = Squares[to];
            Take(to);
            Put(from, pc);
            if (captures[Ply] != 0)
            {
                Put(to, captures[Ply]);
            }
            Side ^= 1;
            // Key is copied back from the stack, which replaces the XORs that Take and Put applied
            // above.
            Key = keys[Ply];
        }

        /// <summary>
        /// Passes the turn (the search's null move); taken back by UnmakeNull.
        /// </summary>
        public void MakeNull()
        {
            // The pushed 0 move keeps Ply, moves and keys aligned, so IsRepetition also sees
            // positions around null moves.
            Push(0, 0);
            Side ^= 1;
            Key ^= SideKey;
        }

        public void UnmakeNull()
        {
            Side ^= 1;
            Key = keys[--Ply];
        }

        /// <summary>
        /// True when the same position, same side to move, came up in the last 50 plies.
        /// </summary>
        public bool IsRepetition()
        {
            // Only plies of the same parity have the same side to move; Ply - 2 is skipped because
            // two single moves cannot restore a position. Example: Ply 10 checks keys[6], [4], [2]
            // and [0].
            for (int i = Ply - 4; i >= 0 && i >= Ply - 50; i -= 2)
            {
                if (keys[i] == Key)
                {
                    return true;
                }
            }
            return false;
        }

        public int Evaluate()
        {
            // Example: red material 5000, black 4800, red to move gives 203; with black to move it
            // gives -197.
            return material[Side] - material[Side ^ 1] + Tempo;
        }

        /// <summary>
        /// Whether the side has a rook, knight or cannon (or, with pawns, also a pawn).
        /// </summary>
        public bool HasAttackers(int side, bool pawns)
        {
            // tag is the piece code base: 8 for red, 16 for black.
            int tag = 8 << side;
            return count[tag + Knight] + count[tag + Rook] + count[tag + Cannon] + (pawns ? count[tag + Pawn] : 0) > 0;
        }

        /// <summary>
        /// Whether the side's king is attacked, counting the two kings facing on an open file.
        /// </summary>
        public bool InCheck(int side)
        {
            // enemy is the opponent's code base: 16 when side is red (0), 8 when side is black.
            int k = kings[side], enemy = 16 >> side;
            if (k < 0)
            {
                return false;
            }
            int x = k % 9, y = k / 9;
            for (int i = 0; i < 8; i += 2)
            {
                // On each ray, the first piece gives check if it is an enemy rook or king (the
                // facing-kings rule); otherwise it is a screen, and only an enemy cannon directly
                // behind it gives check.
                bool screen = false;
                for (int tx = x + Orth[i], ty = y + Orth[i + 1]; OnBoard(tx, ty); tx += Orth[i], ty += Orth[i + 1])
                {
                    int pc = Squares[ty * 9 + tx];
                    if (pc == 0)
                    {
                        continue;
                    }
                    if (screen)
                    {
                        if (pc == enemy + Cannon)
                        {
                            return true;
                        }
                        break;
                    }
                    if (pc == enemy + Rook || pc == enemy + King)
                    {
                        return true;
                    }
                    screen = true;
                }
            }
            // The blocking leg is checked next to the king, not next to the knight: a knight on (x
            // + 1, y + 2) is blocked by a piece on (x + 1, y + 1).
            for (int i = 0; i < 32; i += 4)
            {
                int nx = x + Jumps[i], ny = y + Jumps[i + 1];
                if (OnBoard(nx, ny) && Squares[ny * 9 + nx] == enemy + Knight
                    && Squares[(y + Math.Sign(Jumps[i + 1])) * 9 + x + Math.Sign(Jumps[i])] == 0)
                {
                    return true;
                }
            }
            // An enemy pawn attacks from the square ahead of the king, seen from the king's own
            // side, or from either side on the same rank; the x tests keep k - 1 and k + 1 on that
            // rank.
            int front = side == 0 ? y + 1 : y - 1;
            return OnBoard(x, front) && Squares[front * 9 + x] == enemy + Pawn
                || x > 0 && Squares[k - 1] == enemy + Pawn || x < 8 && Squares[k + 1] == enemy + Pawn;
        }

        /// <summary>
        /// Writes the side to move's moves into buf (captures only when asked) and returns how many.
        /// They obey every rule but the one about leaving one's own king attacked: see IsLegal.
        /// </summary>
        public int Generate(int[] buf, bool capturesOnly)
        {
            // pc & own is nonzero only for the mover's pieces, since red codes lack the 16 bit,
            // black codes lack the 8 bit, and empty squares are 0.
            int n = 0, own = 8 << Side;
            for (int s = 0; s < 90; s++)
            {
                int pc = Squares[s], x = s % 9, y = s / 9;
                if ((pc & own) == 0)
                {
                    continue;
                }
                switch (pc & 7)
                {
                    case King:
                    case Advisor:
                        // Kings step orthogonally and advisors diagonally; InPalace checks both
                        // the board edge and the palace.
                        int[] steps = (pc & 7) == King ? Orth : Diag;
                        for (int i = 0; i < 8; i += 2)
                        {
                            if (InPalace(x + steps[i], y + steps[i + 1], Side))
                            {
                                n = Add(buf, n, s, x + steps[i], y + steps[i + 1], capturesOnly);
                            }
                        }
                        break;
                    case Bishop:
                        for (int i = 0; i < 8; i += 2)
                        {
                            int tx = x + 2 * Diag[i], ty = y + 2 * Diag[i + 1];
                            // (ty <= 4) == (Side == 0) keeps bishops on their own half, ranks 0-4
                            // for red; the square midway must be empty.
                            if (OnBoard(tx, ty) && (ty <= 4) == (Side == 0) && Squares[s + Diag[i + 1] * 9 + Diag[i]] == 0)
                            {
                                n = Add(buf, n, s, tx, ty, capturesOnly);
                            }
                        }
                        break;
                    case Knight:
                        for (int i = 0; i < 32; i += 4)
                        {
                            int tx = x + Jumps[i], ty = y + Jumps[i + 1];
                            // The leg offset is relative to the knight; it lies between the knight
                            // and the target, so it is on the board whenever the target is.
                            if (OnBoard(tx, ty) && Squares[s + Jumps[i + 3] * 9 + Jumps[i + 2]] == 0)
                            {
                                n = Add(buf, n, s, tx, ty, capturesOnly);
                            }
                        }
                        break;
                    case Rook:
                    case Cannon:
                        for (int i = 0; i < 8; i += 2)
                        {
                            bool screen = false;
                            // Empty squares give quiet moves only before a screen and are written
                            // directly. The first piece ends a rook's ray, as a capture if it is
                            // an enemy; for a cannon it becomes the screen, and the next piece is
                            // the cannon's only possible capture.
                            for (int tx = x + Orth[i], ty = y + Orth[i + 1]; OnBoard(tx, ty); tx += Orth[i], ty += Orth[i + 1])
                            {
                                int target = Squares[ty * 9 + tx];
                                if (target == 0)
                                {
                                    if (!screen && !capturesOnly)
                                    {
                                        buf[n++] = s + (ty * 9 + tx) * 256;
                                    }
                                    continue;
                                }
                                if (screen || (pc & 7) == Rook)
                                {
                                    n = Add(buf, n, s, tx, ty, capturesOnly);
                                    break;
                                }
                                screen = true;
                            }
                        }
                        break;
                    default:
                        // A pawn moves forward, and sideways only after crossing the river (red y
                        // >= 5, black y <= 4); Add drops targets off the board.
                        n = Add(buf, n, s, x, Side == 0 ? y + 1 : y - 1, capturesOnly);
                        if (Side == 0 ? y >= 5 : y <= 4)
                        {
                            n = Add(buf, n, s, x - 1, y, capturesOnly);
                            n = Add(buf, n, s, x + 1, y, capturesOnly);
                        }
                        break;
                }
            }
            // Nothing bounds n against buf.Length; LegalMoves and the search pass 160 entries.
            return n;
        }

        private int Add(int[] buf, int n, int from, int tx, int ty, bool capturesOnly)
        {
            if (OnBoard(tx, ty))
            {
                int target = Squares[ty * 9 + tx];
                // Accepts an empty or enemy target; in captures-only mode, empty targets are
                // dropped.
                if ((target & (8 << Side)) == 0 && (target != 0 || !capturesOnly))
                {
                    buf[n++] = from + (ty * 9 + tx) * 256;
                }
            }
            return n;
        }

        /// <summary>
        /// Makes a generated move and reports whether it left the mover's king safe; if not, the move
        /// is taken back again.
        /// </summary>
        public bool TryMake(int move)
        {
            Make(move);
            // After Make, Side is the opponent, so Side ^ 1 is the mover. On true the move stays
            // made and the caller must Unmake it.
            if (InCheck(Side ^ 1))
            {
                Unmake();
                return false;
            }
            return true;
        }

        public List<int> LegalMoves()
        {
            int[] buf = new int[160];
            List<int> legal = new List<int>();
            int n = Generate(buf, false);
            for (int i = 0; i < n; i++)
            {
                // A successful TryMake leaves the move on the board, so it is undone at once; the
                // list keeps generation order.
                if (TryMake(buf[i]))
                {
                    Unmake();
                    legal.Add(buf[i]);
                }
            }
            return legal;
        }
    }
}
