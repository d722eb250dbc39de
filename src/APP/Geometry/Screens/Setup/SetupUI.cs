/*
 * Two counters edit SetupModel's vertical and horizontal lengths. A user change goes through
 * SetLength, which also resizes the measurement grid. Sync pushes the model's values and bounds
 * back into the counters. It sets _isSyncing while doing so, so the counters' callbacks ignore
 * those updates.
 */
using UnityEngine;
using UnityEngine.UIElements;
using APP.Geometry.Models;
using UI.Elements;

namespace APP.Geometry.Screens.Setup
{
    public class SetupUI : Libraries.ScreenManager<ScreenType>.ScreenUI
    {
        private static class USSClasses
        {
            public const string ROOT = "setup";
            public const string AXIS_LENGTH_VERTICAL = "axis-length-counter-vertical";
            public const string AXIS_LENGTH_HORIZONTAL = "axis-length-counter-horizontal";
        }

        private readonly Counter _verticalCounter;
        private readonly Counter _horizontalCounter;
        /// <summary>
        /// True only while Sync runs. Without it, a model-driven value update would be treated as
        /// user input and resize the measurements again.
        /// </summary>
        private bool _isSyncing;

        public SetupUI()
        {
            AddToClassList(USSClasses.ROOT);

            _verticalCounter = new Counter(value =>
            {
                if (_isSyncing)
                {
                    return;
                }

                // The model setter is passed in so one helper serves both axes.
                SetLength(SetupModel.Instance.SetVerticalLength, value);
            },
                SetupModel.Instance.VerticalLength,
                SetupModel.MIN_LENGTH,
                SetupModel.MAX_LENGTH,
                className: USSClasses.AXIS_LENGTH_VERTICAL,
                name: "Counter",
                isVertical: true);

            _horizontalCounter = new Counter(value =>
            {
                if (_isSyncing)
                {
                    return;
                }

                SetLength(SetupModel.Instance.SetHorizontalLength, value);
            },
                SetupModel.Instance.HorizontalLength,
                SetupModel.MIN_LENGTH,
                SetupModel.MAX_LENGTH,
                className: USSClasses.AXIS_LENGTH_HORIZONTAL,
                name: "Counter",
                isVertical: false);

            _verticalCounter.usageHints = _horizontalCounter.usageHints = UsageHints.DynamicTransform;

            Add(_verticalCounter);
            Add(_horizontalCounter);
        }

        /// <summary>
        /// A size the user picks keeps only the measurements inside the new area; a layout loaded
        /// with its own measurements (session, dev data) is left as it came.
        /// </summary>
        private static void SetLength(System.Action<int> setLength, int value)
        {
            var setup = SetupModel.Instance;
            // The old size is captured before the setter runs. The new size is read back from the
            // model instead of being taken from value. For example, going from 10×8 with a
            // vertical value of 6 passes (10, 8) → (10, 6).
            var previous = (setup.HorizontalLength, setup.VerticalLength);
            setLength(value);
            MeasurementModel.Instance.ResizeMeasurementsPreservingIntersection(
                previous.HorizontalLength, previous.VerticalLength, setup.HorizontalLength, setup.VerticalLength);
        }

        public void Sync()
        {
            var setup = SetupModel.Instance;
            _isSyncing = true;

            // Only the horizontal bounds come from the model instance. The vertical bounds stay at
            // the fixed MIN_LENGTH and MAX_LENGTH.
            _horizontalCounter.Min = setup.MinHorizontalLength;
            _horizontalCounter.Max = setup.MaxHorizontalLength;
            _verticalCounter.Min = SetupModel.MIN_LENGTH;
            _verticalCounter.Max = SetupModel.MAX_LENGTH;
            _horizontalCounter.Value = setup.HorizontalLength;
            _verticalCounter.Value = setup.VerticalLength;

            _isSyncing = false;
        }
    }
}
