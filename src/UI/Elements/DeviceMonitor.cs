/*
 * Builds a UI Toolkit element that shows one device's type colour, name, link quality, angle and
 * battery, and keeps them current. The constructor lays out the child elements. BindModel then
 * starts a reaction on the device's lifetime that reads the device's state and passes it to Apply.
 * Apply swaps the root's status class through SetStatus and rewrites the labels and battery icon.
 * UnBindModel deactivates that reaction.
 */
using System;
using Libraries.TelmeZaAlgorithms;
using Models;
using UniMob;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class DeviceMonitor : VisualElement
    {
        /// <summary>
        /// Name of the stylesheet loaded from Resources. DeviceMonitors and ExtendedDeviceMonitor
        /// load a sheet with this same name.
        /// </summary>
        public const string StyleResource = nameof(DeviceMonitor);

        private const string USSDeviceMonitor = "device-monitor";
        private const string USSAngleDisabled = "device-monitor--angle-disabled";
        private const string USSStatusNameIcon = "device-monitor-status-name__icon";
        private const string USSStatusNameQuality = "device-monitor-status-name__quality";
        private const string USSStatusOk = "device-monitor--ok";
        private const string USSStatusWarning = "device-monitor--warning";
        private const string USSStatusError = "device-monitor--error";
        private const string USSStatusUnconnected = "device-monitor--unconnected";

        /// <summary>
        /// BindModel sets this to the reaction's Deactivate and UnBindModel invokes it. It is null
        /// until BindModel runs, and the constructor always runs BindModel.
        /// </summary>
        private Action _unBind;

        /// <summary>
        /// Parameterless constructor used when the element is created from UXML. It shows an "S"
        /// monitor for a new Vls device built with a default Lifetime.
        /// </summary>
        public DeviceMonitor() : this(DeviceStatus.OK, "S", new Device(default(Lifetime), VlDeviceType.Vls), true)
        {
        }

        private const string USSName = "device-monitor__name";
        private const string USSAngle = "device-monitor__angle";
        private const string USSBattery = "device-monitor__battery";

        private readonly Device _device;
        private readonly Triangle _nameIcon;
        private readonly Label _qualityLabel;
        private readonly Label _angleLabel;
        private readonly BatteryIcon _batteryIcon;
        /// <summary>
        /// The USS status class currently on the root, kept so SetStatus can remove it. It is null
        /// before the first SetStatus call.
        /// </summary>
        private string _statusClass;

        /// <summary>
        /// Shows one unit: its name with the S/M colour, the link quality, the angle and the
        /// battery, and follows the device until UnBindModel. status is shown until the device's
        /// state is first read. Pass preloadStyles false when a container such as DeviceMonitors
        /// has loaded the sheet. showBedDialog is taken for callers that turn it off; the monitor
        /// opens no dialog of its own.
        /// </summary>
        public DeviceMonitor(DeviceStatus status, string name, Device device, bool preloadStyles = true,
            bool showBedDialog = true)
        {
            _device = device;

            if (preloadStyles)
            {
                styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            }

            AddToClassList(USSDeviceMonitor);
            SetStatus(status);

            var nameRow = new VisualElement();
            _nameIcon = VisualElementTools.CreateElement(new Triangle(13f, 13f), USSStatusNameIcon);
            // Vls devices get the S colour; every other device type gets the M colour.
            _nameIcon.Fill = device.Type == VlDeviceType.Vls
                ? DeviceIndicatorCircular.COLOR_S
                : DeviceIndicatorCircular.COLOR_M;
            var nameLabel = VisualElementTools.CreateElement(new Label(name), USSName);
            _qualityLabel = VisualElementTools.CreateElement(new Label(""), USSStatusNameQuality);
            nameRow.Add(_nameIcon);
            nameRow.Add(nameLabel);
            nameRow.Add(_qualityLabel);

            _angleLabel = VisualElementTools.CreateElement(new Label(""), USSAngle);

            _batteryIcon = new BatteryIcon(1f);
            _batteryIcon.AddToClassList(USSBattery);

            Add(nameRow);
            Add(_angleLabel);
            Add(_batteryIcon);

            BindModel();
        }

        private void BindModel()
        {
            // Because fireImmediately is true, Apply runs once right away, so the status passed to
            // the constructor is replaced at once. The angle is rounded to one decimal to match
            // the 0.0 format. While the device is disconnected the angle is held at 0, so angle
            // changes alone leave the tuple unchanged.
            var reaction = Atom.Reaction(
                _device.Lifetime,
                () => (_device.IsConnected, _device.ConnectionQuality, _device.Battery,
                    _device.IsConnected ? Math.Round(_device.Angle, 1) : 0d),
                state => Apply(state.Item1, state.Item2, state.Item3, state.Item4),
                fireImmediately: true);
            _unBind = reaction.Deactivate;
        }

        /// <summary>
        /// A weak link is an error, a fair one a warning; an unknown battery (below 0) empties the
        /// battery icon.
        /// </summary>
        private void Apply(bool isConnected, API.DeviceService.BluetoothConnectionQulaity quality, float battery,
            double angle)
        {
            // A disconnected device is always UNCONNECTED, whatever its quality. A connected
            // device with Weak quality gives ERROR, Fair gives WARNING, and any other quality
            // gives OK.
            SetStatus(!isConnected
                ? DeviceStatus.UNCONNECTED
                : quality switch
                {
                    API.DeviceService.BluetoothConnectionQulaity.Weak => DeviceStatus.ERROR,
                    API.DeviceService.BluetoothConnectionQulaity.Fair => DeviceStatus.WARNING,
                    _ => DeviceStatus.OK
                });

            _qualityLabel.text = isConnected ? quality.ToString() : "";
            EnableInClassList(USSAngleDisabled, !isConnected);
            _angleLabel.text = isConnected ? $"{angle:0.0}°" : "";

            // The icon is enabled only when the device is connected and the battery reading is 0
            // or more. A negative reading leaves ChargeRate at its last value. For example,
            // connected with battery -1 disables the icon and keeps the previous charge, while
            // disconnected with 0.4 disables it but still stores 0.4.
            _batteryIcon.Enabled = isConnected && battery >= 0;
            if (battery >= 0)
            {
                _batteryIcon.ChargeRate = battery;
            }
        }

        private void SetStatus(DeviceStatus status)
        {
            // Removing the previous class before adding the new one leaves a single status class
            // on the root. On the first call there is no previous class to remove.
            if (_statusClass != null)
            {
                RemoveFromClassList(_statusClass);
            }

            _statusClass = GetStatusIconClass(status);
            AddToClassList(_statusClass);
        }

        public void UnBindModel()
        {
            _unBind();
        }

        private string GetStatusIconClass(DeviceStatus status)
        {
            // A value outside the four listed statuses throws ArgumentOutOfRangeException out of
            // SetStatus.
            return status switch
            {
                DeviceStatus.OK => USSStatusOk,
                DeviceStatus.WARNING => USSStatusWarning,
                DeviceStatus.ERROR => USSStatusError,
                DeviceStatus.UNCONNECTED => USSStatusUnconnected,
                _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
            };
        }
    }
}
