/*
 * Shows the measurement methods the license features allow as switch buttons and keeps the
 * measurement model's current method in step with the selection. UpdateMethods rebuilds the
 * buttons from the licensed list, hiding the control when that list is empty, and is run from the
 * constructor and can be called again. A button's index is the index into _availableMethods, which
 * OnSelectionChanged uses to pick the method. ApplyMethod writes the method to the model, gives
 * SmartSpin an action button that raises ShowMethodSettingsClicked, and raises MethodSelected.
 */
using System;
using System.Collections.Generic;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.Measurements
{
    using IMeasurement = Libraries.Internationalization.Measurement;
    using I18n = Libraries.I18n;

    [UxmlElement]
    public partial class SelectMethods : SwitchButtons
    {
        public enum Type
        {
            Horizontal,
            Vertical
        }

        /// <summary>
        /// Both events start with empty handlers, so they can be invoked without a null check even
        /// with no subscribers.
        /// </summary>
        event Action<Models.MeasurementMethodType> _onMethodSelected = _ => { };
        event Action _onShowMethodSettingsClicked = () => { };
        readonly List<Models.MeasurementMethodType> _availableMethods = new();
        /// <summary>
        /// Forces the first ApplyMethod to call SetMethod even when the model already holds that
        /// method.
        /// </summary>
        bool _modelInitialized;

        public event System.Action<Models.MeasurementMethodType> MethodSelected
        {
            add => _onMethodSelected += value;
            remove => _onMethodSelected -= value;
        }

        public event System.Action ShowMethodSettingsClicked
        {
            add => _onShowMethodSettingsClicked += value;
            remove => _onShowMethodSettingsClicked -= value;
        }

        //--------------------------------------------------------------------------------------------------------------

        public SelectMethods()
        {
            // Subscribed before UpdateMethods so that later user selections reach the model.
            SelectionChanged += OnSelectionChanged;

            UpdateMethods();
        }

        public void UpdateMethods()
        {
            var i18n = I18n.Current.measurement;

            var availableMethods = API.LicenseService.Instance.Features.GetAvailableMeasurementMethods();
            _availableMethods.Clear();
            _availableMethods.AddRange(availableMethods);

            // With no licensed methods the control is hidden, its buttons cleared and the action
            // button handler removed, and the model's method is left unchanged.
            if (_availableMethods.Count == 0)
            {
                style.display = DisplayStyle.None;
                
                SetButtons(Array.Empty<Item>(), 0, false);

                SetActionButtonHandler(null);
                return;
            }

            style.display = DisplayStyle.Flex;

            var methodItems = new List<SwitchButtons.Item>(_availableMethods.Count);

            foreach (var methodType in _availableMethods)
            {
                var (label, icon) = GetMethodConfig(methodType, i18n);
                methodItems.Add(new SwitchButtons.Item(label, icon));
            }

            // Keeps the model's current method if it is licensed, otherwise falls back to the
            // first one; for example available [SmartAngle, SmartSpin] with current Oclock selects
            // SmartAngle at index 0.
            var modelMethod = _availableMethods.Contains(Models.Measurement.Instance.CurrentMethod)
                ? Models.Measurement.Instance.CurrentMethod
                : _availableMethods[0];
            var selectedIndex = _availableMethods.IndexOf(modelMethod);

            SetButtons(methodItems, selectedIndex, false);
            // Applied directly so the model, the action button and MethodSelected listeners match
            // the selection just shown.
            ApplyMethod(modelMethod);
        }

        public void SetLayout(Type type)
        {
            // The mapping is crossed: Type.Horizontal becomes LayoutMode.Vertical and
            // Type.Vertical becomes LayoutMode.Horizontal.
            var internalType = type != Type.Horizontal
                ? LayoutMode.Horizontal
                : LayoutMode.Vertical;

            base.SetLayout(internalType);
        }

        void OnSelectionChanged(int index)
        {
            // Indexes outside the current list, such as -1, are ignored.
            if (index < 0 || index >= _availableMethods.Count)
            {
                return;
            }

            ApplyMethod(_availableMethods[index]);
        }

        void ApplyMethod(Models.MeasurementMethodType methodType)
        {
            if (!_modelInitialized || Models.Measurement.Instance.CurrentMethod != methodType)
            {
                Models.Measurement.Instance.SetMethod(methodType);
                _modelInitialized = true;
            }

            // Only SmartSpin gets an action handler; every other method clears it.
            SetActionButtonHandler(methodType == Models.MeasurementMethodType.SmartSpin
                    ? OnShowMethodSettingsClicked
                    : null);

            _onMethodSelected(methodType);
        }

        void OnShowMethodSettingsClicked()
        {
            _onShowMethodSettingsClicked();
        }

        (string label, string icon) GetMethodConfig(Models.MeasurementMethodType type, IMeasurement i18n)
        {
            // Each method maps to its localized label and an icon class name; a method with no
            // entry throws, which aborts UpdateMethods.
            return type switch
            {
                Models.MeasurementMethodType.Oclock => (i18n.methods.Clock, "clock-icon"),
                Models.MeasurementMethodType.SmartAngle => (i18n.methods.SmartAngle, "smart-angle-icon"),
                Models.MeasurementMethodType.SmartPoints => (i18n.methods.SmartPoints, "smart-point-icon"),
                Models.MeasurementMethodType.SmartSpin => (i18n.methods.SmartSpin, "smart-spin-icon"),
                Models.MeasurementMethodType.SmartSector => (i18n.methods.SmartSector, "smart-sector-icon"),
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }
    }
}
