/*
 * Drives a measuring-progress panel: two semicircular progress bars, two device head indicators
 * and one view per measurement method, drawn either in its own UIDocument or in an externally
 * supplied root element. Callers push state through the public update methods, and each one caches
 * the latest values before trying to initialize. EnsureInitialized resolves the active root,
 * queries the elements and, once all required ones exist, replays the cached state through
 * ApplyCachedState. SwitchRepresentation captures the active method view's state first, so the new
 * root can restore it instead of calling Show again. ChangeMethod swaps method views and scales
 * the panel out and in only when the internal root is used.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using Models;
using UI.Elements;
using APP.BasicAlignment.Views.MeasuringInformation.Methods;
using Cysharp.Threading.Tasks;
using PrimeTween;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;

namespace APP.BasicAlignment.Views.MeasuringInformation
{
    public class MeasuringInformationView : MonoBehaviour
    {
        private const float APPEAR_ANIMATION_DURATION = 0.5f;

        [SerializeField] private UIDocument _uiDocument;

        // Singleton
        private static MeasuringInformationView _instance;
        /// <summary>
        /// Lazily searches the scene, including inactive objects, when no instance has been
        /// registered by Awake.
        /// </summary>
        public static MeasuringInformationView Instance {
            get {
                if (_instance == null) {
                    _instance = FindAnyObjectByType<MeasuringInformationView>(FindObjectsInactive.Include);
                }
                return _instance;
            }
        }

        // UI References
        private VisualElement _root;
        private VisualElement _internalRoot;
        private VisualElement _externalRoot;
        /// <summary>
        /// Root element the current element references were queried from, which is either the
        /// internal or the external root.
        /// </summary>
        private VisualElement _activeRoot;
        private bool _useExternalRoot;

        // Method views
        private readonly Dictionary<MeasurementMethodType, IMeasurementMethodView> _methodViews = new()
        {
            [MeasurementMethodType.Oclock] = new ClockMethodView(),
            [MeasurementMethodType.SmartAngle] = new SmartAngleMethodView(),
            [MeasurementMethodType.SmartSpin] = new SmartSpinMethodView(),
            [MeasurementMethodType.SmartSector] = new SmartSectorMethodView(),
            [MeasurementMethodType.SmartPoints] = new SmartPointsMethodView()
        };

        // Current method
        private MeasurementMethodViewData _lastMethodData;
        private MeasurementMethodType _currentMethod;

        // Cached state
        private MeasurementStage _lastStage;
        /// <summary>
        /// Last known head angles, kept so the indicators and method views can be restored after
        /// reinitialization.
        /// </summary>
        private float _lastHeadAngleM = 0.0f;
        private float _lastHeadAngleS;
        private MeasurementInfo _lastProgressInfo;

        // Captured state when switching representations (to prevent animation restart)
        private IMeasurementMethodViewState _activeMethodState;
        private MeasurementMethodType _activeMethodStateType;
        /// <summary>
        /// The captured state is only restored when its method type matches the method being
        /// presented.
        /// </summary>
        private bool _hasActiveMethodState;

        private bool _initialized;
        /// <summary>
        /// Scale from Awake, which FadeIn animates back to from zero.
        /// </summary>
        private Vector3 _initialScale;

        // Universal Progress Bars
        private SemiCircularProgressBar _qualityProgress;
        private SemiCircularProgressBar _pointsProgress;

        // Indicators
        private DeviceIndicatorCircular _indicatorS;
        private DeviceIndicatorCircular _indicatorM;

        #region Unity Lifecycle

        private void Awake()
        {
            _instance = this;
            _initialScale = transform.localScale;

            // A license change only resets the current method to Oclock; method view visibility is
            // left as it is.
            API.LicenseService.Instance.OnChanged += Reset;
            // The object is disabled 300 ms after Awake, so the panel starts hidden until Show
            // reactivates it.
            UniTask.Delay(300).ContinueWith(() =>
            {
                GO.GOUtils.Disable(gameObject);
            }).Forget();
        }

        #endregion

        #region Public Methods - Visibility

        public void Show()
        {
            // When already active, Show skips the fade and only retries initialization.
            if (gameObject.activeSelf)
            {
                EnsureInitialized();
                return;
            }

            gameObject.SetActive(true);
            FadeIn(APPEAR_ANIMATION_DURATION);

            // Initialization runs 10 ms after activation, then the measurement's current method is
            // made visible, which also sets _currentMethod.
            UniTask.Delay(10).ContinueWith(() =>
            {
                EnsureInitialized();
                SetMethodVisible(Measurement.Instance.CurrentMethod, true);
            });
        }

        public void Hide()
        {
            if (!gameObject.activeSelf) return;
            // Scales to zero and disables the object when the tween completes; FadeIn starts again
            // from zero scale.
            FadeOut(APPEAR_ANIMATION_DURATION).OnComplete(gameObject, static go => GO.GOUtils.Disable(go));
        }

        public void SwitchRepresentation(VisualElement externalRoot)
        {
           // Must run before _initialized is cleared, because capturing returns early when the
           // view is not initialized.
           CaptureActiveMethodState();

           _externalRoot = externalRoot;
           _useExternalRoot = externalRoot != null;
           // Clearing the flag forces element lookup on the new root; passing null falls back to
           // the UIDocument root.
           _initialized = false;

           EnsureInitialized();
        }

        #endregion

        #region Public Methods - State Updates

        public void SetProgress(MeasurementInfo info)
        {
            // Cached so ApplyCachedState can replay it; the bars may still be null before
            // initialization.
            _lastProgressInfo = info;
            _qualityProgress?.SetProgress(info.Quality);
            _pointsProgress?.SetProgress(info.PointsCount);
        }

        public void ClearProgress()
        {
            _lastProgressInfo = default;
            _qualityProgress?.SetProgress(0.0f);
            _pointsProgress?.SetProgress(0.0f);
        }

        public void UpdateMeasureProgress(MeasurementMethodViewData methodData, MeasurementStage stage, int duration = 1)
        {
            _lastMethodData = methodData;
            _lastStage = stage;

            EnsureInitialized();
            // State is cached even when this early return is taken, so it is applied later by
            // ApplyCachedState.
            if (!_initialized || methodData == null) return;

            GetMethodView(methodData.Type)?.UpdateProgress(methodData, stage, duration);
        }

        public void OnHeadsRotation(MeasurementMethodViewData methodData, float angleM, float angleS)
        {
            _lastMethodData = methodData;
            _lastHeadAngleM = angleM;
            _lastHeadAngleS = angleS;

            EnsureInitialized();
            if (!_initialized || methodData == null) return;

            // The indicators are non-null here, because _initialized is only set when both were
            // found.
            _indicatorM.Angle = angleM;
            _indicatorS.Angle = angleS;

            GetMethodView(methodData.Type)?.OnHeadsRotation(methodData, angleM);
        }

        public void Refresh(MeasurementMethodViewData methodData)
        {
            _lastMethodData = methodData;

            EnsureInitialized();
            if (!_initialized || methodData == null) return;

            GetMethodView(methodData.Type)?.Refresh();
        }

        #endregion

        #region Method Change

        public async UniTaskVoid ChangeMethod(MeasurementMethodType type)
        {
            // _currentMethod can already match after SetMethodVisible or Reset, in which case
            // nothing is redrawn.
            if (_currentMethod == type) return;

            var meas = Measurement.Instance;
            _lastStage = meas.Stage;

            // Prefer metadata from Measurement to preserve method configuration
            var meta = meas.CurrentMethodMetadata;

            // Configured metadata is used only when its type matches; for example, with SmartSpin
            // metadata and a request for Oclock, fresh Oclock data is created.
            _lastMethodData = (meta != null && meta.Type == type)
                ? meta
                : MeasurementMethodViewData.Create(type);

            EnsureInitialized();

            // If not initialized (e.g. external root replaces the view), just record target method - ApplyCachedState will run presentation
            if (!_initialized)
            {
                // Only the target is recorded; the next successful initialization presents it
                // through ApplyCachedState.
                _currentMethod = type;
                return;
            }

                       // Awaits the scale-down so the swap happens while the panel is invisible;
                       // with an external root the swap is immediate.
                       if (!_useExternalRoot) await FadeOut(APPEAR_ANIMATION_DURATION);

            GetMethodView(_currentMethod)?.Hide();
            // SetMethodVisible assigns _currentMethod to its type, so after these two calls it
            // already equals the new type.
            SetMethodVisible(_currentMethod, false);
            SetMethodVisible(type, true);
            GetMethodView(type)?.Show(_lastMethodData);
            GetMethodView(type)?.OnHeadsRotation(_lastMethodData, _lastHeadAngleM);

                       if (!_useExternalRoot) FadeIn(APPEAR_ANIMATION_DURATION);

            _currentMethod = type;
        }

        #endregion

        #region Initialization

        private void EnsureInitialized()
        {
            var activeRoot = ResolveRoot();
            if (activeRoot == null) return;

            // Fast path when the same root is already set up: only the visibility of the internal
            // root is synced.
            if (_initialized && _activeRoot == activeRoot) {
                UpdateInternalRootVisibility();
                return;
            }

            // Method views attach to the MeasuringSector child, or to the whole root if it is
            // absent, although initialization then fails and is retried on a later call.
            _root = activeRoot.Q<VisualElement>("MeasuringSector");

            foreach (var viewPair in _methodViews)
            {
                viewPair.Value.Initialize(_root ?? activeRoot);

                if (viewPair.Value.RootElement != null)
                {
                    // All method roots start hidden; ApplyCachedState shows the one in use.
                    viewPair.Value.RootElement.style.display = DisplayStyle.None;
                }
            }

            _qualityProgress = activeRoot.Q<SemiCircularProgressBar>("Quality");
            _pointsProgress = activeRoot.Q<SemiCircularProgressBar>("Points");

            _indicatorS = activeRoot.Q<DeviceIndicatorCircular>("S");
            _indicatorM = activeRoot.Q<DeviceIndicatorCircular>("M");

            _activeRoot = activeRoot;

            UpdateInternalRootVisibility();

            // Requires the sector, the current method's root element and both indicators; the
            // progress bars are optional.
            _initialized = _root != null &&
                GetMethodView(_currentMethod)?.RootElement != null &&
                _indicatorS != null &&
                _indicatorM != null;

            if (!_initialized) return;

            ApplyCachedState();
        }

        private VisualElement ResolveRoot()
        {
            var internalRoot = _uiDocument != null ? _uiDocument.rootVisualElement : null;

            if (_internalRoot != internalRoot)
            {
                _internalRoot = internalRoot;
            }

            // An enabled external root takes precedence; otherwise the UIDocument's root is used.
            if (_useExternalRoot && _externalRoot != null)
            {
                return _externalRoot;
            }

            if (_internalRoot == null)
            {
                if (_uiDocument == null)
                {
                    Debug.LogWarning("MeasuringInformationView requires a UIDocument reference.");
                }

                return null;
            }

            return _internalRoot;
        }

        private void UpdateInternalRootVisibility()
        {
            if (_internalRoot == null) return;

            // With an external root the UIDocument's tree is hidden rather than removed, so it can
            // be shown again on switching back.
            _internalRoot.style.display = _useExternalRoot ? DisplayStyle.None : DisplayStyle.Flex;
        }

        private void ApplyCachedState()
        {
            if (!_initialized) return;

            SetProgress(_lastProgressInfo);

            var meta = Measurement.Instance.CurrentMethodMetadata;

            var methodData = _lastMethodData;
            // Measurement metadata replaces the cached data only when the cached data is null or
            // of another type; with cached SmartAngle data and SmartAngle metadata, the cached
            // data is kept.
            if (meta != null)
            {
                if (methodData == null || methodData.Type != meta.Type)
                {
                    methodData = meta;
                }
            }

            _lastMethodData = methodData;

            if (methodData == null) return;

            SetMethodVisible(methodData.Type, true);

            var methodView = GetMethodView(methodData.Type);
            var restoredState = false;

            // A captured state is applied instead of a full replay; otherwise Show, UpdateProgress
            // with duration 1 and OnHeadsRotation rebuild the view from the cached values.
            if (_hasActiveMethodState && _activeMethodStateType == methodData.Type && methodView != null)
            {
                methodView.ApplyState(_activeMethodState);
                restoredState = true;
            }

            if (!restoredState)
            {
                methodView?.Show(methodData);
                methodView?.UpdateProgress(methodData, _lastStage, 1);
                methodView?.OnHeadsRotation(methodData, _lastHeadAngleM);
            }

            ApplyIndicators();

            // The captured state is used once and is cleared whether or not it matched.
            _hasActiveMethodState = false;
            _activeMethodState = null;
        }

        private void CaptureActiveMethodState()
        {
            if (!_initialized)
            {
                _hasActiveMethodState = false;
                return;
            }

            var activeView = GetMethodView(_currentMethod);
            if (activeView == null)
            {
                _hasActiveMethodState = false;
                return;
            }

            _activeMethodState = activeView.CaptureState();
            _activeMethodStateType = _currentMethod;
            // CaptureState may return null, which counts as having no state.
            _hasActiveMethodState = _activeMethodState != null;
        }

        private void ApplyIndicators()
        {
            if (_indicatorM != null) _indicatorM.Angle = _lastHeadAngleM;
            if (_indicatorS != null) _indicatorS.Angle = _lastHeadAngleS;
        }

        #endregion

        #region Method Management

        private IMeasurementMethodView GetMethodView(MeasurementMethodType type)
        {
            // Unknown types yield null, which callers handle with null-conditional calls.
            _methodViews.TryGetValue(type, out var view);
            return view;
        }

        private void SetMethodVisible(MeasurementMethodType type, bool visible)
        {
            var methodView = GetMethodView(type)?.RootElement;
            if (methodView == null) return;

            methodView.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

            // Any call, including one that hides, makes its type the current method.
            if (type != _currentMethod) {
                _currentMethod = type;
            }
        }

        #endregion

        #region Utilities

        private void Reset() {
            // Only the tracked method changes; no view is hidden or shown.
            _currentMethod = MeasurementMethodType.Oclock;
        }

        private void FadeIn(float duration = APPEAR_ANIMATION_DURATION) {
            // Grows from zero to the scale captured in Awake.
            Tween.Scale(transform, Vector2.zero, _initialScale, duration, Ease.Default);
        }

        private Tween FadeOut(float duration = APPEAR_ANIMATION_DURATION) {
            // Returns the tween so ChangeMethod can await it and Hide can chain the disable.
            return Tween.Scale(transform, Vector2.zero, duration, Ease.InBack);
        }

        private void OnDestroy() {
            // Clears the static reference only when it still points to this instance.
            if (_instance == this) _instance = null;
        }

        #endregion
    }
}
