/*
 * A background thread copies standard input into a concurrent queue and sets ended at end of
 * input. Meanwhile the main thread registers the scenes, loads Menu, settles for a tenth of a
 * second and prints the usage text. It then runs frames until a line is waiting, input has ended
 * or the game asks to quit. Each line is echoed and run in order; the loop stops on quit, on a
 * quit request, or when input has ended and the queue is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace Example
{
    // The host: loads "Menu", runs frames in real time and, between them, one typed command at a
    // time from standard input (each echoed after "> ").
    public static class Program
    {
        public static int Main(string[] args)
        {
            ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
            bool ended = false;
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    lines.Enqueue(line);
                }
                ended = true;
            });
            reader.IsBackground = true;
            reader.Start();

            Scenes.Register();
            Host.LoadScene("Menu");
            Loop.Frames(0.1f);
            Console.WriteLine(Commands.Usage);
            while (true)
            {
                // float.MaxValue means no real timeout; only the condition ends the wait.
                Loop.Until(() => !lines.IsEmpty || Volatile.Read(ref ended) || Host.QuitRequested, float.MaxValue);
                if (Host.QuitRequested)
                {
                    break;
                }
                string next;
                // The queue only empties for good after end of input, since every line is queued
                // before ended is set.
                if (!lines.TryDequeue(out next))
                {
                    break;
                }
                Console.WriteLine("> " + next);
                if (!Commands.Run(next, Console.Out))
                {
                    break;
                }
            }
            return 0;
        }
    }
}
