using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Xunit;

// The engine stand-in has one main thread and one scene, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Runs the tests on the engine stand-in's frame loop, with their own data folder.</summary>
    public static class TestLoop
    {
        [ModuleInitializer]
        internal static void UseOwnDataFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "alignment-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("ALIGNMENT_DATA_PATH", folder);
            // No test reaches the manual's outside address: web requests go to a closed local port.
            Environment.SetEnvironmentVariable("ALIGNMENT_URL_REWRITE", "https://=http://127.0.0.1:9/");
        }

        /// <summary>
        /// Starts the work on the main thread and runs frames (1/60 s of game time each) until it
        /// ends; work on the thread pool gets up to half a minute of real time.
        /// </summary>
        public static T Run<T>(Func<UniTask<T>> work)
        {
            EngineLoop.Attach();
            var task = work().AsTask();
            var clock = Stopwatch.StartNew();
            while (!task.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                EngineLoop.RunFrame(1f / 60f);
                Thread.Sleep(0);
            }
            if (!task.IsCompleted) throw new TimeoutException("work did not finish");
            return task.GetAwaiter().GetResult();
        }

        public static void Run(Func<UniTask> work) => Run(async () => { await work(); return true; });
    }
}
