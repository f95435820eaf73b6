// Stand-in for the game's process. Loads the mod (and with --bcplus the Better Chases+ stand-in)
// into the game stand-in, then runs frames and hands it the commands read from stdin, one a line,
// until quit or the end of the input. The world itself lives in the runtime (StandIn), so tests
// drive the same code.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using StandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        string betterChases = args.Contains("--bcplus") ? Path.Combine(folder, "bcplus", "Better Chases+.dll") : null;
        Host.Start(Path.Combine(folder, "SurrenderAndServe.dll"), betterChases);

        var reader = new Thread(() =>
        {
            string line, last = "";
            while ((line = Console.ReadLine()) != null) Commands.Enqueue(last = line);
            if (last.Trim() != "quit") Commands.Enqueue("quit");
        }) { IsBackground = true };
        reader.Start();

        while (!Host.QuitRequested) Host.RunFrame();
        return 0;
    }
}
