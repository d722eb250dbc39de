/*
 * Renders a captioned list of device rows, each with name, address and status labels. UpdateList
 * clears all rows and rebuilds them from the given devices, so callers pass the full set each
 * time.
 */
using System.Collections.Generic;
using Libraries;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Widgets.SettingsModal
{
    [UxmlElement]
    public partial class DeviceList : CustomVisualElement
    {
        private const string StyleResource = "BluetoothSetting";
        
        private const string USSDeviceList = "bluetooth-setting-device-list";
        private const string USSDeviceListCaption = "bluetooth-setting-device-list__caption";

        private const string USSDevice = "bluetooth-setting-device";
        private const string USSDeviceAddress = "bluetooth-setting-device__address";
        private const string USSDeviceStatus = "bluetooth-setting-device__status";
        private const string USSDeviceStatusConnected = "bluetooth-setting-device__status--connected";

        private VisualElement _list;
        
        /// <summary>
        /// The parameterless form gives one row built from a default Device: null name and address,
        /// not connected.
        /// </summary>
        public DeviceList() : this("Мои устройства", new Device[1]) {}

        public DeviceList(string name, Device[] devices, bool disableConnectionStatus = false, string styleRes = StyleResource) : base(styleRes)
        {
            AddToClassList(USSDeviceList);
            
            Add(CreateElement(new Label(name), USSDeviceListCaption));
            Add(_list = CreateElement(new VisualElement()));
            // _list must already exist here, since UpdateList clears and fills it.
            UpdateList(devices, disableConnectionStatus);
        }

        /// <summary>
        /// Called by BluetoothSetting's reaction on each device change.
        /// </summary>
        public void UpdateList(IEnumerable<Device> devices, bool disableConnectionStatus = false)
        {
            _list.Clear();
            
            foreach (var device in devices) 
                _list.Add(CreateDevice(device, disableConnectionStatus));
        }

        private VisualElement CreateDevice(Device deviceData, bool disableConnectionStatus = false)
        {
            var device = CreateElement(new VisualElement(), USSDevice);

            var name = CreateElement(new Label(deviceData.Name));
            var address = CreateElement(new Label(deviceData.Address), USSDeviceAddress);
            Libraries.Internationalization.Bluetooth i18n = I18n.Current.settings.bluetooth;
            // Status shows FirmwareVersion when connected and the localized disconnected text
            // otherwise; connected rows also get the --connected modifier class. For example, a
            // Device with Connected=false shows StatusDisconnected.
            var status = CreateElement(new Label(deviceData.Connected ? deviceData.FirmwareVersion : i18n.StatusDisconnected),
                USSDeviceStatus,
                deviceData.Connected ? USSDeviceStatusConnected : "");

            // Hidden rather than removed, so the status still takes its place in the row's layout.
            if (disableConnectionStatus)
                status.style.visibility = Visibility.Hidden;

            AddChildrenToElement(device, new[]
            {
                name,
                address,
                status
            });

            return device;
        }
    }
}
