/*
 * Unity component that owns one SettingsModal and shows or hides it by attaching it to and
 * detaching it from the UIDocument root. Initialize must run before the other methods, since it
 * sets the static Instance, the root and the modal, and hands CloseSettings to the modal as its
 * close callback. ToggleSettings picks open or close by whether the root currently contains the
 * modal.
 */
using System;
using Cysharp.Threading.Tasks;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Widgets.SettingsModal
{
    public sealed class SettingsModalController : UIController
    {
        [SerializeField] private UIDocument ui;

        private VisualElement _root;
        private SettingsModal _settings;
        private bool isTransitioning = false;
        public static SettingsModalController Instance { get; private set; }

        public override void Initialize()
        {
            Instance = this;
            
            _root = ui.rootVisualElement;
            _settings = new SettingsModal(CloseSettings);
        }

        public async void CloseSettings()
        {
            await _settings.FadeOut();
            _root.Remove(_settings);
        }

        public async UniTaskVoid OpenSettings()
        {
            _root.Add(_settings);
            await UniTask.Delay(15); // Modal should be added
            _settings.FadeIn();
        }

        public async UniTask ToggleSettings()
        {
            // The flag blocks a second toggle until the fixed wait matching the fade has passed,
            // since Open and Close are started without being awaited.
            if (isTransitioning) return;

            isTransitioning = true;
            
            if (_root.Contains(_settings))
            {
                CloseSettings();
                await UniTask.Delay(570);
            }
            else
            {
                OpenSettings();
                await UniTask.Delay(15);
            }

            isTransitioning = false;
        }
    }
}
