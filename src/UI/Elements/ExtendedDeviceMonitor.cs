/*
 * Builds a static device card that shows type colour, type name, address, firmware version and
 * battery, with no reaction bound to a device. Each value is held in a backing field and exposed
 * as a UXML attribute. A setter ignores an unchanged value; otherwise it stores the value and
 * calls the matching Apply method, which writes it to its child element. The constructor fills the
 * fields first, then Initialize builds the children from them, and each Apply method returns early
 * while its child is still null.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Libraries.TelmeZaAlgorithms;

namespace UI.Elements
{
    [UxmlElement]
    public partial class ExtendedDeviceMonitor : VisualElement
    {
        /// <summary>
        /// Same sheet name as DeviceMonitor.StyleResource; the extended sheet is loaded on top of
        /// it.
        /// </summary>
        public const string StyleResource = "DeviceMonitor";
        public const string ExtendedStyleResource = "ExtendedDeviceMonitor";

        private const string USSDeviceMonitor = "device-monitor";
        private const string USSAngleDisabled = "device-monitor--angle-disabled";
        private const string USSStatusNameIcon = "device-monitor-status-name__icon";
        private const string USSStatusOk = "device-monitor--ok";
        private const string USSStatusWarning = "device-monitor--warning";
        private const string USSStatusError = "device-monitor--error";
        private const string USSStatusUnconnected = "device-monitor--unconnected";
        private const string USSDeviceName = "device-monitor__name";
        private const string USSFirmwareVersion = "device-monitor__firmware";
        private const string USSAddress = "device-monitor__address";
        private const string USSBattery = "device-monitor__battery";

        private Triangle _nameIcon;
        private Label _nameLabel;
        private Label _firmwareLabel;
        private Label _addressLabel;
        private BatteryIcon _batteryIcon;
        private DeviceStatus _status;
        private VlDeviceType _deviceType = VlDeviceType.Vls;
        private string _firmwareVersion = string.Empty;
        private string _address = string.Empty;
        private float _batteryChargeRate = 1f;

        [UxmlAttribute("status")]
        public DeviceStatus Status
        {
            get => _status;
            set
            {
                if (_status == value)
                    return;

                _status = value;
                ApplyStatus();
            }
        }

        [UxmlAttribute("device-type")]
        public VlDeviceType DeviceType
        {
            get => _deviceType;
            set
            {
                if (_deviceType == value)
                    return;

                _deviceType = value;
                ApplyDeviceType();
            }
        }

        [UxmlAttribute("firmware-version")]
        public string FirmwareVersion
        {
            get => _firmwareVersion;
            set
            {
                // A null value is stored as an empty string, so setting null when the field is
                // already empty changes nothing. Address treats null the same way.
                var resolvedValue = value ?? string.Empty;
                if (_firmwareVersion == resolvedValue)
                    return;

                _firmwareVersion = resolvedValue;
                ApplyFirmwareVersion();
            }
        }

        [UxmlAttribute("address")]
        public string Address
        {
            get => _address;
            set
            {
                var resolvedValue = value ?? string.Empty;
                if (_address == resolvedValue)
                    return;

                _address = resolvedValue;
                ApplyAddress();
            }
        }

        [UxmlAttribute("battery")]
        public float BatteryChargeRate
        {
            get => _batteryChargeRate;
            set
            {
                // The check compares the raw value with the stored value, which is already
                // clamped, before clamping. For example, with 1 stored, setting 1.5 is not
                // approximately equal, so it is clamped to 1 and the same charge is applied again.
                if (Mathf.Approximately(_batteryChargeRate, value))
                    return;

                _batteryChargeRate = Mathf.Clamp01(value);
                ApplyBattery();
            }
        }

        /// <summary>
        /// Parameterless constructor used when the element is built from UXML; attribute values
        /// then arrive through the property setters.
        /// </summary>
        public ExtendedDeviceMonitor()
            : this(
                DeviceStatus.OK,
                VlDeviceType.Vls,
                string.Empty,
                string.Empty,
                1f)
        {
        }

        public ExtendedDeviceMonitor(
            DeviceStatus status,
            VlDeviceType deviceType,
            string firmwareVersion,
            string address,
            float batteryChargeRate,
            bool preloadStyles = true)
        {
            // Fields are written directly rather than through the setters, so no Apply method runs
            // before Initialize; Initialize then reads these fields to build the children.
            _status = status;
            _deviceType = deviceType;
            _firmwareVersion = firmwareVersion ?? string.Empty;
            _address = address ?? string.Empty;
            _batteryChargeRate = Mathf.Clamp01(batteryChargeRate);

            Initialize(preloadStyles);
        }

        private void Initialize(bool preloadStyles)
        {
            if (preloadStyles)
            {
                styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
                styleSheets.Add(Resources.Load<StyleSheet>(ExtendedStyleResource));
            }

            AddToClassList(USSDeviceMonitor);
            // This class is added once and never removed; this element has no angle label.
            AddToClassList(USSAngleDisabled);
            // ApplyStatus only changes the root's class list, so it can run before the children
            // exist.
            ApplyStatus();

            _nameIcon = VisualElementTools.CreateElement(
                new Triangle(13f, 13f),
                USSStatusNameIcon);

            _nameLabel = VisualElementTools.CreateElement(
                new Label(FormatDeviceTypeName(_deviceType)),
                USSDeviceName);

            _firmwareLabel = VisualElementTools.CreateElement(
                new Label(_firmwareVersion),
                USSFirmwareVersion);

            _addressLabel = VisualElementTools.CreateElement(
                new Label(_address),
                USSAddress);

            _batteryIcon = new BatteryIcon(_batteryChargeRate);
            _batteryIcon.AddToClassList(USSBattery);

            // Sets the icon fill and writes the name label again with the text it already got when
            // it was created.
            ApplyDeviceType();

            // The address label is added before the firmware label, so it comes first in the
            // layout even though it was created second.
            Add(_nameIcon);
            Add(_nameLabel);
            Add(_addressLabel);
            Add(_firmwareLabel);
            Add(_batteryIcon);
        }

        private void ApplyStatus()
        {
            // All four status classes are removed before one is added, which clears any earlier
            // status without tracking which one was set.
            RemoveFromClassList(USSStatusOk);
            RemoveFromClassList(USSStatusWarning);
            RemoveFromClassList(USSStatusError);
            RemoveFromClassList(USSStatusUnconnected);

            AddToClassList(GetStatusIconClass(_status));
        }

        private void ApplyDeviceType()
        {
            // Returns early until Initialize has built the icon; ApplyDeviceTypeName has the same
            // guard for the name label.
            if (_nameIcon == null)
                return;

            _nameIcon.Fill = _deviceType == VlDeviceType.Vls
                ? DeviceIndicatorCircular.COLOR_S
                : DeviceIndicatorCircular.COLOR_M;
            ApplyDeviceTypeName();
        }

        private void ApplyDeviceTypeName()
        {
            if (_nameLabel == null)
                return;

            _nameLabel.text = FormatDeviceTypeName(_deviceType);
        }

        private void ApplyFirmwareVersion()
        {
            if (_firmwareLabel == null)
                return;

            _firmwareLabel.text = _firmwareVersion;
        }

        private void ApplyAddress()
        {
            if (_addressLabel == null)
                return;

            _addressLabel.text = _address;
        }

        private void ApplyBattery()
        {
            if (_batteryIcon == null)
                return;

            _batteryIcon.ChargeRate = _batteryChargeRate;
        }

        private static string GetStatusIconClass(DeviceStatus status)
        {
            // An unknown status falls back to the OK class here, whereas DeviceMonitor throws in
            // the same case.
            return status switch
            {
                DeviceStatus.OK => USSStatusOk,
                DeviceStatus.WARNING => USSStatusWarning,
                DeviceStatus.ERROR => USSStatusError,
                DeviceStatus.UNCONNECTED => USSStatusUnconnected,
                _ => USSStatusOk
            };
        }

        private static string FormatDeviceTypeName(VlDeviceType deviceType)
        {
            // Uses the enum member's name in upper case, so Vls becomes "VLS".
            return deviceType.ToString().ToUpperInvariant();
        }
    }
}
