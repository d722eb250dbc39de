/*
 * Loads the measurement screen's style sheets, textures and sprites ahead of time with
 * Resources.LoadAsync. Callers that arrive during a load get the same task, and once every load
 * succeeds later calls complete at once.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.Measurements
{
    public static class MeasurementUIWarmup
    {
        private static readonly string[] StyleSheets =
        {
            "MeasurementsUI",
            "LaserPosition",
            "DeviceMeasurementDataUI",
            "ResultPreview",
            "SwitchButtons",
            "SwitchItems",
            "MeasurementTable",
            "EngineeringView",
            "MeasuringInformationUI",
            "MeasurementPointList",
            "ResultsUI",
            "ResultsKitUI",
            "MeasuringStandDisplacementUI"
        };

        private static readonly string[] Textures =
        {
            "clock-icon",
            "smart-angle-icon",
            "smart-point-icon",
            "smart-spin-icon",
            "smart-sector-icon",
            "buttons/Result",
            "buttons/Measure",
            "change-position-horizontal",
            "change-position-vertical",
            "arrow-direction",
            "common/lock-icon",
            "common/concave-corner-32",
            "part-of-coupling",
            "buttons/temperature",
            "part-of-spacer-shaft"
        };

        private static readonly string[] Sprites =
        {
            "buttons/Back",
            "buttons/restart-icon-btn",
            "buttons/stop-icon",
            "buttons/Measure",
            "buttons/new-measure",
            "buttons/Result",
            "buttons/Tables"
        };

        /// <summary>
        /// _isWarmed is set only after every load succeeds; _isWarming marks a load in progress
        /// whose task is kept in _warmTask.
        /// </summary>
        private static bool _isWarmed;
        private static bool _isWarming;
        private static UniTask _warmTask;

        public static UniTask WarmupAsync()
        {
            if (_isWarmed)
                return UniTask.CompletedTask;

            if (_isWarming)
                return _warmTask;

            _isWarming = true;
            // Preserve lets the same UniTask be awaited by several callers; a plain UniTask may be
            // awaited only once.
            _warmTask = WarmupInternalAsync().Preserve();
            return _warmTask;
        }

        private static async UniTask WarmupInternalAsync()
        {
            try
            {
                // Capacity is the total count of names in the three lists.
                var tasks = new List<UniTask>(StyleSheets.Length + Textures.Length + Sprites.Length);

                foreach (var styleSheet in StyleSheets)
                    tasks.Add(Resources.LoadAsync<StyleSheet>(styleSheet).ToUniTask());

                foreach (var texture in Textures)
                    tasks.Add(Resources.LoadAsync<Texture2D>(texture).ToUniTask());

                foreach (var sprite in Sprites)
                    tasks.Add(Resources.LoadAsync<Sprite>(sprite).ToUniTask());

                // Waits for all loads together; if any load throws, _isWarmed stays false.
                await UniTask.WhenAll(tasks);
                _isWarmed = true;
            }
            finally
            {
                // Cleared even on failure, so a later WarmupAsync call starts a new attempt
                // instead of returning the failed task.
                _isWarming = false;
            }
        }
    }
}
