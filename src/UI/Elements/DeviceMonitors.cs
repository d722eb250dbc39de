/*
 * Lays out two DeviceMonitor elements under one root: "S" for Devices.Instance.VLS and "M" for
 * Devices.Instance.VLM.
 */
using Models;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class DeviceMonitors : VisualElement
    {
        private const string USSRoot = "device-monitors";

        public DeviceMonitors()
        {
            // The sheet is loaded once here, so each child is built with preloadStyles false.
            styleSheets.Add(Resources.Load<StyleSheet>(DeviceMonitor.StyleResource));
            AddToClassList(USSRoot);
            Add(new DeviceMonitor(DeviceStatus.OK, "S", Devices.Instance.VLS, false));
            Add(new DeviceMonitor(DeviceStatus.OK, "M", Devices.Instance.VLM, false));
        }
    }
}
