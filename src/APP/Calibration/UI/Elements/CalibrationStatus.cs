/*
 * Shows a five-row status checklist, each row a label plus an icon, whose look follows one of four
 * states. The constructor clones the CalibrationStatus UXML from Resources into itself, finds each
 * row's named label and icon, and then resets every row to NotStarted. After that, callers drive
 * individual rows with SetState. Each row is a StatusRow that owns its own icon rotation and label
 * pulse, and all of them are stopped when the element leaves its panel. A missing UXML asset or
 * any missing named element throws InvalidOperationException at construction, so the layout and
 * these names must stay in step.
 */
namespace APP.Calibration.UI.Elements {
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UIElements;

    [UxmlElement]
    public partial class CalibrationStatus : VisualElement {
        private const string UXML_RESOURCE = "CalibrationStatus";

        /// <summary>
        /// Icon textures are loaded from these Resources paths on every state change. A path that
        /// fails to load leaves the icon with no background image rather than throwing.
        /// </summary>
        private const string NOT_STARTED_ICON_RESOURCE = "buttons/minus-icon";
        private const string LOADER_ICON_RESOURCE = "buttons/restart-icon-btn";
        private const string READY_ICON_RESOURCE = "buttons/ConfirmSimple";
        private const string ERROR_ICON_RESOURCE = "modal-confirm-button-close";
        private const float NOT_STARTED_ICON_OPACITY = 0.5f;
        private const float ACTIVE_ICON_OPACITY = 1f;
        /// <summary>
        /// During InProgress the label opacity toggles between these two values, one step per
        /// IN_PROGRESS_LABEL_PULSE_MS, so a full dim-and-back cycle takes 3200 ms.
        /// </summary>
        private const float IN_PROGRESS_LABEL_OPACITY_MIN = 0.6f;
        private const float IN_PROGRESS_LABEL_OPACITY_MAX = 1f;
        private const int IN_PROGRESS_LABEL_PULSE_MS = 1600;

        /// <summary>
        /// All text colors are white with a per-state alpha (0.5, 0.8, 0.9, 1), so only the label's
        /// transparency differs between states.
        /// </summary>
        private static readonly Color NOT_STARTED_TEXT_COLOR = new(1f, 1f, 1f, 0.50f);
        private static readonly Color NOT_STARTED_ICON_TINT = new(1f, 1f, 1f, 0.50f);
        private static readonly Color IN_PROGRESS_TEXT_COLOR = new(1f, 1f, 1f, 0.80f);
        private static readonly Color ERROR_TEXT_COLOR = new(1f, 1f, 1f, 0.90f);
        private static readonly Color COMPLETED_TEXT_COLOR = new(1f, 1f, 1f, 1f);
        private static readonly Color IN_PROGRESS_ICON_TINT = new(0.92f, 0.92f, 0.92f, 0.90f);
        private static readonly Color READY_ICON_TINT = new(0f, 0.5921569f, 0.44705883f, 1f);
        private static readonly Color ERROR_ICON_TINT = new(0.95686275f, 0.1764706f, 0.1764706f, 1f);
        /// <summary>
        /// Done and Error icons are drawn at this scale, and every other state resets the icon to
        /// scale one.
        /// </summary>
        private static readonly Vector2 RESULT_ICON_SCALE = new(0.81f, 0.81f);

        /// <summary>
        /// The constructor fills an entry for all five Field values, so SetState finds a row for
        /// each defined Field.
        /// </summary>
        private readonly Dictionary<Field, StatusRow> _rows;

        public CalibrationStatus()
        {
            VisualTreeAsset visualTreeAsset = Resources.Load<VisualTreeAsset>(UXML_RESOURCE);
            if (visualTreeAsset == null) {
                throw new InvalidOperationException($"VisualTreeAsset '{UXML_RESOURCE}' was not found.");
            }

            visualTreeAsset.CloneTree(this);
            _rows = new Dictionary<Field, StatusRow>
            {
                { Field.Inclinometer, new StatusRow(
                    QueryRequired<Label>("InclinometerStatusLabel"),
                    QueryRequired<VisualElement>("InclinometerStatusIcon")) },
                { Field.AdcScale, new StatusRow(
                    QueryRequired<Label>("AdcScaleStatusLabel"),
                    QueryRequired<VisualElement>("AdcScaleStatusIcon")) },
                { Field.AccumulationTime, new StatusRow(
                    QueryRequired<Label>("AccumulationTimeStatusLabel"),
                    QueryRequired<VisualElement>("AccumulationTimeStatusIcon")) },
                { Field.Sensor, new StatusRow(
                    QueryRequired<Label>("SensorStatusLabel"),
                    QueryRequired<VisualElement>("SensorStatusIcon")) },
                { Field.Angles, new StatusRow(
                    QueryRequired<Label>("AnglesStatusLabel"),
                    QueryRequired<VisualElement>("AnglesStatusIcon")) }
            };

            // The first SetState on each row always applies, even for NotStarted, because
            // StatusRow tracks initialization separately from the state value.
            Reset();

            // Detaching stops the rotation and pulse schedules and restores neutral icon and label
            // styles, but each row keeps its recorded state.
            RegisterCallback<DetachFromPanelEvent>(_ => StopAnimations());
        }

        public void SetState(Field field, State state)
        {
            // A Field value with no row is ignored rather than throwing.
            if (_rows.TryGetValue(field, out StatusRow? row)) {
                row.SetState(state);
            }
        }

        public void Reset()
        {
            foreach (StatusRow row in _rows.Values) {
                row.SetState(State.NotStarted);
            }
        }

        private T QueryRequired<T>(string name) where T : VisualElement
        {
            // Q returns the first descendant with this name, so duplicate names in the UXML
            // resolve to the first match.
            T? element = this.Q<T>(name);
            if (element == null) {
                throw new InvalidOperationException($"Element '{name}' was not found in '{UXML_RESOURCE}'.");
            }

            return element;
        }

        private void StopAnimations()
        {
            foreach (StatusRow row in _rows.Values) {
                row.StopAnimation();
            }
        }

        private sealed class StatusRow
        {
            private readonly Label _label;
            private readonly VisualElement _icon;

            private Action? _stopRotation;
            private IVisualElementScheduledItem? _labelOpacityAnimation;
            /// <summary>
            /// Tracks which end of the pulse the label is at, and is reset to false whenever the
            /// pulse restarts or stops.
            /// </summary>
            private bool _isLabelOpacityDimmed;
            /// <summary>
            /// Needed because _state defaults to NotStarted; without this flag the first
            /// SetState(NotStarted) would be skipped and the row would keep the UXML's default
            /// look.
            /// </summary>
            private bool _isInitialized;
            private State _state;

            public StatusRow(Label label, VisualElement icon)
            {
                _label = label;
                _icon = icon;
            }

            public void SetState(State state)
            {
                // Repeating the current state does nothing, so an InProgress row is not restarted
                // and its pulse and rotation keep running.
                if (_isInitialized && _state == state) {
                    return;
                }

                _state = state;
                _isInitialized = true;
                // Clears the previous state's rotation, pulse, opacity and scale before the new
                // look is applied. For example, going from InProgress to Done leaves no spinning
                // icon.
                StopAnimation();

                switch (state) {
                    case State.NotStarted:
                        ApplyIcon(NOT_STARTED_ICON_RESOURCE, NOT_STARTED_TEXT_COLOR,
                            NOT_STARTED_ICON_TINT, rotate: false, opacity: NOT_STARTED_ICON_OPACITY);
                        break;
                    case State.InProgress:
                        ApplyIcon(LOADER_ICON_RESOURCE, IN_PROGRESS_TEXT_COLOR,
                            IN_PROGRESS_ICON_TINT, rotate: true);
                        // Only InProgress pulses the label; every other state leaves the label
                        // opacity at 1 from StopAnimation.
                        StartLabelOpacityAnimation();
                        break;
                    case State.Done:
                        ApplyIcon(READY_ICON_RESOURCE, COMPLETED_TEXT_COLOR,
                            READY_ICON_TINT, rotate: false, scale: RESULT_ICON_SCALE);
                        break;
                    case State.Error:
                        ApplyIcon(ERROR_ICON_RESOURCE, ERROR_TEXT_COLOR,
                            ERROR_ICON_TINT, rotate: false, scale: RESULT_ICON_SCALE);
                        break;
                }
            }

            public void StopAnimation()
            {
                // Both handles are null-checked and cleared, so a second call, or a call before
                // any animation started, only resets the styles.
                _stopRotation?.Invoke();
                _stopRotation = null;
                _labelOpacityAnimation?.Pause();
                _labelOpacityAnimation = null;
                _isLabelOpacityDimmed = false;
                _label.style.opacity = 1f;
                _icon.style.opacity = ACTIVE_ICON_OPACITY;
                _icon.style.rotate = new Rotate(Angle.Degrees(0f));
                _icon.style.scale = new StyleScale(Vector2.one);
            }

            private void ApplyIcon(string iconResource, Color labelColor, Color iconTint,
                bool rotate, Vector2? scale = null, float opacity = ACTIVE_ICON_OPACITY)
            {
                _label.style.color = labelColor;
                _icon.style.unityBackgroundImageTintColor = iconTint;
                // Passing no scale restores Vector2.one, which undoes the result-icon scale left
                // by a previous Done or Error state.
                _icon.style.scale = new StyleScale(scale ?? Vector2.one);
                _icon.style.opacity = opacity;

                Texture2D iconTexture = Resources.Load<Texture2D>(iconResource);
                // With no texture the icon is blanked and the method returns before the rotation
                // step. An InProgress row with a missing loader texture therefore still pulses its
                // label but does not spin.
                if (iconTexture == null) {
                    _icon.style.backgroundImage = StyleKeyword.None;
                    return;
                }

                _icon.style.backgroundImage = new StyleBackground(iconTexture);
                if (rotate) {
                    // The returned Action stops the loop; StopAnimation invokes it on the next
                    // state change or on detach.
                    _stopRotation = VisualElementTools.SetLoopAnimationRotation(_icon, true);
                }
            }

            private void StartLabelOpacityAnimation()
            {
                _label.style.opacity = IN_PROGRESS_LABEL_OPACITY_MAX;
                _isLabelOpacityDimmed = false;
                // Pausing any earlier schedule keeps only one pulse running on the label.
                _labelOpacityAnimation?.Pause();

                // Each tick flips the flag, so opacity goes from 1 to 0.6 on one tick and back to
                // 1 on the next.
                _labelOpacityAnimation = _label.schedule.Execute(() => {
                    _isLabelOpacityDimmed = !_isLabelOpacityDimmed;
                    _label.style.opacity = _isLabelOpacityDimmed
                        ? IN_PROGRESS_LABEL_OPACITY_MIN
                        : IN_PROGRESS_LABEL_OPACITY_MAX;
                }).Every(IN_PROGRESS_LABEL_PULSE_MS);
            }
        }

        public enum Field {
            Inclinometer,
            AdcScale,
            AccumulationTime,
            Sensor,
            Angles
        }

        public enum State {
            NotStarted,
            InProgress,
            Done,
            Error
        }
    }
}
