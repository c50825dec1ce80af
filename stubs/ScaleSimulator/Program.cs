// Stand-in for the scale: starts the server of one scale model on 127.0.0.1, so the library can
// be run end to end without the device.
using System;
using System.Threading;

namespace ScaleSimulator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            int weight = 0;
            if (args.Length < 2 || !int.TryParse(args[1], out port) || (args.Length > 2 && !int.TryParse(args[2], out weight)))
            {
                Console.Error.WriteLine("usage: ScaleSimulator <cl5000|cl5000j|lp16> <port> [weightGrams]");
                return 2;
            }
            ScaleServer server;
            switch (args[0].ToLowerInvariant())
            {
                case "cl5000":
                    server = new Cl5000Server(port, weight);
                    break;
                case "cl5000j":
                    server = new Cl5000jServer(port, weight);
                    break;
                case "lp16":
                    server = new Lp16Server(port, weight);
                    break;
                default:
                    Console.Error.WriteLine("unknown model " + args[0]);
                    return 2;
            }
            server.Start();
            Console.WriteLine("{0} stand-in on 127.0.0.1:{1}, weight {2} g", args[0], server.Port, weight);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
