// The servers' console program: "Servers ota <folder> [port]" starts the stand-in(s) named on the command line and serves until killed.
using System.Threading;

namespace Servers
{
    static class Program
    {
        static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "ota") new OtaService(args[i + 1], i + 2 < args.Length ? int.Parse(args[i + 2]) : 8090).Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
