/*
 * Shows the settings panel's Bluetooth section as a DeviceList of two rows, one for
 * Devices.Instance.VLM and one for VLS. The rows are first built as disconnected, from each
 * device's type and address. A UniMob reaction tied to the Devices lifetime then rebuilds them
 * from the live device model whenever the values it reads change. The rebuilt rows put the
 * ID-and-firmware text in the address slot and show the real connection state.
 */
using Libraries;
using Models;
using UI.Elements;
using UniMob;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Widgets.SettingsModal
{
    /// <summary>
    /// Plain data for one row in DeviceList; FirmwareVersion is what the row's status label shows
    /// while Connected is true.
    /// </summary>
    public struct Device
    {
        public string Name;
        public string Address;
        public bool Connected;
        public string FirmwareVersion;
        
        public Device(string name, string address, bool connected, string firmwareVersion = null)
        {
            Name = name;
            Address = address;
            Connected = connected;
            FirmwareVersion = firmwareVersion;
        }
    }
    
    [UxmlElement]
    public partial class BluetoothSetting : CustomVisualElement
    {
        private const string StyleResource = "BluetoothSetting";

        private const string USSBluetoothSetting = "bluetooth-setting";
        private DeviceList _myDevices;

        public BluetoothSetting() : this(StyleResource) { }
        
        public BluetoothSetting(string styleRes = StyleResource) : base(styleRes)
        {
            AddToClassList(USSBluetoothSetting);
            Libraries.Internationalization.Bluetooth i18n = I18n.Current.settings.bluetooth;
            Models.Device VLM = Devices.Instance.VLM;
            Models.Device VLS = Devices.Instance.VLS;
            _myDevices = new DeviceList(i18n.MyDevicesLbl, new[]
            {
                new Widgets.SettingsModal.Device(VLM.FormattedType, VLM.FormattedAddress, false),
                new Widgets.SettingsModal.Device(VLS.FormattedType, VLS.FormattedAddress, false),
            }, false, StyleResource);
            Add(_myDevices);
            
            // UpdateList is called here without disableConnectionStatus, so the status label stays
            // visible on every rebuild.
            Atom.Reaction(
                Devices.Instance.Lifetime,
                () => {
                    Models.Device VLM = Devices.Instance.VLM;
                    Models.Device VLS = Devices.Instance.VLS;
                    _myDevices.UpdateList(new[]
                    {
                        new Widgets.SettingsModal.Device(VLM.FormattedType, VLM.FormattedIDAndFirmware, VLM.IsConnected),
                        new Widgets.SettingsModal.Device(VLS.FormattedType, VLS.FormattedIDAndFirmware, VLS.IsConnected),
                    });
                }
            );
        }
    }
}
