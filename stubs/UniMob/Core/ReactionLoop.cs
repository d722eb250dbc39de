// Stand-in for the UniMob package (namespace UniMob.Core): the scheduler. Live reactions are
// re-checked on the main thread at the end of every frame (UnityEngine.EngineLoop.AfterFrame).
using System.Collections.Generic;
using UnityEngine;

namespace UniMob.Core
{
    internal static class ReactionLoop
    {
        private static readonly object _gate = new object();
        private static readonly List<Reaction> _live = new List<Reaction>();
        private static readonly List<Reaction> _pass = new List<Reaction>();
        private const int RerunFrames = 15;
        private static int _lastRunFrame;

        static ReactionLoop()
        {
            EngineLoop.AfterFrame += AfterFrame;
        }

        internal static void Add(Reaction reaction)
        {
            lock (_gate) _live.Add(reaction);
        }

        internal static void Remove(Reaction reaction)
        {
            lock (_gate) _live.Remove(reaction);
        }

        private static void AfterFrame()
        {
            lock (_gate)
            {
                _pass.Clear();
                _pass.AddRange(_live);
            }
            // Reactions made during this pass wait for the next frame; deactivated ones are skipped.
            // After input they re-run at once; after frames that only ran continuations, at most
            // every quarter second, so a reaction whose own async work keeps frames busy (a save
            // that yields a frame) doesn't re-trigger itself forever.
            var frame = Time.frameCount;
            var activity = EngineLoop.FrameHadInput || (EngineLoop.FrameHadActivity && frame - _lastRunFrame >= RerunFrames);
            if (activity) _lastRunFrame = frame;
            foreach (var reaction in _pass)
            {
                reaction.Check(activity);
            }
            _pass.Clear();
        }
    }
}
