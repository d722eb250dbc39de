/*
 * Builds the result screen's controls: a visualizer switch, a four-way base-mode switch, and an
 * apply button for custom base-point selection. The class holds no result logic of its own. It
 * maps each selection to a callback passed to the constructor. While the screen is shown, the
 * visualizer switch sits in the shared top bar's left slot rather than inside this element.
 * Outside code calls SetVisualizerType to keep the switch and the base-mode visibility in step,
 * and SetBasePointSelectionApplyState to drive the apply button.
 */
using Libraries;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.Geometry.Screens.Result
{
    public class ResultUI : ScreenManager<ScreenType>.ScreenUI
    {
        /// <summary>
        /// The stylesheet is loaded from Resources under the class's own name, and is attached to
        /// the visualizer switch.
        /// </summary>
        const string StyleResource = nameof(ResultUI);

        readonly SwitchItems _switchOptions;
        readonly SwitchButtons _switchBaseMode;
        readonly ActionButton _applyButton;
        readonly System.Action _enterBasePointSelection;
        readonly System.Action _exitBasePointSelection;
        readonly System.Action _applyBasePointSelection;
        readonly System.Action _recalculateWithAutoBase;
        readonly System.Action<bool> _recalculateWithSupportBase;

        public ResultUI(
            System.Action<ResultVisualizerType> changeVisualizer,
            System.Action enterBasePointSelection = null,
            System.Action exitBasePointSelection = null,
            System.Action applyBasePointSelection = null,
            System.Action recalculateWithAutoBase = null,
            System.Action<bool> recalculateWithSupportBase = null)
        {
            _enterBasePointSelection = enterBasePointSelection;
            _exitBasePointSelection = exitBasePointSelection;
            _applyBasePointSelection = applyBasePointSelection;
            _recalculateWithAutoBase = recalculateWithAutoBase;
            _recalculateWithSupportBase = recalculateWithSupportBase;

            AddToClassList(USSClasses.ROOT);

            // A click forwards to the stored apply callback and does nothing if none was given.
            _applyButton = new ActionButton(
                () => _applyBasePointSelection?.Invoke(),
                I18n.Current.common.Apply,
                ActionButton.Color.Green,
                true,
                USSClasses.APPLY_BUTTON,
                "Confirm",
                "buttons/",
                (Sprite)null,
                false);
            // The button starts disabled and only becomes usable through
            // SetBasePointSelectionApplyState.
            _applyButton.Enabled = false;

            // The switch index is cast straight to ResultVisualizerType, so the icon order must
            // match the enum order: index 0 selects the first value, index 1 the second.
            _switchOptions = new SwitchItems(
                new[] { "buttons/charts-icon", "buttons/chart-line-icon" },
                value => changeVisualizer((ResultVisualizerType)value),
                0,
                USSClasses.SWITCH_OPTIONS,
                SwitchItems.Type.Icons,
                nameof(SwitchItems)
            );
            _switchOptions.styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            _switchOptions.usageHints = UsageHints.DynamicTransform;

            _switchBaseMode = new SwitchButtons();
            _switchBaseMode.SetLayout(SwitchButtons.LayoutMode.Horizontal);

            var geometry = I18n.Current.geometry;
            _switchBaseMode.SetButtons(new[]
            {
                new SwitchButtons.Item(geometry.BaseModeAuto, "buttons/auto"),
                new SwitchButtons.Item(geometry.BaseModePositive, "buttons/dots-top"),
                new SwitchButtons.Item(geometry.BaseModeNegative, "buttons/dots-down"),
                new SwitchButtons.Item(geometry.BaseModeCustom, "buttons/edit-icon")
            }, 0, false);

            // Indices follow the SetButtons order above: 0 auto, 1 positive, 2 negative, 3 custom.
            _switchBaseMode.SelectionChanged += index =>
            {
                switch (index)
                {
                    case 0:
                        // Leaving custom mode ends any running point selection and clears the
                        // switch's action handler before the base is recalculated.
                        _exitBasePointSelection?.Invoke();
                        _switchBaseMode.SetActionButtonHandler(null);
                        _recalculateWithAutoBase?.Invoke();
                        break;
                    case 1:
                        _exitBasePointSelection?.Invoke();
                        _switchBaseMode.SetActionButtonHandler(null);
                        // The flag picks the support side: false here for the positive mode, true
                        // below for the negative mode.
                        _recalculateWithSupportBase?.Invoke(false);
                        break;
                    case 2:
                        _exitBasePointSelection?.Invoke();
                        _switchBaseMode.SetActionButtonHandler(null);
                        _recalculateWithSupportBase?.Invoke(true);
                        break;
                    case 3:
                        // Custom mode registers the enter callback as the switch's action handler,
                        // then starts point selection at once.
                        _switchBaseMode.SetActionButtonHandler(_enterBasePointSelection);
                        _enterBasePointSelection();
                        break;
                }
            };

            Add(_switchBaseMode);
            Add(_applyButton);
        }

        public void SetBasePointSelectionApplyState(bool isVisible, bool isEnabled)
        {
            _applyButton.EnableInClassList(USSClasses.VISIBLE, isVisible);
            // A hidden button is always disabled. For example, (false, true) leaves it hidden and
            // disabled, while (true, false) shows it disabled.
            _applyButton.Enabled = isVisible && isEnabled;
        }

        void SetBaseModeVisible(bool isVisible)
        {
            _switchBaseMode.style.display = isVisible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void SetVisualizerType(ResultVisualizerType type)
        {
            _switchOptions.Value = (uint)type;
            // The base-mode switch is hidden only for the surface chart and shown for every other
            // visualizer.
            SetBaseModeVisible(type != ResultVisualizerType.SurfaceChart);
        }

        public override void Show()
        {
            base.Show();
            // Show moves the visualizer switch into the top bar. Nothing is placed if no top bar
            // instance exists.
            global::APP.Geometry.UI.TopBar.Instance?.SetLeftSlot(_switchOptions);
        }

        public override void Hide()
        {
            // Hide exits point selection first so that no selection outlives the screen, then
            // frees the top-bar slot, and only then hides the element.
            _exitBasePointSelection?.Invoke();
            global::APP.Geometry.UI.TopBar.Instance?.SetLeftSlot(null);
            base.Hide();
        }

        /// <summary>
        /// These are class names shared with the stylesheet. VISIBLE is toggled on the apply button
        /// to show or hide it.
        /// </summary>
        private static class USSClasses
        {
            public const string ROOT              = "result";
            public const string SWITCH_OPTIONS    = "switch-options";
            public const string APPLY_BUTTON      = "apply-btn";
            public const string VISIBLE = "visible";
        }
    }
}
