/*
 * Starts a stopwatch and returns a closure that stops it and logs the message with the elapsed
 * tick count divided by 10000; for example, 25000 ticks logs 2.5.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Libraries.DevTools
{
    public static class MeasureTime
    {
        public static Action Start(string message)
        {
            var sw = new Stopwatch();
            sw.Start();

            return () =>
            {
                sw.Stop();
                Debug.Log($"{message} took {sw.ElapsedTicks / 10000f} ms");
            };
        }
    }
}
