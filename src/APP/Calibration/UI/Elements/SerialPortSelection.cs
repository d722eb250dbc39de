/*
 * Modal list of serial ports that always offers the Auto and Skip entries alongside the ports the
 * caller adds. Each item's display text passes through FormatPortName, which swaps the two
 * sentinel names for localized text. The choice is reported through OnSelect, which forwards to
 * the inner list.
 */
namespace APP.Calibration.UI.Elements {
    using System;
    using APP.Calibration.Localization;
    using global::UI.Elements;
    using UnityEngine.UIElements;

    [UxmlElement]
    public partial class SerialPortSelection : Modal {
        /// <summary>
        /// These are sentinel item names. FormatPortName matches them exactly and case-sensitively,
        /// so a real port with one of these names would also display the localized text.
        /// </summary>
        private const string AutoPortName = "Auto";
        private const string SkipPortName = "Skip";

        public event Action<string>? OnSelect {
            add => _listSerialPort.OnSelect += value;
            remove => _listSerialPort.OnSelect -= value;
        }

        private readonly ListItem _listSerialPort;

        public SerialPortSelection()
        {
            _listSerialPort = new ListItem(
                CalibrationLocalization.Get("calibration.serialPortSelection.title"),
                CalibrationLocalization.Get("calibration.common.connect"),
                null,
                FormatPortName,
                true,
                true);
            CalibrationLocalization.Bind(_listSerialPort, nameof(ListItem.Caption), "calibration.serialPortSelection.title");
            CalibrationLocalization.Bind(_listSerialPort, nameof(ListItem.SelectionText), "calibration.common.connect");
            _content.Add(_listSerialPort);
            // Auto is added before Skip, and both are in the list right after construction.
            AddAutoItem();
            AddSkipItem();
        }

        public void AddItem(string name, bool isRecentlyUsed = false)
        {
            // Port items are added with the last flag set to false, the same as the sentinels;
            // unlike HeadSelection, callers cannot change it.
            _listSerialPort.AddItem(name, isRecentlyUsed, false);
        }

        public void ClearItems()
        {
            _listSerialPort.ClearItems();
            // Clearing removes the sentinels along with the ports, so they are added back to keep
            // both entries in the list.
            AddAutoItem();
            AddSkipItem();
        }

        private void AddAutoItem()
        {
            _listSerialPort.AddItem(AutoPortName, false, false);
        }

        private void AddSkipItem()
        {
            _listSerialPort.AddItem(SkipPortName, false, false);
        }

        private static string FormatPortName(string name)
        {
            return name switch
            {
                AutoPortName => CalibrationLocalization.Get("calibration.serialPortSelection.auto"),
                SkipPortName => CalibrationLocalization.Get("calibration.serialPortSelection.skip"),
                _ => name,
            };
        }
    }
}
