using System;
using Cysharp.Threading.Tasks;
using Libraries;
using Models;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.Setup.BaseBoundSwitch
{
    /// <summary>
    /// Setup panel for the base-bound mode: a switch that turns the mode on or off and, while it
    /// is on, one button per foot to pick the two feet that stay fixed. Feet are numbered as the
    /// model counts them, the stationary machine (S) first, then the movable one (M).
    /// </summary>
    public class BaseBoundSwitch : VisualElement
    {
        private const string StyleResource = "BaseBoundSwitch";

        private const string USSRoot = "base-bound-switch";
        private const string USSVisible = "base-bound-switch--visible";
        private const string USSTurnedAround = "base-bound-switch--turned-around";
        private const string USSHeader = "base-bound-switch__header";
        private const string USSLabel = "base-bound-switch__label";
        private const string USSHint = "base-bound-switch__hint";
        private const string USSFeet = "base-bound-switch__feet";
        private const string USSMachine = "base-bound-switch__machine";
        private const string USSFoot = "base-bound-switch__foot";
        private const string USSFootLocked = "base-bound-switch__foot--locked";

        private readonly Action<bool> _onToggle;
        private readonly Action<int, bool> _onFootLockChanged;
        private readonly Label _hint;
        private readonly VisualElement _feet;
        private Button[] _footButtons = Array.Empty<Button>();

        public BaseBoundSwitch(bool enabled, Action<bool> onToggle, Action<int, bool> onFootLockChanged,
            bool turnedAround)
        {
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSRoot);
            name = "BaseBoundSwitch";

            _onToggle = onToggle;
            _onFootLockChanged = onFootLockChanged;

            var header = new VisualElement();
            header.AddToClassList(USSHeader);
            var label = new Label(I18n.Current.features.AdditionalFeatures.BoltOrBaseBound);
            label.AddToClassList(USSLabel);
            var toggle = new Switch(enabled, OnToggle, size: Switch.Size.Small) { name = "base-bound-toggle" };
            header.Add(label);
            header.Add(toggle);
            Add(header);

            _hint = new Label(I18n.Current.setup.LockFeetHint);
            _hint.AddToClassList(USSHint);
            Add(_hint);

            _feet = new VisualElement();
            _feet.AddToClassList(USSFeet);
            Add(_feet);

            TurnAround(turnedAround);
            BuildFeet(enabled);
        }

        public void Show()
        {
            // The short delay lets the element be laid out first so the class change runs its
            // style transition.
            schedule.Execute(() => { AddToClassList(USSVisible); }).StartingIn(50);
        }

        /// <summary>
        /// Completes when the hide transition has ended, so the caller can then remove the element.
        /// </summary>
        public async UniTask Hide()
        {
            RemoveFromClassList(USSVisible);
            await UniTask.Delay(350);
        }

        /// <summary>
        /// Turned around, the stand shows M on the left, so the feet row is reversed to match it.
        /// </summary>
        public void TurnAround(bool turnedAround)
        {
            EnableInClassList(USSTurnedAround, turnedAround);
            _feet.style.flexDirection = turnedAround ? FlexDirection.RowReverse : FlexDirection.Row;
        }

        private void OnToggle(bool value)
        {
            // The mode is applied first: it changes the feet count the buttons are built from.
            _onToggle?.Invoke(value);
            BuildFeet(value);
        }

        private void BuildFeet(bool enabled)
        {
            _feet.Clear();
            _hint.style.display = enabled ? DisplayStyle.Flex : DisplayStyle.None;
            _feet.style.display = enabled ? DisplayStyle.Flex : DisplayStyle.None;
            if (!enabled)
            {
                _footButtons = Array.Empty<Button>();
                return;
            }

            Dimensions dimensions = MeasurementSetup.Instance.Dimensions;
            int countS = dimensions.LengthS;
            _footButtons = new Button[countS + dimensions.LengthM];

            var machineS = new VisualElement();
            var machineM = new VisualElement();
            machineS.AddToClassList(USSMachine);
            machineM.AddToClassList(USSMachine);
            _feet.Add(machineS);
            _feet.Add(machineM);

            for (int i = 0; i < _footButtons.Length; i++)
            {
                int index = i;
                var foot = new Button(() => OnFootClicked(index))
                {
                    name = $"base-bound-foot-{index + 1}",
                    text = (index + 1).ToString(),
                };
                foot.AddToClassList(USSFoot);
                (index < countS ? machineS : machineM).Add(foot);
                _footButtons[index] = foot;
            }

            UpdateFeet();
        }

        /// <summary>
        /// The model refuses a third locked foot, so one of the two must be unlocked first; nothing
        /// is reported then.
        /// </summary>
        private void OnFootClicked(int index)
        {
            BaseBound baseBound = MeasurementSetup.Instance.BaseBound;
            var (first, second) = baseBound.GetLockedFeet();
            bool locked = index != first && index != second;
            if (!baseBound.SetLockedFoot(index, locked))
            {
                return;
            }

            UpdateFeet();
            _onFootLockChanged?.Invoke(index, locked);
        }

        private void UpdateFeet()
        {
            var (first, second) = MeasurementSetup.Instance.BaseBound.GetLockedFeet();
            for (int i = 0; i < _footButtons.Length; i++)
            {
                _footButtons[i].EnableInClassList(USSFootLocked, i == first || i == second);
            }
        }
    }

    /// <summary>
    /// Offered next to the machine drawings while the base-bound mode is off: it turns the mode on
    /// and opens the setup screen, where the new feet dimensions and the fixed feet are set.
    /// </summary>
    public class ActivationButton : VisualElement
    {
        private const string StyleResource = "BaseBoundSwitch";
        private const string USSActivationButton = "base-bound-activation";

        public ActivationButton()
        {
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSActivationButton);

            var button = new Button(Activate)
            {
                name = "base-bound-activation",
                text = I18n.Current.features.AdditionalFeatures.BoltOrBaseBound,
            };
            Add(button);
        }

        private static void Activate()
        {
            if (ScreenManager.Instance.IsTransition)
            {
                return;
            }

            global::Views.MeasuringStandView.MeasuringStandView.FindInstance().SetupControl
                .ToggleCustomizationBaseBound(true);
            ScreenManager.Instance.SwitchSetupScreen();
        }
    }
}
