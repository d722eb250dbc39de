/*
 * Keeps a single state machine for alignment screens: it holds the current screen, and SwitchState
 * calls Exit on it and then Enter on the next one. Update forwards UpdateState every frame, and
 * screens publish their sidebar buttons and current step through its events. A pinned sidebar
 * replaces what screens push and also lets a switch go ahead while another transition is still
 * running.
 */
using System;
using APP.BasicAlignment.Express;
using Cysharp.Threading.Tasks;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens
{
    public class ScreenManager : MonoBehaviour
    {
        public static ScreenManager Instance { get; private set; }
        public Action<ActionButton[]> SideBarChanged;
        public Action<AlignmentSteps> CurrentStepNotifier;
        public Action OnSwitchToInitialScreen;
        [field: SerializeField] public UIDocument UIDocument { get; private set; }
        public VisualElement ScreenContentUI { get; private set; }
        
        public Notifications Notifications { get; private set; }

        [SerializeField] private Screen initialState;
        [SerializeField] private Screen _currentState;
        [field: SerializeField] public Screen SetupScreen { get; set; }

        private Screen _nextState;
        public Screen CurrentState => _currentState;
        public Screen NextState => _nextState;
        public bool IsTransition { get; private set;}
        public bool IsSidebarPinned => _pinnedSidebarButtons != null;

        private ActionButton[] _pinnedSidebarButtons;
        
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
            }

            // The content container and notification element are read from the UI document once,
            // in Awake.
            ScreenContentUI = UIDocument.rootVisualElement.Q("screen-content");
            Notifications = UIDocument.rootVisualElement.Q<Notifications>();
        }
        
        /// <summary>
        /// Sets the initial screen directly, without Exit on any previous one or the transition
        /// guard.
        /// </summary>
        public async void EnterInitialState()
        {
            _nextState = null;
            _currentState = initialState;
            await _currentState.Enter();
        }
        
        private void Update()
        {
            _currentState?.UpdateState();
        }

        private void OnDestroy()
        {
            _currentState.Exit();
        }
        
        public async UniTask SwitchState(Screen state)
        {
            // Switching to the screen already shown does nothing.
            if (_currentState == state) return;
            
            // For 1200 ms after a switch starts, further switches are dropped unless the sidebar
            // is pinned.
            if (IsTransition && !IsSidebarPinned) return;
            IsTransition = true;

            // _nextState is set before Exit so ExitState can read NextState to decide what to keep
            // visible.
            _nextState = state;
            _currentState.Exit();
            _currentState = _nextState;
            await UniTask.NextFrame();
             // Enter is started without awaiting, one frame after Exit; IsTransition is cleared
             // 1200 ms later whether or not Enter has finished.
             _currentState.Enter().Forget();

             await UniTask.Delay(1200);
             IsTransition = false;
        }
        
        public void SwitchSetupScreen()
        {
            SwitchState(SetupScreen).Forget();
        }

        public void SwitchInitialScreen()
        {
            SwitchState(initialState).Forget();
            // Raised right after the switch is requested, even when the guard above drops it.
            OnSwitchToInitialScreen?.Invoke();
        }

        public void PinSidebar(ActionButton[] buttons)
        {
            // Null becomes an empty array so IsSidebarPinned stays true and the sidebar is
            // cleared.
            _pinnedSidebarButtons = buttons ?? Array.Empty<ActionButton>();
            SideBarChanged?.Invoke(_pinnedSidebarButtons);
        }

        public void UnpinSidebar(bool clearButtons = false)
        {
            // Unpinning does not re-send the current screen's buttons; with clearButtons the
            // sidebar is emptied instead.
            _pinnedSidebarButtons = null;
            if (clearButtons)
                SideBarChanged?.Invoke(Array.Empty<ActionButton>());
        }

        
    }
}
