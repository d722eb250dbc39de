/*
 * Hosts the top bar: a left slot for screen-specific content, the step row and two device
 * monitors, of which only one is shown. Its children are built asynchronously once the device
 * registry exists, so attach and detach callbacks bind and unbind the reactions only if the
 * children are already there, and Initialize binds them itself afterwards.
 */
using System;
using Cysharp.Threading.Tasks;
using Models;
using UI.Elements;
using UniMob;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.Geometry.UI
{
	[UxmlElement]
	public partial class TopBar : VisualElement
	{
		private AlignSteps _alignSteps;
		private VisualElement _leftSlot;
		private VisualElement _deviceMonitors;
		private DeviceMonitor _deviceMonitorS;
		private DeviceMonitor _deviceMonitorM;
		private Action _unBindDeviceMonitor;

		private const string USSTopBar = "top-bar";
		private const string USSLeftSlot = "left-slot";
		private const string USSDeviceMonitors = "device-monitors";

		public static TopBar Instance { get; private set; }

		public TopBar()
		{
			// The most recently constructed bar becomes the static instance.
			Instance = this;
			// The bar itself ignores pointer events; its children can still receive them.
			pickingMode = PickingMode.Ignore;
			AddToClassList(USSTopBar);
			RegisterCallback<AttachToPanelEvent>((AttachToPanelEvent _) =>
			{
				_alignSteps?.BindModel();
				BindDeviceMonitor();
			});
			RegisterCallback<DetachFromPanelEvent>((DetachFromPanelEvent _) =>
			{
				_alignSteps?.UnBindModel();
				UnBindDeviceMonitor();
			});


			Initialize();
		}

		/// <summary> VisualElement, который на TopBar окажется слева. Фактический компонент уже задается в TopBar. Это слот для него</summary>
		public async UniTaskVoid SetLeftSlot(VisualElement element)
		{
			if (_leftSlot == null)
				await UniTask.WaitUntil(() => _leftSlot != null);

			// Existing content fades out for 150 ms before being cleared; a null element clears
			// the slot without fading back in.
			if (_leftSlot.childCount > 0)
			{
				_leftSlot.style.opacity = 0;
				await UniTask.Delay(150);
				_leftSlot.Clear();
			}

			if (element == null)
				return;

			_leftSlot.Add(element);
			await UniTask.Delay(150);
			_leftSlot.style.opacity = 1;
		}

		private async UniTaskVoid Initialize()
		{
			if (Devices.Instance == null) await UniTask.WaitUntil(() => Devices.Instance != null);
			// Waits one more frame after the device registry appears before building children.
			await UniTask.NextFrame();
			_leftSlot = new VisualElement();
			_leftSlot.AddToClassList(USSLeftSlot);
			
			_alignSteps = new AlignSteps();
			_alignSteps.BindModel();

			_deviceMonitors = new VisualElement();
			_deviceMonitors.styleSheets.Add(Resources.Load<StyleSheet>("DeviceMonitor"));
			_deviceMonitors.AddToClassList(USSDeviceMonitors);
			_deviceMonitors.style.justifyContent = Justify.FlexEnd;
			_deviceMonitorS = new DeviceMonitor(DeviceStatus.OK, "S", Devices.Instance.VLS, showBedDialog: false);
			_deviceMonitorM = new DeviceMonitor(DeviceStatus.OK, "M", Devices.Instance.VLM, showBedDialog: false);
			_deviceMonitors.Add(_deviceMonitorS);
			_deviceMonitors.Add(_deviceMonitorM);

			Add(_leftSlot);
			Add(_alignSteps);
			Add(_deviceMonitors);
			BindDeviceMonitor();
		}

		/// <summary>
		/// Does nothing until Initialize has built the monitors; Initialize binds them itself.
		/// </summary>
		private void BindDeviceMonitor()
		{
			if (_deviceMonitorS == null)
				return;

			// Unbinding first avoids two reactions; the new one follows both connection flags for
			// the devices' lifetime.
			UnBindDeviceMonitor();
			var devices = Devices.Instance;
			_unBindDeviceMonitor = Atom.Reaction(
				devices.Lifetime,
				() => (devices.VLS.IsConnected, devices.VLM.IsConnected),
				OnDevicesConnectionChanged,
				null,
				true).Deactivate;
		}

		private void UnBindDeviceMonitor()
		{
			_unBindDeviceMonitor?.Invoke();
			_unBindDeviceMonitor = null;
		}

		private void UpdateVisibleDeviceMonitor()
		{
			var showS = ShouldShowSDeviceMonitor();
			_deviceMonitorS.style.display = showS ? DisplayStyle.Flex : DisplayStyle.None;
			_deviceMonitorM.style.display = showS ? DisplayStyle.None : DisplayStyle.Flex;
		}

		private static bool ShouldShowSDeviceMonitor()
		{
			// A lone connected device decides which monitor shows; with both or neither connected,
			// S shows only when it is the current device.
			if (Devices.Instance.VLS.IsConnected && !Devices.Instance.VLM.IsConnected)
				return true;

			if (Devices.Instance.VLM.IsConnected && !Devices.Instance.VLS.IsConnected)
				return false;

			return Devices.Instance.CurrentDevice == Devices.Instance.VLS;
		}

		/// <summary>
		/// The flags are ignored; visibility is recomputed from the devices.
		/// </summary>
		private void OnDevicesConnectionChanged((bool S, bool M) connection) => UpdateVisibleDeviceMonitor();
	}
}
