using System;
using UnityEngine;

namespace Host
{
    /// <summary>The start: `basic`, `geometry` or `calibration` builds that app's scene, then the console runs it.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var app = args.Length > 0 ? args[0].ToLowerInvariant() : "basic";
            // Web requests (the user manual's download) go to this machine unless a setting says otherwise.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ALIGNMENT_URL_REWRITE")))
                Environment.SetEnvironmentVariable("ALIGNMENT_URL_REWRITE", "https://=http://127.0.0.1:8765/");
            EngineLoop.Attach();
            BluetoothUnits.Wire();
            if (!Scenes.Build(app))
            {
                Console.Error.WriteLine($"unknown app '{app}': use basic, geometry or calibration");
                return 2;
            }
            HostConsole.RunFor(500);
            new HostConsole(Console.Out).Run(Console.In);
            return 0;
        }
    }
}
