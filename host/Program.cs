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
