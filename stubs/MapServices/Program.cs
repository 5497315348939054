// Stand-in map services: the program a person or an example starts; it serves until stopped.
using System;
using System.Threading;

namespace MapServices
{
    static class Program
    {
        /// <summary>mono MapServices.exe [port]</summary>
        static void Main(string[] args)
        {
            using (var server = new Server(args.Length > 0 ? int.Parse(args[0]) : Server.DefaultPort) { Log = Console.Out })
            {
                Console.WriteLine("Map services stand-in at {0} (stop with Ctrl+C)", server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
