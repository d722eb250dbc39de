/*
 * Lists connectable devices in a modal and reports the chosen item through OnSelect. The caller
 * adds and clears the items, and each item's displayed text goes through MapDeviceName. The list's
 * caption and button text are bound to the localization table, so they update when the language
 * changes.
 */
namespace APP.Calibration.UI.Elements {
    using System;
    using APP.Calibration.Localization;
    using API.DeviceService;
    using global::UI.Elements;
    using UnityEngine.UIElements;

    [UxmlElement]
    public partial class HeadSelection : Modal {
        /// <summary>
        /// The event is forwarded to the inner list, so handlers are stored on the list rather than
        /// on this modal.
        /// </summary>
        public event Action<string>? OnSelect {
            add => _listHead.OnSelect += value;
            remove => _listHead.OnSelect -= value;
        }

        private readonly ListItem _listHead;

        public HeadSelection()
        {
            _listHead = new ListItem(
                CalibrationLocalization.Get("calibration.headSelection.title"),
                CalibrationLocalization.Get("calibration.common.connect"),
                null,
                MapDeviceName,
                true,
                true);
            // The Get calls above provide text immediately, and these bindings replace it whenever
            // the runtime locale changes.
            CalibrationLocalization.Bind(_listHead, nameof(ListItem.Caption), "calibration.headSelection.title");
            CalibrationLocalization.Bind(_listHead, nameof(ListItem.SelectionText), "calibration.common.connect");
            _content.Add(_listHead);
        }

        public void AddItem(string name, bool isRecentlyUsed = false, bool disableFormat = false)
        {
            _listHead.AddItem(name, isRecentlyUsed, disableFormat);
        }

        public void ClearItems()
        {
            _listHead.ClearItems();
        }

        private static string MapDeviceName(string name)
        {
            // Only a name with exactly one '|' is reformatted: "abc|42" is shown as "ABC: "
            // followed by FormatUnitId("42"). Names with no separator or with several are shown
            // unchanged.
            string[] parts = name.Split('|');
            if (parts.Length != 2) {
                return name;
            }

            return $"{parts[0].ToUpperInvariant()}: {DevicesService.FormatUnitId(parts[1])}";
        }
    }
}
