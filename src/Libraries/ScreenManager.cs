/*
 * Drives a UI Toolkit interface built from screen components that are children of the manager's
 * GameObject, each keyed by an enum value. Initialize waits for the document's content area and
 * sidebar, registers every child screen and picks the default. SetActive then exits the current
 * screen, enters the new one, and shows or hides overlays whose screen-type set includes the
 * target. Each screen attaches its ScreenUI to the shared content element on enter and detaches it
 * after a hide delay on exit, while a transition flag blocks further switches for the configured
 * duration.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Libraries
{
    /// <summary>
    /// Manages a collection of screens and controls transitions between them.
    /// </summary>
    public abstract class ScreenManager<TScreenType> : MonoBehaviour where TScreenType : Enum
    {
        /// <summary>
        /// Seconds during which further SetActive calls are ignored after a switch.
        /// </summary>
        [SerializeField]
        private float _transitionDuration = 1f;
        [SerializeField]
        private bool _autoInitialize = true;
        [SerializeField]
        protected UIDocument _uiDocument;

        [SerializeField]
        protected Screen _activeScreen;
        [SerializeField]
        private bool _firstScreenEnterOnStart;
        [SerializeField]
        private bool _disableScreensAfterInit;

        private Dictionary<TScreenType, Screen> _screens = new Dictionary<TScreenType, Screen>();
        /// <summary>
        /// Cached from FlowingScreenUIs at the end of Initialize; null when the subclass provides
        /// none, which turns off overlay handling in SetActive.
        /// </summary>
        public FlowingScreenUI[] _flowingScreenUIs;
        private Screen _defaultScreen;
        private bool _isTransitioning;
        public VisualElement ScreenContentUI { get; private set; }
        public virtual FlowingScreenUI[] FlowingScreenUIs => null;
        internal SideBar SideBar { get; private set; }
        public bool IsTransitioning => _isTransitioning;
        public UIDocument UIDocument => _uiDocument;
        public Screen Active => _activeScreen;
        public TScreenType ActiveType
        {
            get { return _activeScreen.ScreenType; }
        }
        protected virtual void Awake()
        {
            if (_autoInitialize)
            {
                Initialize().Forget();
            }
        }
        /// <summary>
        /// Initializes the screen manager, setting up UI documents, screen content, and sidebar.
        /// </summary>
        /// <returns>A task representing the asynchronous operation</returns>
        public async UniTask Initialize()
        {
            // Polls because the document tree may not be built yet. The wait ends only when both
            // the "screen-content" element and a SideBar are found, and it is cancelled if this
            // object is destroyed first.
            await UniTask.WaitUntil(() =>
            {
                var root = _uiDocument?.rootVisualElement;
                if (root == null) return false;

                ScreenContentUI = root.Q("screen-content");
                SideBar = root.Q<SideBar>();

                return ScreenContentUI != null && SideBar != null;
            }, cancellationToken: this.GetCancellationTokenOnDestroy());
            for (int i = 0; i < transform.childCount; i++)
            {
                if (transform.GetChild(i).TryGetComponent(out Screen screen))
                {
                    // Dictionary.Add throws on a repeated key, so every child screen needs a
                    // distinct ScreenType.
                    _screens.Add(screen.ScreenType, screen);
                    screen.Initialize();
                    // The screen's Initialize runs before this back reference is set, so an
                    // Initialize override cannot use ScreenManager.
                    screen.ScreenManager = this;
                    if (_disableScreensAfterInit)
                    {
                        screen.gameObject.SetActive(false);
                    }
                }
            }
            if (_activeScreen == null && _screens.Count > 0)
            {
                // Falls back to the first child's Screen component when none was assigned in the
                // inspector.
                _activeScreen = transform.GetChild(0).GetComponent<Screen>();
            }
            _defaultScreen = _activeScreen;
            if (_firstScreenEnterOnStart)
            {
                _activeScreen.OnScreenEnter();
            }
            _flowingScreenUIs = FlowingScreenUIs;
        }
        public async UniTaskVoid SetActive(TScreenType screenType)
        {
            // A request that arrives mid-transition is dropped, not queued. The flag is cleared on
            // the same-screen early return and after the duration delay at the end.
            if (_isTransitioning) return;
            _isTransitioning = true;
            if (_activeScreen != null)
            {
                if (_activeScreen.ScreenType.Equals(screenType))
                {
                    _isTransitioning = false;
                    return;
                }

            }
            // An unknown type keeps the current screen but still calls OnChangeScreenType, updates
            // the overlays and runs the lock delay.
            if (_screens.TryGetValue(screenType, out var newScreen))
            {
                _activeScreen?.OnScreenExit();
                _activeScreen = newScreen;
                _activeScreen.OnScreenEnter();
            }
            else
            {
                Debug.LogWarning($"Screen with type {screenType} not found.");
            }
            OnChangeScreenType(screenType);
            if (_flowingScreenUIs != null)
            {
                foreach (var flowingScreenUI in _flowingScreenUIs)
                {
                    // Overlays listed for the target are attached and shown 50 ms later, so the
                    // visible class is added after the element is in the tree. The others are
                    // hidden at once and detached 500 ms later, and only if they are still
                    // present.
                    if (flowingScreenUI.FlowingScreens.Contains(screenType))
                    {
                        ScreenContentUI.Add(flowingScreenUI);
                        UniTask.Delay(50).ContinueWith(flowingScreenUI.Show);
                        continue;
                    }
                    flowingScreenUI.Hide();
                    UniTask.Delay(500).ContinueWith(() =>
                    {
                        if (ScreenContentUI.Contains(flowingScreenUI))
                        {
                            ScreenContentUI.Remove(flowingScreenUI);
                        }
                    });
                }
            }
            await UniTask.Delay(TimeSpan.FromSeconds(_transitionDuration));
            _isTransitioning = false;
        }

        /// <summary>
        /// Checks if the specified screen is the active screen.
        /// </summary>
        /// <param name="screenType">The type of the screen to check.</param>
        /// <returns>True if the specified screen is active, false otherwise.</returns>
        public bool IsActive(TScreenType screenType)
        {
            // Requires an active screen, which Initialize sets whenever any child screen exists.
            return _activeScreen.ScreenType.Equals(screenType);
        }

        /// <summary>
        /// Sets the specified screen as active.
        /// </summary>
        /// <param name="screen">The screen to activate.</param>
        public void SetActive(Screen screen)
        {
            // Starts the switch without awaiting it, so this returns before the transition
            // finishes.
            SetActive(screen.ScreenType);
        }

        /// <summary>
        /// Resets the active screen to the default screen.
        /// </summary>
        public void ResetToDefaultScreen()
        {
            // Goes back to the screen that was active when Initialize finished.
            SetActive(_defaultScreen);
        }
        /// <summary>
        /// Gets a screen of the specified type.
        /// </summary>
        /// <typeparam name="TScreen">The type of the screen.</typeparam>
        /// <param name="screenType">The type of the screen to get.</param>
        /// <returns>The screen of the specified type.</returns>
        public TScreen GetScreen<TScreen>(TScreenType screenType) where TScreen : Screen
        {
            // Returns null with a warning both when no screen has the type and when the registered
            // screen is of another class.
            if (_screens.TryGetValue(screenType, out var screen))
            {
                if (screen is TScreen typedScreen)
                {
                    return typedScreen;
                }
                Debug.LogWarning($"Screen with type {screenType} is not of type {typeof(TScreen)}.");
                return null;
            }
            Debug.LogWarning($"Screen with type {screenType} not found.");
            return null;
        }

        /// <summary>
        /// Called when the screen type changes.
        /// </summary>
        /// <param name="newScreenType">The new screen type.</param>
        protected virtual void OnChangeScreenType(TScreenType newScreenType) { }

        /// <summary>
        /// Called when the <see cref="ScreenManager{TScreenType}"/> is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            // Starts the active screen's exit so its UI is hidden, then disposes every cached
            // overlay.
            _activeScreen?.OnScreenExit();
            _activeScreen = null;
            if (_flowingScreenUIs != null)
            {
                foreach (var flowingScreenUI in _flowingScreenUIs)
                {
                    flowingScreenUI.Dispose();
                }
            }
        }

        /// <summary>
        /// Represents a screen managed by the <see cref="ScreenManager{TScreenType}"/>.
        /// </summary>
        public abstract class Screen : MonoBehaviour
        {
            [SerializeField]
            private TScreenType _screenType;
            /// <summary>
            /// Empty by default so that ChangeMenu always receives an array, even when a subclass
            /// sets no buttons.
            /// </summary>
            protected ActionButton[] _sidebarButtons = new ActionButton[0];
            /// <summary>
            /// Set by subclasses; when it is null, entering the screen only logs a message and
            /// attaches nothing.
            /// </summary>
            protected ScreenUI _screenUI;
            public ScreenManager<TScreenType> ScreenManager { get; internal set; }
            public TScreenType ScreenType { get => _screenType; protected set => _screenType = value; }

            /// <summary>
            /// Initializes the screen.
            /// </summary>
            public virtual void Initialize() { }

            /// <summary>
            /// Called when the screen is entered.
            /// </summary>
            public virtual async UniTaskVoid OnScreenEnter()
            {
                // Reactivates the GameObject that OnScreenExit or the init option deactivated,
                // then swaps in this screen's sidebar buttons.
                gameObject.SetActive(true);
                ScreenManager.SideBar.ChangeMenu(_sidebarButtons);
                if (_screenUI != null)
                {
                    ScreenManager.ScreenContentUI.Add(_screenUI);
                    // Waits one frame so that the visible class is added in a later frame than the
                    // attach.
                    await UniTask.NextFrame();
                    _screenUI.Show();
                }
                else
                {
                    Debug.Log("ScreenUI is not set for " + name);
                }
            }

            /// <summary>
            /// Called when the screen is exited.
            /// </summary>
            public virtual async UniTaskVoid OnScreenExit()
            {
                if (_screenUI != null)
                {
                    _screenUI.Hide();
                    // Leaves 600 ms for the hide before detaching. The Contains check skips
                    // removal when the element is no longer a child, for example when it was
                    // detached during the wait.
                    await UniTask.Delay(600);
                    if (ScreenManager.ScreenContentUI.Contains(_screenUI))
                    {
                        ScreenManager.ScreenContentUI.Remove(_screenUI);
                    }
                }
                gameObject.SetActive(false);
            }
        }
        public abstract class FlowingScreenUI : VisualElement, IDisposable
        {
            /// <summary>
            /// The screen types on which SetActive attaches and shows this overlay; on every other
            /// type it is hidden and detached.
            /// </summary>
            public HashSet<TScreenType> FlowingScreens { get; protected set; }
            /// <summary>
            /// Makes Show and Hide do nothing when the overlay is already in that state, so
            /// switching between two listed screens does not add the class again.
            /// </summary>
            protected bool _isActive;
            public virtual void Show()
            {
                if (_isActive) return;
                _isActive = true;
                AddToClassList("visible");
            }
            public virtual void Hide()
            {
                if (!_isActive) return;
                _isActive = false;
                RemoveFromClassList("visible");
            }

            public virtual void Dispose()
            {
            }
        }
        public abstract class ScreenUI : VisualElement
        {
            public ScreenUI() : base()
            {
                // Loads a style sheet from Resources named after the concrete runtime type, so
                // each subclass needs a matching asset.
                styleSheets.Add(Resources.Load<StyleSheet>(GetType().Name));
                AddToClassList("screen-content");
                // The element ignores pointer events itself and is stretched absolutely over the
                // content area, so stacked screen UIs overlap exactly and clicks on an empty area
                // pass to what lies beneath.
                pickingMode = PickingMode.Ignore;
                style.position = Position.Absolute;
                style.width = Length.Percent(100);
                style.height = Length.Percent(100);
                style.left = 0;
                style.top = 0;
            }
            public virtual void Show()
            {
                AddToClassList("visible");

            }
            public virtual void Hide()
            {
                RemoveFromClassList("visible");
            }
        }
    }
}
