/*
 * Shows two device lists, one per device type, with home and continue buttons, and tracks the
 * address picked in each list. Selection callbacks from the lists update that state and then
 * recompute whether continue is enabled. That rule depends on the selection mode: one device in
 * single mode, both in two-device mode. Continue passes both addresses to the caller, with null
 * for a side where nothing was picked.
 */
using System;
using API.DeviceService;
using Libraries.TelmeZaAlgorithms;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
	[UxmlElement]
	public partial class SelectionDevices : VisualElement
	{
		private const string USSSelectionDevices = "selection-devices";
		private const string USSList = "selection-devices__list";
		private const string USSSubListS = "selection-devices-sub-list--s";
		
		private ListItem _subListS;
		private ListItem _subListM;
		private FlatButton _connectButton;
		
		private string _selectedDeviceS;
		private string _selectedDeviceM;
		private HomeUI.DeviceSelectionMode _selectionMode;

		/// <summary>
		/// Builds an empty element with no lists or buttons; AddDevice and ClearDevices reach the
		/// lists only through null-conditional calls.
		/// </summary>
		public SelectionDevices()
		{
		}
		
		public SelectionDevices(Action<string, string> onConnect, Action onHome, VisualElement scanningMessage, 
		                       HomeUI.DeviceSelectionMode selectionMode = HomeUI.DeviceSelectionMode.TwoDevices)
		{
			_selectionMode = selectionMode;
			
			pickingMode = PickingMode.Ignore;
			usageHints = UsageHints.GroupTransform;
			AddToClassList(USSSelectionDevices);
			AddToClassList("home__content");
		
			var centerContainer = new VisualElement();

			var deviceLists = new VisualElement();
			deviceLists.styleSheets.Add(Resources.Load<StyleSheet>("ListItem"));
			deviceLists.AddToClassList(USSList);

			// Both lists format shown names with FormatDeviceName and report picks to their own
			// handler, which keeps the two selections separate.
			_subListS = new ListItem("VLS", Libraries.I18n.Current.home.SelectDevice, HandleSelectDeviceS, 
			                        FormatDeviceName);
			_subListS.AddToClassList(USSSubListS);

			_subListM = new ListItem("VLM", Libraries.I18n.Current.home.SelectDevice, HandleSelectDeviceM, 
			                        FormatDeviceName);
			
			// The M list is added first, so it comes before the S list in layout order.
			deviceLists.Add(_subListM);
			deviceLists.Add(_subListS);
			
			var buttons = new VisualElement();
			buttons.AddToClassList("home-button-container-duo");
			
			var homeButton = new FlatButton(new Label(Libraries.I18n.Current.common.sideBarCommon.HomeBtn), 
			                               onHome, true, FlatButton.Color.Blue, 
			                               "home-button-container-duo__small", "buttons/Home");
			
			_connectButton = new FlatButton(
				new Label(Libraries.I18n.Current.common.ContinueBtn),
				() => onConnect(SelectedVlsAddress, SelectedVlmAddress),
                false, FlatButton.Color.Green, "home-button-container-duo__big");
			
			centerContainer.Add(scanningMessage);
			centerContainer.Add(deviceLists);
			
			buttons.Add(homeButton);
			buttons.Add(_connectButton);
			
			Add(centerContainer);
			Add(buttons);
		}

		public void AddDevice(VlDeviceType deviceType, string address, bool recentlyConnected = false)
		{
			// Any device type other than Vls goes to the M list.
			var list = deviceType == VlDeviceType.Vls ? _subListS : _subListM;
			list?.AddItem(address, recentlyConnected);
		}
		
		public void ClearDevices()
		{
			_subListS?.ClearItems();
			_subListM?.ClearItems();
			
			// Selections are reset along with the items, so the continue button is recomputed
			// against empty selections.
			_selectedDeviceS = string.Empty;
			_selectedDeviceM = string.Empty;
			
			UpdateConnectButton();
		}

		private void HandleSelectDeviceS(string address)
		{
			// A null address is stored as empty and counts as deselecting this side.
			_selectedDeviceS = address ?? string.Empty;
			
			// In single device mode, clear M selection when S is selected
			if (_selectionMode == HomeUI.DeviceSelectionMode.SingleDevice && !string.IsNullOrEmpty(_selectedDeviceS))
			{
				_selectedDeviceM = string.Empty;
				_subListM.ClearSelection();
			}
			
			UpdateConnectButton();
		}

		private void HandleSelectDeviceM(string address)
		{
			_selectedDeviceM = address ?? string.Empty;
			
			// In single device mode, clear S selection when M is selected
			if (_selectionMode == HomeUI.DeviceSelectionMode.SingleDevice && !string.IsNullOrEmpty(_selectedDeviceM))
			{
				_selectedDeviceS = string.Empty;
				_subListS.ClearSelection();
			}
			
			UpdateConnectButton();
		}

		private void UpdateConnectButton()
		{
			// Example: in single mode with S picked and M empty, true XOR false enables the
			// button, while having both picked would disable it. The select handlers already clear
			// the other side in that mode. In two-device mode both addresses must be non-empty.
			bool hasS = !string.IsNullOrEmpty(_selectedDeviceS);
			bool hasM = !string.IsNullOrEmpty(_selectedDeviceM);
			
			// In single device mode: enable when exactly one is selected (XOR)
			// In two device mode: enable when both are selected (AND)
			bool shouldEnable = _selectionMode == HomeUI.DeviceSelectionMode.SingleDevice 
				? (hasS ^ hasM)  // XOR: exactly one selected
				: (hasS && hasM); // AND: both selected

			_connectButton.SetEnabled(shouldEnable);
		}
		
		/// <summary>
		/// Turns the empty-string marker for no selection into null for the onConnect callback.
		/// </summary>
		private string SelectedVlsAddress => !string.IsNullOrEmpty(_selectedDeviceS) ? _selectedDeviceS : null;
		private string SelectedVlmAddress => !string.IsNullOrEmpty(_selectedDeviceM) ? _selectedDeviceM : null;
		
		private static string FormatDeviceName(string name) => DevicesService.FormatUnitId(name);
	}
}
