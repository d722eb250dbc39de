using System;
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
        }

        /// <summary>Starts the work on the main thread and runs frames (1/60 s each) until it ends.</summary>
        public static T Run<T>(Func<UniTask<T>> work, int maxFrames = 60 * 120)
        {
            EngineLoop.Attach();
            var task = work().AsTask();
            for (var i = 0; i < maxFrames && !task.IsCompleted; i++) EngineLoop.RunFrame(1f / 60f);
            if (!task.IsCompleted) throw new TimeoutException("work did not finish in the frames given");
            return task.GetAwaiter().GetResult();
        }

        public static void Run(Func<UniTask> work, int maxFrames = 60 * 120) =>
            Run(async () => { await work(); return true; }, maxFrames);
    }
}
