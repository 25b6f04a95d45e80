/*
 * Searches the Position given by setPosition, walking it in place with TryMake and Unmake, and
 * keeps the best root move in best. searchMain runs iterative deepening, calling alphaBeta from
 * the root each round; alphaBeta recurses and turns into quiesce once depth runs out. Move lists
 * live in per-ply buffers. The transposition table, killers and history persist across searches
 * until refresh, and searchMain calls init before searching so the table exists. forceStop, or
 * timeUp's clock check, sets stop, which makes every level return 0 at once and makes searchMain
 * discard that iteration. lastScore from the last complete iteration drives isEngineResign and
 * hasDrawOffer.
 */
using System;
using System.Diagnostics;

namespace CSharpCChessEngine
{
    /// <summary>
    /// Iterative deepening alpha-beta (principal variation search, null move, check extension,
    /// killer and history ordering, a transposition table) with quiescence on captures. Scores are
    /// centi-pawns from the side to move; being mated scores -MATE plus the distance.
    /// </summary>
    public sealed class Search : IEngineSearch
    {
        /// <summary>
        /// A score of at least WIN in absolute value is treated as a mate score carrying a
        /// distance.
        /// </summary>
        public const int MATE = 10000, WIN = 9000;
        /// <summary>
        /// The table has 2^18 slots addressed by the low 18 bits of Key; MaxPly bounds recursion
        /// and the per-ply buffers.
        /// </summary>
        private const int Infinite = 30000, MaxPly = 64, TableSize = 1 << 18;
        /// <summary>
        /// The bound flag sits in the low 2 bits of tableInfo, and the stored depth above them.
        /// </summary>
        private const int Exact = 0, Lower = 1, Upper = 2;
        // Ordering weight of a captured piece by type (king, advisor, bishop, knight, rook, cannon, pawn).
        private static readonly int[] Victim = { 7, 2, 2, 4, 6, 4, 1 };

        private Position pos;
        private ulong[] tableKey;
        private int[] tableMove, tableScore, tableInfo;
        /// <summary>
        /// Indexed by the move int; the largest is 89 + 89 * 256 = 22873, which is below 90 * 256.
        /// </summary>
        private readonly int[] history = new int[90 * 256];
        /// <summary>
        /// Two quiet moves per ply that last caused a beta cutoff; slot 0 is the newer one.
        /// </summary>
        private readonly int[,] killers = new int[MaxPly, 2];
        /// <summary>
        /// Each ply has its own buffers, so a child's move list does not overwrite its parent's
        /// while the parent is still looping.
        /// </summary>
        private readonly int[][] moveBuf = new int[MaxPly][], scoreBuf = new int[MaxPly][];
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// volatile, so a forceStop from another thread is seen by the searching loop.
        /// </summary>
        private volatile bool stop;
        private bool ponder;
        private long limit, nodes;
        private int best, lastScore;

        public Search()
        {
            for (int i = 0; i < MaxPly; i++)
            {
                moveBuf[i] = new int[160];
                scoreBuf[i] = new int[160];
            }
        }

        /// <summary>
        /// The position the next searchMain searches; the search owns it from then on.
        /// </summary>
        internal void setPosition(Position position)
        {
            pos = position;
        }

        public void init()
        {
            // Allocated once, and the table contents carry over between searches; after dispose
            // the next searchMain allocates again.
            if (tableKey == null)
            {
                tableKey = new ulong[TableSize];
                tableMove = new int[TableSize];
                tableScore = new int[TableSize];
                tableInfo = new int[TableSize];
            }
        }

        public void dispose()
        {
            stop = true;
            tableKey = null;
            tableMove = tableScore = tableInfo = null;
            pos = null;
        }

        /// <summary>
        /// A pondering search (thinking on the opponent's time) is bounded only by depth and forceStop.
        /// </summary>
        public void enablePonder(bool ponder)
        {
            this.ponder = ponder;
        }

        public void forceStop()
        {
            stop = true;
        }

        public void refresh()
        {
            if (tableKey != null)
            {
                Array.Clear(tableKey);
            }
            // Zeroing history and killers makes move ordering start afresh.
            Array.Clear(history);
            Array.Clear(killers);
        }

        public bool isEngineResign()
        {
            // Example: a last score of -MATE + 4 means the search found itself mated in a few
            // plies.
            return lastScore <= -WIN;
        }

        public bool hasDrawOffer()
        {
            // Repetitions score exactly 0, and lastScore also stays 0 if no iteration completes.
            return lastScore == 0;
        }

        public int suggestMove()
        {
            return best;
        }

        public int searchMain(int depth, int millis)
        {
            init();
            best = 0;
            lastScore = 0;
            if (pos == null)
            {
                return 0;
            }
            stop = false;
            nodes = 0;
            // When pondering, or when millis is not positive, only depth and forceStop end the
            // search.
            limit = ponder || millis <= 0 ? long.MaxValue : millis;
            clock.Restart();
            // The first legal move is a fallback, so best is legal even if the first iteration is
            // cut off.
            foreach (int move in pos.LegalMoves())
            {
                best = move;
                break;
            }
            // No legal move: lastScore is set to -MATE so isEngineResign reports true.
            if (best == 0)
            {
                lastScore = -MATE;
                return 0;
            }
            // A depth below 1 still searches one ply.
            for (int d = 1; d <= Math.Max(depth, 1); d++)
            {
                int score = alphaBeta(d, -Infinite, Infinite, 0, false);
                // Once stop is set, alphaBeta returns before updating best, so best only ever
                // holds a root move whose search completed.
                if (stop)
                {
                    break;
                }
                lastScore = score;
                // The search ends once a mate is found or more than half the budget is used.
                // Example: limit 1500 ms, with 800 ms elapsed, gives 1600 > 1500.
                if (Math.Abs(score) >= WIN || clock.ElapsedMilliseconds * 2 > limit)
                {
                    break;
                }
            }
            return best;
        }

        private bool timeUp()
        {
            // The clock is read only every 1024 calls; once set, stop stays set until the next
            // searchMain.
            if ((++nodes & 1023) == 0 && clock.ElapsedMilliseconds >= limit)
            {
                stop = true;
            }
            return stop;
        }

        private int alphaBeta(int depth, int alpha, int beta, int ply, bool nullOk)
        {
            // Below the root a repetition scores as a draw; at the root it is not checked, so a
            // move is still chosen.
            if (ply > 0 && pos.IsRepetition())
            {
                return 0;
            }
            bool check = pos.InCheck(pos.Side);
            if (check)
            {
                // The check extension keeps a node in check from dropping into quiesce, which does
                // not look for check evasions.
                depth++;
            }
            if (depth <= 0)
            {
                return quiesce(alpha, beta, ply);
            }
            if (timeUp())
            {
                return 0;
            }
            // Keeps ply within the moveBuf and killers arrays.
            if (ply >= MaxPly - 1)
            {
                return pos.Evaluate();
            }
            // At the root, the previous iteration's best move is ordered first.
            int slot = (int)(pos.Key & (TableSize - 1)), hashMove = ply == 0 ? best : 0;
            if (tableKey[slot] == pos.Key)
            {
                int score = tableScore[slot], flag = tableInfo[slot] & 3;
                // Mate scores are stored as distance from the stored node and converted back using
                // the current ply.
                score = score >= WIN ? score - ply : score <= -WIN ? score + ply : score;
                hashMove = ply == 0 ? best : tableMove[slot];
                // There are no table cutoffs at the root, so the root always searches and sets
                // best; a cutoff needs an entry at least as deep as the remaining depth.
                if (ply > 0 && tableInfo[slot] >> 2 >= depth
                    && (flag == Exact || flag == Lower && score >= beta || flag == Upper && score <= alpha))
                {
                    return score;
                }
            }
            // The null move is skipped right after another null move, when in check, when shallow,
            // near a mate bound, or when the side has no rook, knight or cannon.
            if (nullOk && !check && depth >= 3 && beta < WIN && pos.HasAttackers(pos.Side, false))
            {
                pos.MakeNull();
                // The reply is searched 3 plies shallower on a zero-width window at beta; a
                // fail-high returns beta without storing.
                int score = -alphaBeta(depth - 3, -beta, 1 - beta, ply + 1, false);
                pos.UnmakeNull();
                if (stop)
                {
                    return 0;
                }
                if (score >= beta)
                {
                    return beta;
                }
            }
            int[] moves = moveBuf[ply], scores = scoreBuf[ply];
            int n = pos.Generate(moves, false), bestScore = -Infinite, bestMove = 0, legal = 0, start = alpha;
            for (int i = 0; i < n; i++)
            {
                int move = moves[i], victim = pos.Squares[move >> 8];
                // Example order values: hash move 2^30; pawn takes rook 2^24 + 96 - 6; rook takes
                // pawn 2^24 + 16 - 4; killers 2^23 and 2^22; history is capped below 2^22 so it
                // never outranks a killer.
                scores[i] = move == hashMove ? 1 << 30
                    : victim != 0 ? (1 << 24) + Victim[victim & 7] * 16 - (pos.Squares[move & 255] & 7)
                    : move == killers[ply, 0] ? 1 << 23 : move == killers[ply, 1] ? 1 << 22
                    : Math.Min(history[move], (1 << 22) - 1);
            }
            for (int i = 0; i < n; i++)
            {
                // pick sorts lazily, so after a cutoff the remaining moves are never ordered.
                int move = pick(moves, scores, i, n);
                // Pseudo-legal moves that leave the king attacked are skipped and do not count
                // toward legal.
                if (!pos.TryMake(move))
                {
                    continue;
                }
                int score;
                if (++legal == 1)
                {
                    score = -alphaBeta(depth - 1, -beta, -alpha, ply + 1, true);
                }
                else
                {
                    // Later moves first get a zero-width window and are searched again with the
                    // full window only if they land strictly inside it.
                    score = -alphaBeta(depth - 1, -alpha - 1, -alpha, ply + 1, true);
                    if (score > alpha && score < beta)
                    {
                        score = -alphaBeta(depth - 1, -beta, -alpha, ply + 1, true);
                    }
                }
                pos.Unmake();
                // This is tested after Unmake so the position is restored while every level
                // unwinds.
                if (stop)
                {
                    return 0;
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    bestMove = move;
                }
                if (score > alpha)
                {
                    alpha = score;
                    if (ply == 0)
                    {
                        best = move;
                    }
                }
                if (alpha >= beta)
                {
                    // After Unmake, an empty target square means the move was quiet; captures
                    // never become killers or gain history.
                    if (pos.Squares[move >> 8] == 0)
                    {
                        if (killers[ply, 0] != move)
                        {
                            killers[ply, 1] = killers[ply, 0];
                            killers[ply, 0] = move;
                        }
                        // Deeper cutoffs weigh more: depth 4 adds 16.
                        history[move] += depth * depth;
                    }
                    break;
                }
            }
            if (legal == 0)
            {
                // Mated or stalemated: in Chinese chess both lose.
                return -MATE + ply;
            }
            tableKey[slot] = pos.Key;
            tableMove[slot] = bestMove;
            // Example: MATE - 5 found at ply 3 is stored as MATE - 2, and read back at ply 4 as
            // MATE - 6.
            tableScore[slot] = bestScore >= WIN ? bestScore + ply : bestScore <= -WIN ? bestScore - ply : bestScore;
            // The bound is Upper if nothing beat the original alpha, Lower on a cutoff, and Exact
            // otherwise; the slot is always overwritten.
            tableInfo[slot] = depth << 2 | (bestScore <= start ? Upper : bestScore >= beta ? Lower : Exact);
            return bestScore;
        }

        private int quiesce(int alpha, int beta, int ply)
        {
            int stand = pos.Evaluate();
            // Stand pat: the side to move may decline every capture, so the static score is
            // already a lower bound.
            if (timeUp() || stand >= beta || ply >= MaxPly - 1)
            {
                return stand;
            }
            alpha = Math.Max(alpha, stand);
            int[] moves = moveBuf[ply], scores = scoreBuf[ply];
            int n = pos.Generate(moves, true);
            for (int i = 0; i < n; i++)
            {
                // Only captures are generated here, so every target is a piece; they are ordered
                // as in alphaBeta.
                scores[i] = Victim[pos.Squares[moves[i] >> 8] & 7] * 16 - (pos.Squares[moves[i] & 255] & 7);
            }
            for (int i = 0; i < n; i++)
            {
                int move = pick(moves, scores, i, n);
                if (!pos.TryMake(move))
                {
                    continue;
                }
                int score = -quiesce(-beta, -alpha, ply + 1);
                pos.Unmake();
                if (stop)
                {
                    return 0;
                }
                if (score > alpha)
                {
                    alpha = score;
                    if (alpha >= beta)
                    {
                        break;
                    }
                }
            }
            // The result is never below the stand-pat score.
            return alpha;
        }

        /// <summary>
        /// Brings the best-scored of the moves from i on to place i and returns it.
        /// </summary>
        private static int pick(int[] moves, int[] scores, int i, int n)
        {
            // One selection-sort step, costing O(n) per pick.
            int top = i;
            for (int j = i + 1; j < n; j++)
            {
                if (scores[j] > scores[top])
                {
                    top = j;
                }
            }
            (moves[i], moves[top]) = (moves[top], moves[i]);
            (scores[i], scores[top]) = (scores[top], scores[i]);
            return moves[i];
        }
    }
}
