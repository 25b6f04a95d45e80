using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CSharpCChessEngine
{
    /// <summary>
    /// One game: its position and history, the rules, the modes, and the computer player. Searches run
    /// on a background thread over a copy of the position; their results are played or reported only
    /// in update(), so every callback comes on the caller's thread, and none while the callback is null.
    /// </summary>
    public class EngineApi : IEngineApi
    {
        private enum Job { None, Move, Hint, Ponder }

        private Position pos = new Position();
        private readonly Search search = new Search();
        private readonly Stack<int> redo = new Stack<int>();
        private IEngineCallBack callback;
        private GameState state = GameState.Playing;
        private int mode = 2, lv, handicap;
        private bool ponder, delay, freshStart;
        private long lastChange;
        private Thread worker;
        private Job job;
        private volatile bool done;
        private int found;

        public EngineApi()
        {
            pos.Load(EngineConstant.START_FEN);
        }

        public bool init()
        {
            search.init();
            return true;
        }

        public void dispose()
        {
            stopSearch();
            search.dispose();
            callback = null;
        }

        public void setCallBack(IEngineCallBack engineCallBack)
        {
            callback = engineCallBack;
        }

        /// <summary>
        /// When on, in modes 0/1 the computer also thinks on the human's turn (a search of the human's
        /// position, stopped when the human moves), filling the tables its own next search uses.
        /// </summary>
        public void enablePonder(bool ponder)
        {
            this.ponder = ponder;
            if (job == Job.Ponder && !ponder)
            {
                stopSearch();
            }
            else if (worker == null)
            {
                think();
            }
        }

        public void setDelayForAnimation(bool delay)
        {
            this.delay = delay;
        }

        /// <summary>
        /// n (0-4) pieces taken from the computer's side of the start position, in the order of
        /// EngineConstant.HANDICAP_SQUARES. It applies at newGame, and at once (as a new game) when the
        /// handicap or the mode changes while the start position is still untouched.
        /// </summary>
        public void setHandicap(int handicap)
        {
            this.handicap = Math.Clamp(handicap, 0, EngineConstant.HANDICAP_SQUARES.Length);
            restartIfFresh();
        }

        public void setLv(int lv)
        {
            this.lv = Math.Clamp(lv, 0, EngineConstant.MAX_LEVEL);
        }

        public void setGameMode(int mode)
        {
            stopSearch();
            this.mode = mode;
            if (!restartIfFresh())
            {
                think();
            }
        }

        public int getGameMode()
        {
            return mode;
        }

        public void newGame()
        {
            Position start = new Position();
            start.Load(startFen());
            setPosition(start, true);
        }

        public void loadGame(string fen)
        {
            Position loaded = new Position();
            if (loaded.Load(fen))
            {
                setPosition(loaded, false);
            }
        }

        /// <summary>
        /// Reads a [FEN "..."] tag (the start position when there is none) and the moves in
        /// coordinates, e.g. h2e2, replaying them up to the first illegal one.
        /// </summary>
        public void loadPgnGame(string pgn)
        {
            pgn = pgn ?? "";
            Match tag = Regex.Match(pgn, "\\[FEN \"([^\"]*)\"\\]");
            Position loaded = new Position();
            if (!loaded.Load(tag.Success ? tag.Groups[1].Value : EngineConstant.START_FEN))
            {
                return;
            }
            foreach (Match m in Regex.Matches(Regex.Replace(pgn, "\\[[^\\]]*\\]", " "), "\\b[a-i][0-9][a-i][0-9]\\b"))
            {
                string s = m.Value;
                int move = Move.fromMove(s[0] - 'a', s[1] - '0', s[2] - 'a', s[3] - '0').getMove();
                if (!loaded.LegalMoves().Contains(move))
                {
                    break;
                }
                loaded.Make(move);
            }
            setPosition(loaded, false);
        }

        public string getPgn()
        {
            StringBuilder pgn = new StringBuilder("[FEN \"").Append(pos.StartFen).Append("\"]\n\n");
            for (int i = 0; i < pos.Ply; i++)
            {
                Move move = toMove(pos.MoveAt(i));
                pgn.Append(i > 0 ? " " : "").Append((char)('a' + move.fx)).Append(move.fy).Append((char)('a' + move.tx)).Append(move.ty);
            }
            return pgn.ToString();
        }

        public string getFen()
        {
            return pos.Fen();
        }

        public int[] getBoard()
        {
            return (int[])pos.Squares.Clone();
        }

        public int getPieceAt(int x, int y)
        {
            return x >= 0 && x < 9 && y >= 0 && y < 10 ? pos.Squares[y * 9 + x] : 0;
        }

        public int getMoveNumber()
        {
            return pos.Ply;
        }

        public bool isRedTurn()
        {
            return pos.Side == 0;
        }

        public bool inCheck()
        {
            return pos.InCheck(pos.Side);
        }

        public GameState getGameState()
        {
            return state;
        }

        public bool isThinking()
        {
            return job == Job.Move;
        }

        public bool isHumanToMove()
        {
            switch (mode)
            {
                case 0:
                case 3:
                    return pos.Side == 0;
                case 1:
                case 4:
                    return pos.Side == 1;
                default:
                    return true;
            }
        }

        public bool isPieceSameSideWithPlayer(int pc)
        {
            int side = mode == 0 || mode == 3 ? 0 : mode == 1 || mode == 4 ? 1 : pos.Side;
            return (pc & (8 << side)) != 0;
        }

        public List<int> getPosibleMoves(int sqSrc)
        {
            List<int> targets = new List<int>();
            if (state == GameState.Playing)
            {
                foreach (int move in pos.LegalMoves())
                {
                    if ((move & 255) == sqSrc)
                    {
                        targets.Add(move >> 8);
                    }
                }
            }
            return targets;
        }

        public bool isValidMove(int move)
        {
            return state == GameState.Playing && pos.LegalMoves().Contains(move);
        }

        public bool isValidMove(int fx, int fy, int tx, int ty)
        {
            return onBoard(fx, fy, tx, ty) && isValidMove(Move.fromMove(fx, fy, tx, ty).getMove());
        }

        public void makeMove(int move)
        {
            if (isValidMove(move))
            {
                play(move);
            }
        }

        public void makeMove(int fx, int fy, int tx, int ty)
        {
            if (onBoard(fx, fy, tx, ty))
            {
                makeMove(Move.fromMove(fx, fy, tx, ty).getMove());
            }
        }

        public void undoMove()
        {
            if (pos.Ply == 0)
            {
                return;
            }
            stopSearch();
            do
            {
                int move = pos.MoveAt(pos.Ply - 1);
                pos.Unmake();
                redo.Push(move);
                state = currentState();
                report(0, 0, move);
            }
            while (pos.Ply > 0 && computerToMove());
            think();
        }

        public void redoMove()
        {
            if (redo.Count == 0)
            {
                return;
            }
            stopSearch();
            do
            {
                int move = redo.Pop();
                pos.Make(move);
                state = currentState();
                report(0, move, 0);
            }
            while (redo.Count > 0 && computerToMove() && state == GameState.Playing);
            endOrThink();
        }

        /// <summary>
        /// Searches for the side to move and reports the move through reportHintMove in update().
        /// Ignored while the computer is thinking or the game is over.
        /// </summary>
        public void requestHint()
        {
            if (state == GameState.Playing && job != Job.Move)
            {
                stopSearch();
                startJob(Job.Hint);
            }
        }

        /// <summary>
        /// Stops a running search, plays nothing, and leaves the turn to the caller.
        /// </summary>
        public void stopMove()
        {
            stopSearch();
        }

        /// <summary>
        /// Plays the computer's finished search (after the animation delay when that is on), or
        /// reports a finished hint.
        /// </summary>
        public void update()
        {
            if (worker == null || !done || job == Job.Ponder
                || job == Job.Move && delay && Environment.TickCount64 - lastChange < EngineConstant.ANIMATION_DELAY_MS)
            {
                return;
            }
            worker.Join();
            Job finished = job;
            int move = found;
            bool resign = search.isEngineResign(), drawOffer = search.hasDrawOffer();
            worker = null;
            job = Job.None;
            IEngineCallBack cb = callback;
            if (finished == Job.Hint)
            {
                if (cb != null && move != 0)
                {
                    Move hint = toMove(move);
                    cb.reportHintMove(hint.fx, hint.fy, hint.tx, hint.ty);
                }
                if (worker == null)
                {
                    think();
                }
            }
            else if (isValidMove(move))
            {
                play(move);
                cb = callback;
                if (state == GameState.Playing && cb != null && (resign || drawOffer))
                {
                    cb.reportResponse(resign ? EngineConstant.RESPONSE_RESIGN : EngineConstant.RESPONSE_DRAW_OFFER);
                }
            }
        }

        private static bool onBoard(int fx, int fy, int tx, int ty)
        {
            return fx >= 0 && fx < 9 && tx >= 0 && tx < 9 && fy >= 0 && fy < 10 && ty >= 0 && ty < 10;
        }

        private static Move toMove(int move)
        {
            Move m = new Move();
            m.set(move);
            return m;
        }

        private bool computerToMove()
        {
            return mode <= 1 && !isHumanToMove();
        }

        /// <summary>
        /// The side to move without a legal move loses; neither side having a rook, knight, cannon or
        /// pawn is a draw.
        /// </summary>
        private GameState currentState()
        {
            if (pos.LegalMoves().Count == 0)
            {
                return pos.Side == 0 ? GameState.BlackWin : GameState.RedWin;
            }
            return pos.HasAttackers(0, true) || pos.HasAttackers(1, true) ? GameState.Playing : GameState.Draw;
        }

        private string startFen()
        {
            Position start = new Position();
            start.Load(EngineConstant.START_FEN);
            for (int i = 0; i < handicap && mode <= 1; i++)
            {
                int s = EngineConstant.HANDICAP_SQUARES[i];
                start.Take(mode == 0 ? 81 + s : s);
            }
            return start.Fen();
        }

        private bool restartIfFresh()
        {
            if (freshStart && pos.Ply == 0 && startFen() != pos.StartFen)
            {
                newGame();
                return true;
            }
            return false;
        }

        private void setPosition(Position position, bool fresh)
        {
            stopSearch();
            pos = position;
            freshStart = fresh;
            redo.Clear();
            search.refresh();
            state = currentState();
            report(0, 0, 0);
            think();
        }

        private void play(int move)
        {
            stopSearch();
            pos.Make(move);
            redo.Clear();
            freshStart = false;
            state = currentState();
            report(move, 0, 0);
            endOrThink();
        }

        private void endOrThink()
        {
            if (state != GameState.Playing)
            {
                IEngineCallBack cb = callback;
                if (cb != null)
                {
                    cb.reportGameOver((int)state);
                }
            }
            else
            {
                think();
            }
        }

        private void report(int lastMove, int redoMove, int undoMove)
        {
            lastChange = Environment.TickCount64;
            IEngineCallBack cb = callback;
            if (cb != null)
            {
                cb.updateBoard(pos.Ply, pos.Side == 0, getBoard(), lastMove == 0 ? null : toMove(lastMove),
                    redoMove == 0 ? null : toMove(redoMove), undoMove == 0 ? null : toMove(undoMove));
            }
        }

        /// <summary>
        /// Starts the computer's search when it is to move in modes 0/1, or a ponder search on the
        /// human's turn when pondering is on.
        /// </summary>
        private void think()
        {
            if (state == GameState.Playing && mode <= 1 && worker == null)
            {
                if (computerToMove())
                {
                    startJob(Job.Move);
                }
                else if (ponder)
                {
                    startJob(Job.Ponder);
                }
            }
        }

        private void startJob(Job kind)
        {
            int depth = EngineConstant.LEVEL_DEPTH + lv;
            int millis = kind == Job.Ponder ? 0 : EngineConstant.LEVEL_MILLIS + lv * EngineConstant.LEVEL_STEP_MILLIS;
            search.setPosition(pos.Clone());
            search.enablePonder(kind == Job.Ponder);
            job = kind;
            done = false;
            worker = new Thread(() =>
            {
                found = search.searchMain(depth, millis);
                done = true;
            });
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Stops the running search and drops its result. forceStop is repeated until the thread ends,
        /// so a stop that comes before the search has begun is not lost.
        /// </summary>
        private void stopSearch()
        {
            if (worker != null)
            {
                do
                {
                    search.forceStop();
                }
                while (!worker.Join(1));
                worker = null;
                job = Job.None;
            }
        }
    }
}
