using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace Example
{
    // Runs the engine's frames in real time, about 30 a second, so network replies, the Bot and
    // the engine's thinking arrive while the host waits.
    public static class Loop
    {
        public const float FrameTime = 1f / 30f;

        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double last = -1;

        // One frame, after waiting for its time; its delta is the real time since the last one
        // (at most a third of a second, as the engine limits it).
        public static void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            if (last >= 0 && now - last < FrameTime)
            {
                Thread.Sleep(TimeSpan.FromSeconds(FrameTime - (now - last)));
                now = clock.Elapsed.TotalSeconds;
            }
            float delta = last < 0 ? FrameTime : (float)Math.Min(now - last, 1.0 / 3.0);
            last = now;
            Host.Step(delta);
        }

        // Frames for that many seconds (at least one frame).
        public static void Frames(float seconds)
        {
            double end = clock.Elapsed.TotalSeconds + seconds;
            do
            {
                Frame();
            }
            while (clock.Elapsed.TotalSeconds < end);
        }

        // Frames until cond is true (checked before each frame) or the time is up; cond's last value.
        public static bool Until(Func<bool> cond, float timeoutSeconds)
        {
            double end = clock.Elapsed.TotalSeconds + timeoutSeconds;
            while (!cond())
            {
                if (clock.Elapsed.TotalSeconds >= end)
                {
                    return false;
                }
                Frame();
            }
            return true;
        }
    }
}
