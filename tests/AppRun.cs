using System.IO;
using System.Linq;
using Host;
using UnityEngine;

namespace Tests
{
    /// <summary>Starts an app through the host's scene, as `dotnet run --project host -- APP` does, and drives its console.</summary>
    public static class AppRun
    {
        /// <summary>Clears the previous scene (and, unless kept, the saved data), builds the app's scene and runs half a second.</summary>
        public static void Start(string app, bool keepData = false)
        {
            EngineLoop.Attach();
            Application.isQuitting = false;
            BluetoothUnits.Wire();
            foreach (var go in Scene.Objects.ToArray()) Object.Destroy(go);
            // The previous run's save loops write their last pass, and those writes (on other threads) finish first.
            HostConsole.RunFor(100);
            System.Threading.Thread.Sleep(300);
            var data = Path.Combine(Application.persistentDataPath, "Data");
            if (!keepData && Directory.Exists(data)) foreach (var file in Directory.GetFiles(data)) File.Delete(file);
            Assert(Scenes.Build(app), $"no scene '{app}'");
            HostConsole.RunFor(500);
        }

        public static string Show() => HostConsole.Show();

        public static void Click(string nameOrText, float thenWaitMs = 300)
        {
            Assert(HostConsole.Click(nameOrText), $"no visible enabled element '{nameOrText}' in:\n{Show()}");
            HostConsole.RunFor(thenWaitMs);
        }

        public static void Set(string name, string value)
        {
            Assert(HostConsole.Set(name, value), $"no text field '{name}'");
            HostConsole.RunFor(100);
        }

        public static void Wait(float ms) => HostConsole.RunFor(ms);

        /// <summary>
        /// Runs frames until the condition holds or the real-time bound passes (units, transitions and HTTP take
        /// real time too); each step counts as input, as the console's `wait` does, so reactions see the frames.
        /// </summary>
        public static bool WaitUntil(System.Func<bool> condition, int boundMs = 20000)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < boundMs)
            {
                EngineLoop.MarkInput();
                HostConsole.RunFor(50);
                System.Threading.Thread.Sleep(5);
            }
            return condition();
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new Xunit.Sdk.XunitException(message);
        }
    }
}
