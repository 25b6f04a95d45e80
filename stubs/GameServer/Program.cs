// Stand-in for the Pomelo game server: the console program. It serves on 127.0.0.1:3014 until
// standard input ends or Ctrl+C.
using System;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Server server = new Server();
            server.Start();
            Console.WriteLine("Game server stand-in on 127.0.0.1:3014; end input or press Ctrl+C to stop");
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            Thread input = new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                stop.Set();
            });
            input.IsBackground = true;
            input.Start();
            stop.WaitOne();
            server.Stop();
        }
    }
}
