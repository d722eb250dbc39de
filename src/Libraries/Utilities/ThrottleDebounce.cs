/*
 * Wraps an action so that repeated calls run it at most once per delay, measured in Unity's
 * Time.time.
 */
using System;
using UnityEngine;

namespace Libraries.Utilities
{
    public static class ThrottleDebounce
    {
        public static Action Throttle(Action action, float delayInSeconds)
        {
            // Because this starts at 0, calls made before Time.time reaches the delay are dropped.
            float lastExecutedTime = 0f;

            return () =>
            {
                if (Time.time - lastExecutedTime >= delayInSeconds)
                {
                    lastExecutedTime = Time.time;
                    action();
                }
            };
        }
    }
}
