using System;

namespace CSharpCChessEngine
{
    /// <summary>
    /// The state of a game; reportGameOver gets the int value.
    /// </summary>
    public enum GameState
    {
        RedWin = -1,
        Draw = 0,
        BlackWin = 1,
        Playing = 2
    }

    public static class EngineConstant
    {
        public const string START_FEN = "rnbakabnr/9/1c5c1/p1p1p1p1p/9/9/P1P1P1P1P/1C5C1/9/RNBAKABNR w - - 0 1";

        // Claims made online (NetworkService.Claim).
        public const int CLAIM_WIN = 1, CLAIM_DRAW = 2, CLAIM_LOSE = 3;

        // reportResponse codes: the computer's search sees itself mated, or the position dead even.
        public const int RESPONSE_RESIGN = 1, RESPONSE_DRAW_OFFER = 2;

        // With setDelayForAnimation(true) the computer's move waits this long after the last board
        // change, the time Board gives a piece animation.
        public const int ANIMATION_DELAY_MS = 600;

        // setHandicap(n) removes the first n of these from the computer's side, squares as seen from
        // red (black's are mirrored): the h-file knight, the b-file knight, the i-file rook, the
        // a-file rook.
        public static readonly int[] HANDICAP_SQUARES = { 7, 1, 8, 0 };

        // setLv(lv): search depth LEVEL_DEPTH + lv plies, at most LEVEL_MILLIS + lv * LEVEL_STEP_MILLIS.
        public const int LEVEL_DEPTH = 2, LEVEL_MILLIS = 150, LEVEL_STEP_MILLIS = 450, MAX_LEVEL = 8;

        public static string ClaimToString(int claim)
        {
            switch (claim)
            {
                case CLAIM_WIN:
                    return "win";
                case CLAIM_DRAW:
                    return "draw";
                case CLAIM_LOSE:
                    return "lose";
                default:
                    return claim.ToString();
            }
        }
    }
}
