// Stand-in for IIS: the command that starts the API on this machine.
namespace ElleLix.Historian.Stubs
{
    using System;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Starts the host: Host.exe [--url http://127.0.0.1:5000/] [--data FILE] [--onpremise].
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var url = "http://127.0.0.1:5000/";
            var dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "seed.json");
            var onPremise = false;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--url" when i + 1 < args.Length:
                        url = args[++i];
                        break;
                    case "--data" when i + 1 < args.Length:
                        dataFile = args[++i];
                        break;
                    case "--onpremise":
                        onPremise = true;
                        break;
                    default:
                        Console.Error.WriteLine("usage: Host.exe [--url http://127.0.0.1:5000/] [--data FILE] [--onpremise]");
                        return 2;
                }
            }

            using (var host = HistorianHost.Start(url, dataFile, onPremise))
            {
                Console.WriteLine("Listening on " + host.BaseAddress + "Historian/v2/ with " + dataFile + (onPremise ? " (on premise)" : string.Empty));
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.WaitOne();
            }

            return 0;
        }
    }
}
