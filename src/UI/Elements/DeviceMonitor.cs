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
        /// Key passed to Resources.Load by containers such as DeviceMonitors, so it must stay equal
        /// to the stylesheet's resource name.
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

        private Action _unBind;

        /// <summary>
        /// Parameterless constructor needed for UxmlElement; it builds a preview bound to a
        /// throwaway Vls device created with a default Lifetime.
        /// </summary>
        public DeviceMonitor() : this(DeviceStatus.OK, "S", new Device(default(Lifetime), VlDeviceType.Vls), true)
        {
        }

        /// <summary>
        /// Runs the cleanup stored in _unBind; calling it while _unBind is unset throws
        /// NullReferenceException.
        /// </summary>
        public void UnBindModel()
        {
            _unBind();
        }

        private string GetStatusIconClass(DeviceStatus status)
        {
            // Unknown statuses throw here, unlike ExtendedDeviceMonitor, which falls back to the
            // OK class.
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
