/*
 * Runs the home screen that connects the measuring units over Bluetooth before an alignment.
 * EnterState hides the top and side bars and builds a HomeUI wired to this class's handlers. It
 * then either reports success at once or initializes Bluetooth and starts a scan whose results
 * fill HomeUI's device list. Picking devices calls OnConnect, which connects, saves the addresses
 * and activates licenses; the new, continue and demo paths all end in NextScreen. ExitState undoes
 * EnterState's hiding and removes the HomeUI.
 */
using System;
using API.Bluetooth;
using API.DeviceService;
using APP.BasicAlignment.Screens.Setup.BaseBoundSwitch;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Models;
using UI;
using UI.Elements;
using UI.Widgets.TopBar;
using UnityEngine;
using UnityEngine.UIElements;
using Views.MeasuringStandView;
using Failure = Libraries.Failure;
using LicenseService = API.LicenseService;
using VLResult = Libraries.VLResult<bool, Libraries.Failure>;

namespace APP.BasicAlignment.Screens.Home
{
	public class HomeScreen : Screen
	{
		/// <summary>
		/// Returns false so the base Screen skips its default device polling; connection state here
		/// is read from UnitBleService.
		/// </summary>
		protected override bool UseDefaultDevicePolling => false;

		[SerializeField] private UIDocument _uiDocument;

		/// <summary>
		/// Objects switched off on each entry and switched back on in ExitState.
		/// </summary>
		[SerializeField] private GameObject[] _disableOnEnter;

		private UniMobModelMB[] _models;

		private VideoPreview _videoPreview;
		private HomeUI _homeUI;

		private TopBar _topBar;
		private SideBar _sideBar;

		private void Awake()
		{
			this._videoPreview = GetComponent<VideoPreview>();
		}

		public override async UniTask EnterState()
		{
			if (this._videoPreview)
			{
				this._videoPreview.Prepare();
			}

			if (this._models == null)
			{
				// Cached on the first entry. ChangeMode below iterates this array, so it must be
				// set first.
				this._models = Bootstrap.Instance.Models;
			}

			ChangeMode(ModelMode.Normal);

			// The bars are looked up once in the document and then reused by HideDefaultUI and
			// ShowDefaultUI.
			if (this._topBar == null || this._sideBar == null)
			{
				this._topBar = this._uiDocument.rootVisualElement.Q<TopBar>();
				this._sideBar = this._uiDocument.rootVisualElement.Q<SideBar>();
			}

			HideDefaultUI();

			this._homeUI = new HomeUI(HomeUI.ConnectionType.Manual,
				OnConnect,
				ChangeMode,
				NewAlignment,
				ContinueAlignment,
				DemoAlignment,
				MainMenu,
				() => RestartConnection().Forget(),
				Settings.Instance.LastAlignmentDate.HasValue
					? (int)Libraries.LocalTime.ToUnixTimeSeconds(Settings.Instance.LastAlignmentDate.Value)
					: 0);

			this._uiDocument.rootVisualElement.Add(this._homeUI);

			if (!Licenses.Instance.IsUserAgreementAccepted())
			{
				this._uiDocument.rootVisualElement.Add(new UserAgreement());
			}

			await UniTask.NextFrame();

			Devices.Instance.RenewCancellationSource();
			Measurement.Instance.Reset();
			foreach (var obj in this._disableOnEnter)
			{
				obj.SetActive(false);
			}
			// Fire-and-forget: the measuring stand view is hidden 300 ms later without awaiting,
			// and ExitState turns it back on.
			UniTask.Delay(300).ContinueWith(() => MeasuringStandView.FindInstance().gameObject.SetActive(false));
			await base.EnterState();


			if (IsReady)
			{
				this._homeUI.SetStatus(HomeUI.Status.SUCCESS);
			}
			else
			{
				Devices.Instance.StopManualMode();
				Devices.Instance.ClearUnitsMainInfo();
				// Shows the error status with the init failure's message, or with the generic
				// failed text when the service still reports not initialized.
				if ((await InitializeConnection()).TryError(out var bleError) || !UseUnits)
				{
					this._homeUI.SetStatus(HomeUI.Status.ERROR, bleError?.Message ?? I18n.Current.home.messages.Failed);
				}
				else
				{
					StartScan().Forget();
				}
			}
		}

		/// <summary>
		/// This async void handler is called by HomeUI. _homeUI may be null by the time the connect
		/// completes if the screen was exited, hence the null-conditional.
		/// </summary>
		private async void OnConnect(string vlsAddress, string vlmAddress)
		{
			StopScan();
			var connectResult = await Devices.Instance.ConnectToExistingDevices(vlsAddress, vlmAddress, UseUnits);
			this._homeUI?.SetStatus(connectResult ? HomeUI.Status.SUCCESS : HomeUI.Status.ERROR);
			if (IsReady)
			{
				// Stored as (vlm, vls), the reverse of the parameter order.
				Settings.Instance.SavedAddresses = (vlmAddress, vlsAddress);
				var devices = Devices.Instance;
				// The primary license result is picked and discarded; the key activation and the
				// heads toggle run regardless.
				LicenseService.Instance.ActivatePrimaryLicense(devices.VLM.FirmwareVersion, devices.VLS.FirmwareVersion).TryPick(out _, out _);
				LicenseService.Instance.ActivateKey(null);

				if (LicenseService.Instance.CurrentLicenseType == API.LicenseType.Advanced)
					global::Views.HeadsView.Instance.EnableAdvancedHeads();
				else 
					global::Views.HeadsView.Instance.DisableAdvancedHeads();
			}
		}

		private void NewAlignment()
		{
			foreach (var model in this._models)
			{
				model.ClearAndReload();
			}

			Settings.Instance.SetNewAlignmentDate();
			NextScreen();
		}

		private async void ContinueAlignment()
		{
			Settings.Instance.SetNewAlignmentDate();
			// Waits for any running alignment context transition to end before moving to setup.
			if (AlignmentCtx.IsTransition)
			{
				await UniTask.WaitUntil(() => !AlignmentCtx.IsTransition);
			}

			NextScreen();
		}

		private void ReportAlignment()
		{
			WebApp.Instance.ShowReport();
		}

		private void DemoAlignment()
		{
			DemoAlignmentAsync().Forget();
		}

		private async UniTaskVoid DemoAlignmentAsync()
		{
			StopScan();

			// Cancels any pending connection attempt and disconnects before switching the device
			// layer to demo mode and running its startup commands.
			Devices.Instance.CancelConnectionSource?.Cancel();
			await API.DeviceService.DevicesService.Disconnect(true);

			Devices.Instance.StartDemoMode();
			await Devices.Instance.RunStartupCommands();

			NextScreen();
		}

		private void MainMenu()
		{
			StopScan();
			this._homeUI.SetStatus(HomeUI.Status.ERROR, I18n.Current.home.messages.Failed);
		}

		public void ChangeMode(ModelMode mode)
		{
			foreach (var model in this._models)
			{
				model.SetModelMode(mode);
				// Only Normal mode reloads models that implement IReloadable; other modes only set
				// the mode.
				if (mode == ModelMode.Normal && model is IReloadable reloadable)
				{
					reloadable.Reload();
				}
			}

			// The license service's demo flag follows the mode and is true only for Demo.
			LicenseService.Instance.SetDemo(mode == ModelMode.Demo);
		}


		public override async void ExitState()
		{
			foreach (var obj in this._disableOnEnter)
			{
				obj?.SetActive(true);
			}

			MeasuringStandView.FindInstance()?.gameObject?.SetActive(true);
			
			ShowDefaultUI();
			// Captures the current HomeUI because Hide is awaited. If EnterState stores a new
			// HomeUI meanwhile, the field keeps pointing at the new one.
			var homeUI = this._homeUI;
			await homeUI.Hide();
			homeUI.RemoveFromHierarchy();
			if (this._homeUI == homeUI)
			{
				this._homeUI = null;
			}
		}

		private void ShowDefaultUI()
		{
			this._topBar.style.display = this._sideBar.style.display = DisplayStyle.Flex;
		}

		private void HideDefaultUI()
		{
			this._topBar.style.display = this._sideBar.style.display = DisplayStyle.None;
		}

		private async UniTask RestartConnection()
		{
			Failure bleError = null;
			// When Bluetooth isn't initialized yet, this tries to initialize it first. UseUnits is
			// read again below, so a failed or non-initializing call ends in the error status.
			if (!UseUnits)
			{
				if ((await InitializeConnection()).TryError(out var error))
				{
					bleError = error;
				}
			}

			if (!UseUnits || bleError != null)
			{
				this._homeUI.SetStatus(HomeUI.Status.ERROR, bleError?.Message ?? I18n.Current.home.messages.Failed);
				return;
			}

			// With units available, it refreshes the license, drops existing connections, shows
			// scanning and starts a fresh scan.
			LicenseService.Instance.RefreshLicense();
			await API.DeviceService.DevicesService.Disconnect(true);
			this._homeUI.SetStatus(HomeUI.Status.SCANNING);

			Devices.Instance.StopManualMode();
			Devices.Instance.ClearUnitsMainInfo();
			StartScan().Forget();
		}

		private bool IsReady => UnitBleService.Instance.IsReady;
		private bool UseUnits => UnitBleService.Instance.IsInitialized;

		/// <summary>
		/// Converts the result of UnitBleService.Initialize into a VLResult holding either its ok
		/// value or its error cast to Failure.
		/// </summary>
		private async UniTask<VLResult> InitializeConnection()
		{
			if (!(await UnitBleService.Instance.Initialize(default)).TryPick(out var ok, out var error))
				return (Failure)error;
			return ok;
		}

		private async UniTask StartScan()
		{
			await UnitBleService.Instance.Scan(result =>
			{
				// Each scan hit is added to HomeUI as VLS or VLM by its role; the peripheral id is
				// assumed present.
				this._homeUI?.AddDevice(result.Role == UnitRole.Vls ? VlDeviceType.Vls : VlDeviceType.Vlm, result.PeripheralId!.Value);
			}, default);
		}

		private void StopScan()
		{
			UnitBleService.Instance.StopScan();
		}

		/// <summary>
		/// Starts the video preview if one is attached, then switches to the setup screen.
		/// </summary>
		private void NextScreen()
		{
			if (this._videoPreview)
			{
				this._videoPreview.Play();
			}

			ScreenManager.Instance.SwitchSetupScreen();
		}
	}
}
