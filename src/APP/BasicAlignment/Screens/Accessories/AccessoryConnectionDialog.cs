/*
 * A UI Toolkit dialog that lists accessory devices from a connection source, lets the user connect
 * one and then closes, either plainly or by continuing on. Attaching to a panel subscribes to the
 * source's Disconnected event, lists the devices that are already connected, and starts a scan
 * whose results become one button entry per id. Clicking an entry starts an async connect or
 * disconnect, which stops the scan and sets a busy flag that blocks further clicks and Continue.
 * Closing, whether by a button or by detaching, sets a closed flag that every async continuation
 * checks, and Cleanup cancels the pending connect, unsubscribes and disposes the source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Libraries;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.Accessories
{
    /// <summary>
    /// Generic over the device type: it reads ids and names only through the Options delegates and
    /// does all device I/O through Options.Source.
    /// </summary>
    public sealed class AccessoryConnectionDialog<TDevice> : VisualElement
    {
        private const string StyleResource = "AccessoryConnectionDialog";
        private const string USSRoot = "accessory-connection";
        /// <summary>
        /// Added 50 ms after attach and removed at the start of the 360 ms close delay.
        /// </summary>
        private const string USSActive = "accessory-connection--active";
        private const string USSDialog = "accessory-connection__dialog";
        private const string USSContent = "accessory-connection__content";
        private const string USSHeader = "accessory-connection__header";
        private const string USSTitle = "accessory-connection__title";
        private const string USSDescription = "accessory-connection__description";
        private const string USSDevices = "accessory-connection__devices";
        private const string USSDevicesTitle = "accessory-connection__devices-title";
        private const string USSDeviceArea = "accessory-connection__device-area";
        private const string USSSearching = "accessory-connection__searching";
        private const string USSSearchIcon = "accessory-connection__search-icon";
        private const string USSSearchLabel = "accessory-connection__search-label";
        private const string USSDeviceList = "accessory-connection__device-list";
        private const string USSDevice = "accessory-connection__device";
        /// <summary>
        /// Added 25 ms after each entry's button is created.
        /// </summary>
        private const string USSDeviceVisible = "accessory-connection__device--visible";
        private const string USSDeviceConnected = "accessory-connection__device--connected";
        private const string USSDeviceInfo = "accessory-connection__device-info";
        private const string USSDeviceIcon = "accessory-connection__device-icon";
        private const string USSDeviceText = "accessory-connection__device-text";
        private const string USSDeviceName = "accessory-connection__device-name";
        private const string USSDeviceType = "accessory-connection__device-type";
        private const string USSDeviceState = "accessory-connection__device-state";
        private const string USSActions = "accessory-connection__actions";
        private const string USSClose = "accessory-connection__close";
        private const string USSContinue = "accessory-connection__continue";

        private readonly Options _options;
        private readonly VisualElement _searching;
        private readonly VisualElement _searchIcon;
        private readonly ScrollView _deviceList;
        private readonly ActionButton _continueButton;
        /// <summary>
        /// Keyed by GetId with a case-insensitive comparer, so ids differing only in case share one
        /// entry. Entries are never removed.
        /// </summary>
        private readonly Dictionary<string, DeviceEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The entry the dialog treats as connected; Continue is enabled only while this is set and
        /// no operation is running.
        /// </summary>
        private DeviceEntry _connectedEntry;
        /// <summary>
        /// Token of the in-flight Connect call. Cleanup cancels it, and CompleteOperation clears it
        /// only if it still refers to the same source.
        /// </summary>
        private CancellationTokenSource _operationCancellation;
        private IVisualElementScheduledItem _showAnimation;
        /// <summary>
        /// Stop callback returned by SetLoopAnimationRotation; null means the icon is not rotating.
        /// </summary>
        private Action _stopSearchRotation;
        private bool _isAttached;
        /// <summary>
        /// True from the start of a connect or disconnect until it finishes; it gates clicks,
        /// Continue and scan restarts in HandleDisconnected.
        /// </summary>
        private bool _isBusy;
        private bool _isClosed;
        /// <summary>
        /// Keeps Cleanup, which can run twice (from Close and again from detach), from disposing
        /// the source more than once.
        /// </summary>
        private bool _isSourceDisposed;

        public AccessoryConnectionDialog(Options options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            // Source, GetId and GetName are required. Description may be null because CreateLabel
            // turns it into an empty label, and the callbacks are null-checked when invoked.
            ValidateOptions(options);
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSRoot);

            var localization = Libraries.I18n.Current.accessories;
            var dialog = CreateElement(USSDialog);
            dialog.usageHints = UsageHints.DynamicTransform;
            var content = CreateElement(USSContent);
            var header = CreateElement(USSHeader);
            header.Add(CreateLabel(localization.RequiredTitle, USSTitle));
            header.Add(CreateLabel(options.Description, USSDescription));
            content.Add(header);
            var devices = CreateElement(USSDevices);
            devices.Add(CreateLabel(localization.AvailableDevices, USSDevicesTitle));
            var deviceArea = CreateElement(USSDeviceArea);
            _searching = CreateElement(USSSearching);
            _searchIcon = CreateElement(USSSearchIcon);
            _searching.Add(_searchIcon);
            _searching.Add(CreateLabel(localization.Searching, USSSearchLabel));
            deviceArea.Add(_searching);
            _deviceList = new ScrollView(ScrollViewMode.Vertical)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
            };
            _deviceList.AddToClassList(USSDeviceList);
            // The list stays hidden and the searching indicator shows until the first entry is
            // added.
            _deviceList.style.display = DisplayStyle.None;
            deviceArea.Add(_deviceList);
            devices.Add(deviceArea);
            content.Add(devices);
            dialog.Add(content);

            var actions = CreateElement(USSActions);
            actions.Add(new ActionButton(
                Close,
                string.Empty,
                ActionButton.Color.Transparent,
                true,
                USSClose,
                "plus-icon"));
            // Its enabled state is later set by UpdateContinueButton.
            _continueButton = new ActionButton(
                Continue,
                string.Empty,
                ActionButton.Color.Green,
                false,
                USSContinue,
                "Confirm");
            actions.Add(_continueButton);
            dialog.Add(actions);
            Add(dialog);

            // Subscribing and scanning wait for attachment, and a detach is treated as a close.
            RegisterCallback<AttachToPanelEvent>(OnAttachedToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachedFromPanel);
        }

        /// <summary>
        /// Closes without invoking OnContinue; the close button takes the same path.
        /// </summary>
        public void Close()
        {
            Close(continueToFeature: false);
        }

        private static void ValidateOptions(Options options)
        {
            if (options.Source == null)
            {
                throw new ArgumentNullException(nameof(options.Source));
            }
            if (options.GetId == null)
            {
                throw new ArgumentNullException(nameof(options.GetId));
            }
            if (options.GetName == null)
            {
                throw new ArgumentNullException(nameof(options.GetName));
            }
        }

        private void OnAttachedToPanel(AttachToPanelEvent _)
        {
            // A second attach, or an attach after closing when the source is already disposed,
            // does nothing.
            if (_isAttached || _isClosed)
            {
                return;
            }
            _isAttached = true;
            _options.Source.Disconnected += HandleDisconnected;
            _showAnimation = schedule.Execute(() => AddToClassList(USSActive)).StartingIn(50);
            // Already-connected devices are added as Connected before the scan starts. With
            // several, the last one becomes _connectedEntry.
            foreach (var device in _options.Source.Connected)
            {
                AddOrUpdateDevice(device, DeviceState.Connected);
            }

            StartSearchRotation();
            StartScan().Forget();
        }

        private void OnDetachedFromPanel(DetachFromPanelEvent _)
        {
            // Covers removal by outside code. When Close ran first, OnClosed has already fired and
            // only Cleanup repeats; its steps are guarded.
            if (!_isClosed)
            {
                _isClosed = true;
                _options.OnClosed?.Invoke();
            }
            Cleanup();
        }

        private async UniTaskVoid StartScan()
        {
            if (_isClosed)
            {
                return;
            }
            // The source reports each discovered device through OnFound while this await is
            // pending.
            await _options.Source.StartScan(OnFound);
        }

        private void OnFound(TDevice device)
        {
            if (_isClosed)
            {
                return;
            }
            // Ids that are null or empty are ignored.
            var id = _options.GetId(device);
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            // A known id only gets its Device refreshed, so a repeated scan hit cannot overwrite a
            // Connected or Connecting state.
            if (_entries.TryGetValue(id, out var entry))
            {
                entry.Device = device;
                return;
            }
            // A new id starts as Disconnected if the source remembers a past connection with it;
            // otherwise it starts as New.
            var state = _options.Source.WasConnectedBefore(id)
                ? DeviceState.Disconnected
                : DeviceState.New;
            AddOrUpdateDevice(device, state);
        }

        private void AddOrUpdateDevice(TDevice device, DeviceState state)
        {
            // Existing ids get both device and state replaced, unlike in OnFound. New ids get a
            // button built and appended to the list.
            var id = _options.GetId(device);
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            if (_entries.TryGetValue(id, out var existing))
            {
                existing.Device = device;
                SetState(existing, state);
                SetConnectedEntry(existing, state);
                return;
            }
            // An empty dictionary means this is the first entry. The spinner is swapped for the
            // list, and the swap never reverses because entries are never removed.
            if (_entries.Count == 0)
            {
                StopSearchRotation();
                _searching.style.display = DisplayStyle.None;
                _deviceList.style.display = DisplayStyle.Flex;
            }
            var entry = new DeviceEntry
            {
                Device = device,
                Button = new Button(),
                StateLabel = CreateLabel(string.Empty, USSDeviceState),
            };
            entry.Button.usageHints = UsageHints.DynamicTransform;
            entry.Button.AddToClassList(USSDevice);
            // The lambda captures this entry, so a click acts on it even after its Device is
            // replaced.
            entry.Button.clicked += () => SelectDevice(entry);
            var info = CreateElement(USSDeviceInfo);
            info.Add(CreateImage(_options.DeviceIcon, USSDeviceIcon));
            var text = CreateElement(USSDeviceText);
            text.Add(CreateLabel(_options.GetName(device), USSDeviceName));
            text.Add(CreateLabel(_options.DeviceType, USSDeviceType));
            info.Add(text);
            entry.Button.Add(info);
            entry.Button.Add(entry.StateLabel);
            _entries.Add(id, entry);
            _deviceList.Add(entry.Button);
            SetState(entry, state);
            SetConnectedEntry(entry, state);
            entry.Button.schedule.Execute(() => entry.Button.AddToClassList(USSDeviceVisible)).StartingIn(25);
        }

        private void SelectDevice(DeviceEntry entry)
        {
            // Clicks are ignored during another operation or after closing. A Connected entry
            // toggles to disconnect; any other state connects.
            if (_isBusy || _isClosed)
            {
                return;
            }
            if (entry.State == DeviceState.Connected)
            {
                DisconnectDevice(entry).Forget();
                return;
            }
            ConnectDevice(entry).Forget();
        }

        /// <summary>
        /// Example: A is connected and the user taps B. Scanning stops, A is disconnected and
        /// marked Disconnected, _connectedEntry becomes null, then B shows Connecting and, on
        /// success, Connected with Continue enabled.
        /// </summary>
        private async UniTaskVoid ConnectDevice(DeviceEntry entry)
        {
            _isBusy = true;
            UpdateContinueButton();
            _options.Source.StopScan();
            if (_connectedEntry != null && _connectedEntry != entry)
            {
                var previous = _connectedEntry;
                await _options.Source.Disconnect(previous.Device);
                SetState(previous, DeviceState.Disconnected);
                _connectedEntry = null;
                UpdateContinueButton();
            }
            // The previous device's disconnect may have outlasted the dialog; in that case no new
            // connect is started.
            if (_isClosed)
            {
                return;
            }
            SetState(entry, DeviceState.Connecting);
            // A local reference is kept because Cleanup may null or replace the field while
            // Connect is awaited; the check below must test this operation's token.
            var cancellation = new CancellationTokenSource();
            _operationCancellation = cancellation;
            var connected = await _options.Source.Connect(entry.Device, cancellation.Token);
            // On a close or cancellation during Connect, the device is disconnected whatever the
            // result, so closing does not leave it connected.
            if (cancellation.IsCancellationRequested || _isClosed)
            {
                await _options.Source.Disconnect(entry.Device);
                CompleteOperation(cancellation);
                return;
            }
            if (connected)
            {
                _connectedEntry = entry;
                SetState(entry, DeviceState.Connected);
            }
            else
            {
                // A failed attempt reverts to the same New or Disconnected rule that OnFound uses.
                SetState(entry, _options.Source.WasConnectedBefore(_options.GetId(entry.Device))
                    ? DeviceState.Disconnected
                    : DeviceState.New);
            }
            // Busy is cleared before UpdateContinueButton so Continue reflects the new connection.
            // Scanning resumes only after a failure; a success leaves it stopped.
            CompleteOperation(cancellation);
            UpdateContinueButton();
            if (!connected)
            {
                StartScan().Forget();
            }
        }

        /// <summary>
        /// Follows the same busy and stop-scan pattern as ConnectDevice, then clears the connected
        /// entry and restarts the scan.
        /// </summary>
        private async UniTaskVoid DisconnectDevice(DeviceEntry entry)
        {
            _isBusy = true;
            UpdateContinueButton();
            _options.Source.StopScan();
            await _options.Source.Disconnect(entry.Device);
            if (_isClosed)
            {
                return;
            }
            SetState(entry, DeviceState.Disconnected);
            if (_connectedEntry == entry)
            {
                _connectedEntry = null;
            }
            _isBusy = false;
            UpdateContinueButton();
            StartScan().Forget();
        }

        /// <summary>
        /// Raised by the source when a device drops outside the dialog's own actions. Ids without
        /// an entry are ignored.
        /// </summary>
        private void HandleDisconnected(TDevice device)
        {
            if (_isClosed)
            {
                return;
            }
            var id = _options.GetId(device);
            if (!_entries.TryGetValue(id, out var entry))
            {
                return;
            }
            entry.Device = device;
            SetState(entry, DeviceState.Disconnected);
            if (_connectedEntry == entry)
            {
                _connectedEntry = null;
            }
            UpdateContinueButton();
            // During a connect or disconnect the scan is left alone, because those methods stop
            // and restart it themselves.
            if (!_isBusy)
            {
                StartScan().Forget();
            }
        }

        /// <summary>
        /// Label texts are read from I18n.Current on each call, so they use the language that is
        /// current when the state changes.
        /// </summary>
        private void SetState(DeviceEntry entry, DeviceState state)
        {
            entry.State = state;
            entry.Button.EnableInClassList(USSDeviceConnected, state == DeviceState.Connected);
            entry.StateLabel.text = state switch
            {
                DeviceState.New => Libraries.I18n.Current.accessories.NewDevice,
                DeviceState.Disconnected => Libraries.I18n.Current.accessories.Disconnected,
                DeviceState.Connecting => Libraries.I18n.Current.accessories.Connecting,
                DeviceState.Connected => Libraries.I18n.Current.accessories.Connected,
                _ => string.Empty
            };
        }

        private void SetConnectedEntry(DeviceEntry entry, DeviceState state)
        {
            // Only Connected sets the connected entry; callers clear it themselves when a device
            // leaves that state.
            if (state != DeviceState.Connected)
            {
                return;
            }
            _connectedEntry = entry;
            UpdateContinueButton();
        }

        private void Continue()
        {
            // This check repeats the button's enabled state, so Continue does nothing without a
            // connected device or during an operation.
            if (_connectedEntry == null || _isBusy || _isClosed)
            {
                return;
            }
            Close(continueToFeature: true);
        }

        private void Close(bool continueToFeature)
        {
            if (_isClosed)
            {
                return;
            }
            // The flag is set first so pending async continuations and the detach handler see the
            // dialog as closed. OnClosed fires before the fade, and OnContinue only after removal.
            _isClosed = true;
            Cleanup();
            _options.OnClosed?.Invoke();
            CloseAnimated(continueToFeature).Forget();
        }

        private async UniTaskVoid CloseAnimated(bool continueToFeature)
        {
            RemoveFromClassList(USSActive);
            // The 360 ms wait gives the fade time to run after the active class is removed.
            // RemoveFromHierarchy then triggers OnDetachedFromPanel, which does not repeat
            // OnClosed.
            await UniTask.Delay(360);
            RemoveFromHierarchy();
            if (continueToFeature)
            {
                _options.OnContinue?.Invoke();
            }
        }

        private void Cleanup()
        {
            _showAnimation?.Pause();
            _showAnimation = null;
            StopSearchRotation();
            // Cancelling makes a pending ConnectDevice take its disconnect path once its Connect
            // await returns.
            _operationCancellation?.Cancel();
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            if (_isAttached)
            {
                _isAttached = false;
                _options.Source.Disconnected -= HandleDisconnected;
            }
            if (_isSourceDisposed)
            {
                return;
            }
            _isSourceDisposed = true;
            _options.Source.Dispose();
        }

        private void CompleteOperation(CancellationTokenSource cancellation)
        {
            // The field is cleared only when it still holds this source, so a newer operation's
            // token is not dropped. Busy is cleared in every case.
            if (_operationCancellation == cancellation)
            {
                _operationCancellation = null;
            }
            cancellation.Dispose();
            _isBusy = false;
        }

        private void UpdateContinueButton()
        {
            // Example: a device is connected but a disconnect is pending, so busy is true and
            // Continue stays disabled until it completes.
            _continueButton.Enabled = _connectedEntry != null && !_isBusy;
        }

        private void StartSearchRotation()
        {
            // The guard keeps repeated calls from stacking rotations whose stop callbacks would be
            // lost.
            if (_stopSearchRotation == null)
            {
                _stopSearchRotation = _searchIcon.SetLoopAnimationRotation(true);
            }
        }

        private void StopSearchRotation()
        {
            _stopSearchRotation?.Invoke();
            _stopSearchRotation = null;
        }

        private static VisualElement CreateElement(string className)
        {
            var element = new VisualElement();
            element.AddToClassList(className);
            return element;
        }

        private static Label CreateLabel(string text, string className)
        {
            // Null text becomes an empty label.
            var label = new Label(text ?? string.Empty);
            label.AddToClassList(className);
            return label;
        }

        private static Image CreateImage(Texture2D texture, string className)
        {
            var image = new Image
            {
                image = texture,
                scaleMode = ScaleMode.ScaleToFit,
                pickingMode = PickingMode.Ignore
            };
            image.AddToClassList(className);
            return image;
        }

        private enum DeviceState
        {
            /// <summary>
            /// New means the source has no record of a past connection with this id; Disconnected
            /// means it has one.
            /// </summary>
            New,
            Disconnected,
            Connecting,
            Connected
        }

        /// <summary>
        /// One entry exists per id. Device is replaced when scans or events report the id again, so
        /// connect and disconnect use the latest instance.
        /// </summary>
        private sealed class DeviceEntry
        {
            public TDevice Device;
            public Button Button;
            public Label StateLabel;
            public DeviceState State;
        }

        public sealed class Options
        {
            public IAccessoryConnectionSource<TDevice> Source;
            public string Description;
            public string DeviceType;
            public Texture2D DeviceIcon;
            public Func<TDevice, string> GetId;
            public Func<TDevice, string> GetName;
            public Action OnContinue;
            public Action OnClosed;
        }
    }
}
