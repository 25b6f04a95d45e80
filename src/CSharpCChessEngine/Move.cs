using System;

namespace CSharpCChessEngine
{
    /// <summary>
    /// One move as from and to coordinates (x 0-8 files, y 0-9 ranks, y = 0 red's back rank). As an
    /// int it is from + to * 256, each square being y * 9 + x.
    /// </summary>
    public class Move
    {
        public int fx, fy, tx, ty;

        public Move()
        {
        }

        public static Move fromMove(int fx, int fy, int tx, int ty)
        {
            Move move = new Move();
            move.fx = fx;
            move.fy = fy;
            move.tx = tx;
            move.ty = ty;
            return move;
        }

        public int getMove()
        {
            return fy * 9 + fx + (ty * 9 + tx) * 256;
        }

        public void set(int move)
        {
            int from = move & 255, to = (move >> 8) & 255;
            fx = from % 9;
            fy = from / 9;
            tx = to % 9;
            ty = to / 9;
        }
    }
}
