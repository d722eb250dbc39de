/*
 * Builds the settings overlay: a full-size container holding a two-column modal. The right column
 * has a vibration level counter, a dev log toggle and the version, and the left column has the
 * Bluetooth device list and the user manual button. Whether the modal is shown depends only on the
 * active modifier class on the container; FadeIn adds it after a short delay, and FadeOut removes
 * it and waits out the fade. Pointer presses on the backdrop or on the modal's own background call
 * onClose, and a reaction on UseDevLog attaches or detaches a DevLog overlay next to the modal.
 */
using System;
using Cysharp.Threading.Tasks;
using Libraries;
using Models;
using UI.Elements;
using UniMob;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Widgets.SettingsModal
{
    public sealed class SettingsModal : VisualElement
    {
        private const string StyleResource = "SettingsModal";

        private const string USSModalContainer = "settings-modal-container";

        private const string USSModal = "settings-modal";
        private const string USSModalActive = "settings-modal-container--active";

        private const string USSLeftBlock = "settings-modal__left-block";
        private const string USSRightBlock = "settings-modal__right-block";

        public const string USSSetting = "settings-modal-setting";
        public const string USSSettingCaption = "settings-modal-setting__caption";

        private const string USSVibrationLevel = "settings-modal__vibration-level";
        
        private const string USSSeparator = "settings-modal__separator";

        /// <summary>
        /// Whether the settings menu is shown
        /// </summary>
        private bool IsActive => ClassListContains(USSModalActive);

        /// <summary>
        /// The parameterless form only logs when a close is requested; nothing is hidden.
        /// </summary>
        public SettingsModal() : this(() => { 
            Debug.Log("(Settings Modal) You need to handle close"); 
        }) { }

        public SettingsModal(Action onClose)
        {
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSModalContainer);
            
            var settingsModal = VisualElementTools.CreateElement(USSModal, USSModal);
            settingsModal.usageHints = UsageHints.DynamicTransform;
            Add(settingsModal);
            
            var leftBlock = VisualElementTools.CreateElement("settings-modal__left", USSLeftBlock);
            settingsModal.Add(leftBlock);
            
            var rightBlock = VisualElementTools.CreateElement("settings-modal__right", USSRightBlock);
            settingsModal.Add(rightBlock);

            var rightUpperBlock = VisualElementTools.CreateElement(USSSetting);
            rightUpperBlock.style.flexGrow = 1;
            
            var version = new VersionSetting(Application.version ?? "");
            
            var vibrationLevel = new VisualElement();
            var vibrationLevelLbl = new Label(I18n.Current.measurement.VibrationLevelLbl);
            vibrationLevelLbl.AddToClassList(USSSettingCaption);
            
            vibrationLevel.AddToClassList(USSSetting);
            vibrationLevel.AddToClassList(USSVibrationLevel);
            vibrationLevel.Add(vibrationLevelLbl);
            // The callback drops levels below 1 before the uint cast, so a negative value can't
            // wrap into a huge filter level; the counter is seeded with the current
            // VibrationFilterLevel.
            vibrationLevel.Add(new Counter(level => {
                if (level < 1)
                    return;
                
                Settings.Instance.VibrationFilterLevel = (uint)level;
            }, (int)Settings.Instance.VibrationFilterLevel, 1, 10, 1,
                iconPath: "wave-icon",
                style: "Counter"));
            
            rightUpperBlock.Add(new ToggleSetting(
                I18n.Current.settings.DevLogSwitchLbl,
                lifetimeModel: Settings.Instance.Lifetime,
                getter: () =>
                {
                    return Settings.Instance.UseDevLog;
                },
                setter: (value) =>
                {
                    Settings.Instance.UseDevLog = value;
                }));
            rightUpperBlock.Add(CreateSeparator());
            rightUpperBlock.Add(version);

            rightBlock.Add(vibrationLevel);
            rightBlock.Add(rightUpperBlock);

            var leftBottomBlock = VisualElementTools.CreateElement(USSSetting);
            
            var bluetoothSetting = new BluetoothSetting();
            var userManualBtn = new UserManual.Btn(null);
            
            leftBottomBlock.Add(bluetoothSetting);
            leftBottomBlock.Add(userManualBtn);
            
            leftBlock.Add(leftBottomBlock);
            
            // Created once on first enable and reused afterwards. It is attached to this modal's
            // parent, so it stays visible while the modal is closed. If parent is null when
            // UseDevLog becomes true (the modal is closed when Home reloads the saved settings),
            // the log is added once the modal is next attached to a panel.
            VisualElement devLog = null;
            void AddDevLogOnAttach(AttachToPanelEvent evt)
            {
                // Unregisters itself first so it runs for one attach only, and checks UseDevLog
                // again because the setting may have been turned off before the modal was
                // attached.
                UnregisterCallback<AttachToPanelEvent>(AddDevLogOnAttach);
                if (Settings.Instance.UseDevLog && devLog != null)
                    parent?.Add(devLog);
            }
            Atom.Reaction(
                Settings.Instance.Lifetime, 
                () => Settings.Instance.UseDevLog, 
                UseDevLog =>
            {
                // Reuses the same DevLog on every enable, so the static DevLog.Instance and its
                // Handles keep pointing at this one overlay.
                if (UseDevLog)
                {
                    devLog ??= new DevLog();
                    if (parent != null)
                        parent.Add(devLog);
                    else
                        RegisterCallback<AttachToPanelEvent>(AddDevLogOnAttach);
                }
                else
                    devLog?.RemoveFromHierarchy();
            }
            );
            
            // Handle events
            RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only presses whose target is the backdrop itself close the modal; presses on
                // child controls have other targets and are ignored here.
                if (evt.target == this)
                    CloseIfActive();
            });
            settingsModal.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.target == settingsModal)
                    CloseIfActive();
            });
            
            void CloseIfActive()
            {
                // Skips the callback once the active class is gone, for example during a fade-out,
                // so repeated presses don't request a second close.
                if (!IsActive) return;

                onClose();
            }
        }

        public static VisualElement CreateSeparator()
        {
            return VisualElementTools.CreateElement(USSSeparator);
        }

        public void FadeIn()
        {
            // Returns at once if already active. Otherwise the class is added 50 ms later through
            // the element scheduler, so the modal is first drawn in its inactive style and the
            // switch to the active style comes as a separate change.
            if (IsActive) return;

            schedule.Execute(() =>
            {
                AddToClassList(USSModalActive);
            }).StartingIn(50);
        }

        public async UniTask FadeOut()
        {
            // The 570 ms wait lets the fade run before the caller detaches the modal;
            // SettingsModalController.ToggleSettings uses the same figure.
            if (!IsActive) return;

            RemoveFromClassList(USSModalActive);
            await UniTask.Delay(570);
        }
    }
}
