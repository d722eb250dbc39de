/*
 * Drives a Cinemachine virtual camera that orbits a target, turning mouse drags, wheel scroll,
 * one-finger drags and two-finger pinches into yaw, pitch and zoom. Each Update runs a fixed
 * pipeline: input, inertia, an optional smoothed distance change, clamping, placing the transform,
 * then easing back toward the home view after a pause. Zoom changes the orbit distance in
 * perspective mode and the lens orthographic size in orthographic mode, and each zoom step shifts
 * a pivot offset so the point under the cursor or pinch stays roughly in place. With auto-distance
 * on, the rest distance (and orthographic size) is fitted to the target's renderer bounds from the
 * current view angles. Public methods swap targets, refit, set a view direction and save or
 * restore one snapshot, and most of them call Initialize first so they work even before Start has
 * run.
 */
using System.Collections.Generic;
using Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UIElements;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

/// <summary>
/// Illustrational Orbit Camera
/// Displays an 3D Object from all sides.
/// </summary>
[DisallowMultipleComponent]
public class OrbitCamera : MonoBehaviour
{
    /// <summary>
    /// Shared tolerance for near-zero checks on frame time, zoom steps, sizes, lens tangents,
    /// aspect and direction lengths.
    /// </summary>
    private const float Epsilon = 0.0001f;

    [Header("Camera Settings")]
    [SerializeField] private CinemachineVirtualCamera _cam;

    [Header("Target Settings")]
    [SerializeField] private Transform _target;
    [SerializeField] private Renderer _targetRenderer;
    [SerializeField] private UIDocument _uiDocument;

    [Header("Distance Settings")]
    [SerializeField] private bool _autoDistance = true;
    /// <summary>
    /// Margin added after fitting: to the distance in perspective mode, and in orthographic mode to
    /// both the distance and the fitted half height.
    /// </summary>
    [SerializeField] private float _distanceOffset = 0.5f;
    /// <summary>
    /// Rest distance; clamped into ActiveMinDistance.._maxDistance it becomes the starting distance
    /// and the value auto-return eases back to.
    /// </summary>
    [SerializeField] private float _distance = 1f;
    [SerializeField] private float _minDistance = 1f;
    [SerializeField] private float _maxDistance = 4f;

    [Header("Orthographic Settings")]
    [SerializeField] private float _orthographicSize = 1f;
    [SerializeField] private float _minOrthographicSize = 0.25f;
    [SerializeField] private float _maxOrthographicSize = 20f;
    [Tooltip("Extra physical camera distance for orthographic mode. Does not affect visual scale.")]
    [SerializeField] private float _orthographicDistanceOffset;

    [Header("Rotation Settings")]
    [SerializeField] private float _rotationSpeed = 0.1f;
    /// <summary>
    /// Pitch range in degrees, enforced every frame by ClampValues; pitch 90 puts the camera
    /// straight above the pivot looking down.
    /// </summary>
    [SerializeField] private Vector2 _verticalLimits = new Vector2(20, 90);
    /// <summary>
    /// Yaw range in degrees, clamped only when the span is under 359.99; a span such as (0, 360)
    /// leaves yaw free to orbit all the way round.
    /// </summary>
    [SerializeField] private Vector2 _horizontalLimits = new Vector2(110, 250);

    [Header("Framing Settings")]
    [Tooltip("Shifts the target inside the frame in camera-local units at the pivot depth. Positive X moves the target right, positive Y moves it up.")]
    [SerializeField] private Vector2 _targetFramingOffset = Vector2.zero;

    [Header("Zoom Settings")]
    [SerializeField] private float _zoomSpeed = 1f;
    /// <summary>
    /// Pixels of change in finger spread times this give zoom units: a spread that grows by 50 px
    /// at 0.02 zooms in by 1.
    /// </summary>
    [SerializeField] private float _pinchZoomSensitivity = 0.02f;

    [Header("Inertia Settings")]
    [SerializeField] private bool _enableInertia = true;
    /// <summary>
    /// Used as a Lerp factor times frame time: at 7 and 60 fps each frame keeps about 88% of the
    /// previous velocity.
    /// </summary>
    [SerializeField] private float _inertiaDamping = 7f;

    [Header("Auto-Return Settings")]
    [SerializeField] private bool _autoReturn = true;
    /// <summary>
    /// Seconds without input before HandleAutoReturn starts easing toward the home view.
    /// </summary>
    [SerializeField] private float _returnDelay = 3f;
    [SerializeField] private float _returnSpeed = 2f;

    [Header("Distance Lerp")]
    [SerializeField] private float _distanceLerpSpeed = 3f;

    [Header("Default View")]
    [SerializeField] private bool _overrideDefaultView;
    [SerializeField] private Vector3 _defaultEuler = new Vector3(30, 180, 0);

    // Current State
    private float _currentYaw;
    private float _currentPitch;
    private float _currentDistance;
    private float _currentOrthographicSize;
    /// <summary>
    /// Yaw and pitch rates per second from the last drag frame; ApplyInertia keeps turning with
    /// them after release while they decay.
    /// </summary>
    private Vector2 _rotationVelocity;
    /// <summary>
    /// Rate per second of the last zoom step, in distance or orthographic size units depending on
    /// the lens mode.
    /// </summary>
    private float _zoomVelocity;
    /// <summary>
    /// Home view as (pitch, yaw, 0), targeted by auto-return and ResetInstant; replaced by
    /// SetViewDirection and RestoreSavedView.
    /// </summary>
    private Vector3 _initialRotation;
    private float _lastInputTime;
    /// <summary>
    /// Cleared at the start of every HandleInput and set by any drag, held finger, scroll or pinch;
    /// while set, inertia and auto-return are skipped and a running distance lerp is cancelled.
    /// </summary>
    private bool _inputActive;
    /// <summary>
    /// Finger spread in pixels from the previous pinch frame; 0 means no baseline yet.
    /// </summary>
    private float _previousPinchDistance;
    /// <summary>
    /// Ids of touches that began over UI; their movement is ignored until they end or are
    /// cancelled.
    /// </summary>
    private readonly HashSet<int> _touchesBlockedByUi = new();
    /// <summary>
    /// Set when a left-button press starts over UI, so the whole drag is ignored until release.
    /// </summary>
    private bool _mouseDragBlockedByUi;

    // Lerp targets
    private float _targetDistance;
    private float _targetOrthographicSize;
    private bool _lerpDistanceActive;
    /// <summary>
    /// At most one snapshot is held; while it exists, further SaveView calls keep the first one
    /// until RestoreSavedView consumes it.
    /// </summary>
    private bool _hasSavedViewState;
    private ViewState _savedViewState;

    /// <summary>
    /// World offset built up by zoom-to-point; cleared on target change, reset and new view
    /// direction, and eased to zero by auto-return.
    /// </summary>
    private Vector3 _pivotOffset;
    /// <summary>
    /// Offset from the target's position to a caller-chosen world pivot; kept relative so the pivot
    /// follows the target when it moves.
    /// </summary>
    private Vector3 _framingPivotOffset;
    /// <summary>
    /// Set only by the three-argument RecalculateDistanceInstant; null falls back to the serialized
    /// fields. These floors are used by every later clamp until cleared.
    /// </summary>
    private float? _activeMinDistanceOverride;
    private float? _activeDistanceOffsetOverride;
    /// <summary>
    /// Replaces only the Y component of _targetFramingOffset while set.
    /// </summary>
    private float? _targetFramingYOffsetOverride;

    /// <summary>
    /// Cached for screen rays and aspect, fetched again wherever it is found null.
    /// </summary>
    private Camera _mainCamera;

    /// <summary>
    /// Lets Start and the public entry points all call Initialize while running setup only once.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Read from the lens each time, so switching the lens mode at runtime changes how zoom
    /// behaves; with no _cam the camera counts as perspective.
    /// </summary>
    private bool IsOrthographicCamera => _cam != null && _cam.m_Lens.Orthographic;
    private float ActiveMinDistance => _activeMinDistanceOverride ?? _minDistance;
    private float ActiveDistanceOffset => _activeDistanceOffsetOverride ?? _distanceOffset;
    /// <summary>
    /// Orbit centre: the target position moved by the framing pivot and the zoom offset; reading it
    /// needs a non-null _target, which is why Update stops early without one.
    /// </summary>
    private Vector3 Pivot => _target.position + _framingPivotOffset + _pivotOffset;
    /// <summary>
    /// Camera-local offset whose z is always 0, so it slides the target within the frame without
    /// changing depth.
    /// </summary>
    private Vector3 TargetFramingOffset => new Vector3(
        _targetFramingOffset.x,
        _targetFramingYOffsetOverride ?? _targetFramingOffset.y,
        0f
    );

    void Start()
    {
        Initialize();
    }

    private void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        _mainCamera = Camera.main;
        // Home angles come from _defaultEuler when overridden, otherwise from the transform:
        // eulerAngles (30, 180, 0) give pitch 30, yaw 180.
        _initialRotation = _overrideDefaultView ? _defaultEuler : transform.eulerAngles;
        _currentYaw = _initialRotation.y;
        _currentPitch = _initialRotation.x;

        if (_cam != null && _orthographicSize <= Epsilon)
        {
            _orthographicSize = _cam.m_Lens.OrthographicSize;
        }

        // The fit reads the yaw and pitch just assigned, so it has to come after them.
        if (_autoDistance)
        {
            CalculateInitialDistance();
        }

        // Current and target values start equal and the lerp stays off, so the first frames don't
        // animate.
        _currentDistance = Mathf.Clamp(_distance, ActiveMinDistance, _maxDistance);
        _targetDistance = _currentDistance;
        _currentOrthographicSize = ClampOrthographicSize(_orthographicSize);
        _targetOrthographicSize = _currentOrthographicSize;
        _lerpDistanceActive = false;
        _pivotOffset = Vector3.zero;
        _framingPivotOffset = Vector3.zero;
        // Pushes the starting size into the lens before the first Update.
        ApplyLens();
    }

    void Update()
    {
        if (_target == null)
        {
            return;
        }

        // Order matters: input sets angles and velocities, inertia runs only when there was no
        // input, the distance lerp moves zoom, ClampValues bounds everything before
        // UpdateTransform places the camera, and auto-return runs last so its easing shows on the
        // next frame.
        HandleInput();
        ApplyInertia();
        HandleDistanceLerp();
        ClampValues();
        UpdateTransform();
        HandleAutoReturn();
    }

    private void HandleInput()
    {
        // Reset here so the mouse and touch handlers below can both set it.
        _inputActive = false;

        HandleMouseInput();
        if (Touchscreen.current != null)
        {
            HandleTouchInput();
        }

        // User input cancels any smooth distance change so the two don't fight.
        if (_inputActive)
        {
            _lerpDistanceActive = false;
        }
    }

    private void HandleMouseInput()
    {
        Mouse mouse = Mouse.current;
        if (mouse == null)
        {
            return;
        }

        Vector2 mousePosition = mouse.position.ReadValue();

        // The UI test is made only on the press frame; the whole drag follows that decision even
        // if the pointer later crosses UI.
        if (mouse.leftButton.wasPressedThisFrame)
        {
            _mouseDragBlockedByUi = IsPointerOverUi(mousePosition);
        }

        if (mouse.leftButton.wasReleasedThisFrame)
        {
            _mouseDragBlockedByUi = false;
        }

        if (mouse.leftButton.isPressed && !_mouseDragBlockedByUi)
        {
            _inputActive = true;
            _lastInputTime = Time.time;

            Vector2 delta = mouse.delta.ReadValue();
            // Mouse deltas are scaled ten times more than touch deltas: at 0.1, moving 5 px right
            // turns yaw by 5 degrees.
            float yawDelta = delta.x * _rotationSpeed * 10;
            float pitchDelta = delta.y * _rotationSpeed * 10;
            _currentYaw += yawDelta;
            // Pitch is subtracted, so dragging up lowers pitch and brings the camera toward the
            // horizon.
            _currentPitch -= pitchDelta;
            // Stored per second so ApplyInertia can carry on at the same rate after release; the
            // pitch sign matches the subtraction above.
            _rotationVelocity = new Vector2(yawDelta, -pitchDelta) / Time.deltaTime;
        }

        // Scroll y is divided by 120: a reading of 120 becomes a step of 1, and readings under
        // 0.12 are ignored.
        float scroll = mouse.scroll.ReadValue().y / 120f;
        if (Mathf.Abs(scroll) > 0.001f)
        {
            // Scrolling over UI is left to the UI; returning here ends mouse handling for the
            // frame.
            if (IsPointerOverUi(mousePosition))
            {
                return;
            }

            _inputActive = true;
            _lastInputTime = Time.time;
            // Scrolling up gives a negative delta, shrinking distance or size to zoom in, with the
            // cursor as the focus point.
            ApplyZoomDelta(-scroll * _zoomSpeed, mousePosition);
        }
    }

    private void HandleTouchInput()
    {
        // Scans the touch slots in order and keeps the first two that are pressed and not blocked
        // by UI.
        ReadOnlyArray<UnityEngine.InputSystem.Controls.TouchControl> touches = Touchscreen.current.touches;
        int activeTouchCount = 0;
        int firstActiveTouchIndex = -1;
        int secondActiveTouchIndex = -1;

        for (int i = 0; i < touches.Count; i++)
        {
            UnityEngine.InputSystem.Controls.TouchControl touch = touches[i];
            int touchId = touch.touchId.ReadValue();
            TouchPhase touchPhase = touch.phase.ReadValue();

            // A touch's UI block is decided once when it begins; clearing the id on begin stops a
            // reused id from inheriting an old block.
            if (touchPhase == TouchPhase.Began)
            {
                if (IsPointerOverUi(touch.position.ReadValue(), touchId))
                {
                    _touchesBlockedByUi.Add(touchId);
                }
                else
                {
                    _touchesBlockedByUi.Remove(touchId);
                }
            }
            else if (touchPhase == TouchPhase.Ended || touchPhase == TouchPhase.Canceled)
            {
                // Ended and cancelled touches never count as active, and their id leaves the
                // blocked set.
                _touchesBlockedByUi.Remove(touchId);
                continue;
            }

            if (!touch.press.isPressed || _touchesBlockedByUi.Contains(touchId))
            {
                continue;
            }

            if (activeTouchCount == 0)
            {
                firstActiveTouchIndex = i;
            }
            else if (activeTouchCount == 1)
            {
                secondActiveTouchIndex = i;
            }

            activeTouchCount++;

            // Only two fingers are used; any further touches are ignored.
            if (activeTouchCount == 2)
            {
                break;
            }
        }

        // One finger rotates; clearing the pinch baseline makes a later second finger start a
        // fresh pinch.
        if (activeTouchCount == 1)
        {
            _previousPinchDistance = 0f;
            UnityEngine.InputSystem.Controls.TouchControl touch = touches[firstActiveTouchIndex];
            // A finger resting without moving still counts as input, holding off inertia and
            // auto-return.
            _inputActive = true;
            _lastInputTime = Time.time;
            if (touch.phase.ReadValue() == TouchPhase.Moved)
            {
                Vector2 delta = touch.delta.ReadValue();
                // No factor of 10 here as for the mouse: at 0.1, a 20 px swipe turns 2 degrees.
                float yawDelta = delta.x * _rotationSpeed;
                float pitchDelta = delta.y * _rotationSpeed;
                _currentYaw += yawDelta;
                _currentPitch -= pitchDelta;
                _rotationVelocity = new Vector2(yawDelta, -pitchDelta) / Time.deltaTime;
            }
            else
            {
                // A held, still finger zeroes the velocity, so lifting it after a pause gives no
                // fling.
                _rotationVelocity = Vector2.zero;
            }

            return;
        }

        if (activeTouchCount == 2)
        {
            UnityEngine.InputSystem.Controls.TouchControl touch0 = touches[firstActiveTouchIndex];
            UnityEngine.InputSystem.Controls.TouchControl touch1 = touches[secondActiveTouchIndex];

            float currentPinchDistance = Vector2.Distance(
                touch0.position.ReadValue(),
                touch1.position.ReadValue());

            TouchPhase touch0Phase = touch0.phase.ReadValue();
            TouchPhase touch1Phase = touch1.phase.ReadValue();
            // Re-baseline when either finger has just landed or no spread is stored, so the first
            // pinch frame gives zero delta instead of a jump.
            if (touch0Phase == TouchPhase.Began || touch1Phase == TouchPhase.Began ||
                _previousPinchDistance <= Epsilon)
            {
                _previousPinchDistance = currentPinchDistance;
            }

            // Fingers moving apart make the delta negative and zoom in: a spread going from 300 to
            // 350 px gives (300 - 350) * 0.02 = -1.
            float pinchDelta = (_previousPinchDistance - currentPinchDistance) * _pinchZoomSensitivity;
            if (Mathf.Abs(pinchDelta) > 0.001f)
            {
                _inputActive = true;
                _lastInputTime = Time.time;
                // The midpoint between the fingers is the zoom focus.
                Vector2 pinchCenter = (touch0.position.ReadValue() + touch1.position.ReadValue()) * 0.5f;
                ApplyZoomDelta(pinchDelta, pinchCenter);
            }

            _previousPinchDistance = currentPinchDistance;
            return;
        }

        // No usable finger: drop the pinch baseline.
        _previousPinchDistance = 0f;
    }

    private bool IsPointerOverUi(Vector2 screenPosition, int pointerId = -1)
    {
        // With no UIDocument assigned nothing counts as over UI; pointerId -1 is the value used
        // for the mouse.
        return _uiDocument != null && VisualElementTools.IsPointerOverUI(screenPosition, _uiDocument, pointerId);
    }

    private void ApplyZoomDelta(float deltaZoom, Vector2 screenPoint)
    {
        // Skips zoom on near-zero frame time, which also keeps the velocity division below finite.
        if (Time.deltaTime <= Epsilon)
        {
            return;
        }

        if (IsOrthographicCamera)
        {
            // Orthographic zoom changes the lens size; the applied delta is taken after clamping,
            // so current 0.5 with delta -0.5 clamps to 0.25 and only -0.25 counts.
            float nextOrthographicSize = ClampOrthographicSize(_currentOrthographicSize + deltaZoom);
            float orthographicDeltaZoom = nextOrthographicSize - _currentOrthographicSize;
            if (Mathf.Abs(orthographicDeltaZoom) <= Epsilon)
            {
                return;
            }

            // Compensation runs before the size is updated, so its ratio uses the pre-zoom size.
            ApplyZoomPivotCompensation(screenPoint, orthographicDeltaZoom,
                Mathf.Max(_currentOrthographicSize, Epsilon));
            _currentOrthographicSize = nextOrthographicSize;
            _zoomVelocity = orthographicDeltaZoom / Time.deltaTime;
            return;
        }

        // Perspective zoom uses the same scheme on distance: at 1.5 with minimum 1, a delta of -1
        // clamps to 1 and only -0.5 is applied.
        float nextDistance = Mathf.Clamp(_currentDistance + deltaZoom, ActiveMinDistance, _maxDistance);
        float deltaDistance = nextDistance - _currentDistance;
        if (Mathf.Abs(deltaDistance) <= Epsilon)
        {
            return;
        }

        ApplyZoomPivotCompensation(screenPoint, deltaDistance, Mathf.Max(_currentDistance, Epsilon));
        _currentDistance = nextDistance;
        _zoomVelocity = deltaDistance / Time.deltaTime;
    }

    /// <summary>
    /// Keeps the world point under screenPoint roughly fixed: it casts the screen ray onto the
    /// plane through Pivot that faces along the camera, then moves the pivot toward that hit by the
    /// zoom's relative change. A hit 2 units right of the pivot with distance going 4 to 3 gives
    /// (2,0,0) * (1/4), a shift of 0.5 toward the point.
    /// </summary>
    private void ApplyZoomPivotCompensation(Vector2 screenPoint, float deltaZoom, float currentZoomValue)
    {
        if (_mainCamera == null)
        {
            _mainCamera = Camera.main;
        }

        if (_mainCamera == null)
        {
            return;
        }

        Ray ray = _mainCamera.ScreenPointToRay(screenPoint);
        Plane pivotPlane = new Plane(transform.forward, Pivot);
        // Plane.Raycast returns false for a ray parallel to the plane or a plane behind the ray
        // origin; then no shift is made.
        if (pivotPlane.Raycast(ray, out float enter))
        {
            Vector3 pinchWorldPosition = ray.GetPoint(enter);
            Vector3 pivotToPinch = pinchWorldPosition - Pivot;
            _pivotOffset += pivotToPinch * (-deltaZoom / currentZoomValue);
        }
    }

    /// <summary>
    /// After input stops, both velocities decay toward zero and keep moving the angles and zoom;
    /// ClampValues later in the frame keeps the results in range.
    /// </summary>
    private void ApplyInertia()
    {
        if (!_enableInertia || _inputActive)
        {
            return;
        }

        // Lerp clamps its factor to 1, so once damping times frame time reaches 1 (7 at about 7
        // fps) the velocity stops in one frame.
        _rotationVelocity = Vector2.Lerp(_rotationVelocity, Vector2.zero, _inertiaDamping * Time.deltaTime);
        _zoomVelocity = Mathf.Lerp(_zoomVelocity, 0f, _inertiaDamping * Time.deltaTime);

        _currentYaw += _rotationVelocity.x * Time.deltaTime;
        _currentPitch += _rotationVelocity.y * Time.deltaTime;

        // Zoom velocity feeds whichever quantity the current lens mode zooms.
        if (IsOrthographicCamera)
        {
            _currentOrthographicSize += _zoomVelocity * Time.deltaTime;
        }
        else
        {
            _currentDistance += _zoomVelocity * Time.deltaTime;
        }
    }

    /// <summary>
    /// Eases distance, and in orthographic mode the lens size, toward their targets: at speed 3 and
    /// 60 fps each frame closes 5% of the gap, and values within 0.01 snap and end the lerp.
    /// </summary>
    private void HandleDistanceLerp()
    {
        if (!_lerpDistanceActive)
        {
            return;
        }

        // Distance is lerped in orthographic mode too, since it still places the camera.
        _currentDistance = Mathf.Lerp(_currentDistance, _targetDistance, _distanceLerpSpeed * Time.deltaTime);

        if (IsOrthographicCamera)
        {
            _currentOrthographicSize = Mathf.Lerp(_currentOrthographicSize, _targetOrthographicSize,
                _distanceLerpSpeed * Time.deltaTime);
        }

        bool distanceReached = Mathf.Abs(_currentDistance - _targetDistance) < 0.01f;
        bool orthographicSizeReached = !IsOrthographicCamera ||
                                       Mathf.Abs(_currentOrthographicSize - _targetOrthographicSize) < 0.01f;

        // Each value snaps on its own; the lerp stays active until both have arrived.
        if (distanceReached)
        {
            _currentDistance = _targetDistance;
        }

        if (orthographicSizeReached)
        {
            _currentOrthographicSize = _targetOrthographicSize;
        }

        if (distanceReached && orthographicSizeReached)
        {
            _lerpDistanceActive = false;
        }
    }

    /// <summary>
    /// Runs each frame after all movement, so input, inertia, lerps and restores can overshoot
    /// freely before being bounded here.
    /// </summary>
    private void ClampValues()
    {
        _currentPitch = Mathf.Clamp(_currentPitch, _verticalLimits.x, _verticalLimits.y);
        if (_horizontalLimits.y - _horizontalLimits.x < 359.99f)
        {
            _currentYaw = Mathf.Clamp(_currentYaw, _horizontalLimits.x, _horizontalLimits.y);
        }

        _currentDistance = Mathf.Clamp(_currentDistance, ActiveMinDistance, _maxDistance);
        _currentOrthographicSize = ClampOrthographicSize(_currentOrthographicSize);
    }

    private void UpdateTransform()
    {
        // Roll stays 0; the camera sits _currentDistance behind the pivot along its own forward
        // axis.
        Quaternion rotation = Quaternion.Euler(_currentPitch, _currentYaw, 0f);
        Vector3 offset = rotation * Vector3.back * _currentDistance;
        // The framing offset is rotated into world space and subtracted, so moving the camera left
        // makes the target appear to the right.
        Vector3 framingOffset = rotation * TargetFramingOffset;

        transform.position = Pivot + offset - framingOffset;
        transform.rotation = rotation;

        // The lens is written every frame so inertia, lerps and auto-return all reach the camera.
        ApplyLens();
    }

    /// <summary>
    /// After _returnDelay seconds without input, eases angles, zoom and the zoom offset back to
    /// home; at speed 2 and 60 fps each frame closes 1/30 of each gap.
    /// </summary>
    private void HandleAutoReturn()
    {
        if (!_autoReturn || _inputActive)
        {
            return;
        }

        if (Time.time - _lastInputTime < _returnDelay)
        {
            return;
        }

        // LerpAngle takes the shorter way around, so yaw 350 heading for 10 moves up past 360
        // rather than back down through 180.
        _currentYaw = Mathf.LerpAngle(_currentYaw, _initialRotation.y, _returnSpeed * Time.deltaTime);
        _currentPitch = Mathf.LerpAngle(_currentPitch, _initialRotation.x, _returnSpeed * Time.deltaTime);
        // Distance returns to the clamped rest distance, not to _targetDistance.
        _currentDistance = Mathf.Lerp(_currentDistance, Mathf.Clamp(_distance, ActiveMinDistance, _maxDistance),
            _returnSpeed * Time.deltaTime);

        if (IsOrthographicCamera)
        {
            _currentOrthographicSize = Mathf.Lerp(
                _currentOrthographicSize,
                ClampOrthographicSize(_orthographicSize),
                _returnSpeed * Time.deltaTime);
        }

        if (_pivotOffset != Vector3.zero)
        {
            _pivotOffset = Vector3.Lerp(_pivotOffset, Vector3.zero, _returnSpeed * Time.deltaTime);
        }

        // A leftover offset shorter than 0.01 (squared length under Epsilon) snaps to exactly
        // zero.
        if (_pivotOffset.sqrMagnitude < Epsilon)
        {
            _pivotOffset = Vector3.zero;
        }
    }

    private void ApplyLens()
    {
        if (!IsOrthographicCamera)
        {
            return;
        }

        // The lens is a struct copy, so it is changed and then written back to the virtual camera.
        var lens = _cam.m_Lens;
        lens.OrthographicSize = _currentOrthographicSize;
        _cam.m_Lens = lens;
    }

    private float ClampOrthographicSize(float size)
    {
        return Mathf.Clamp(size, _minOrthographicSize, _maxOrthographicSize);
    }

    /// <summary>
    /// Aspect of the main camera when it has a pixel height, else the screen ratio, else 1, so
    /// callers never get a value from a zero height.
    /// </summary>
    private float GetCameraAspect()
    {
        if (_mainCamera == null)
        {
            _mainCamera = Camera.main;
        }

        if (_mainCamera != null && _mainCamera.pixelHeight > 0)
        {
            return _mainCamera.aspect;
        }

        if (Screen.height <= 0)
        {
            return 1f;
        }

        return Screen.width / (float)Screen.height;
    }

    private bool TryGetTargetBounds(out Bounds bounds)
    {
        return TryGetTargetBounds(null, out bounds);
    }

    /// <summary>
    /// Bounds in priority order: an explicit override, the assigned renderer, then the union of all
    /// renderers on the target and its children; false when none are found, leaving the distances
    /// unchanged.
    /// </summary>
    private bool TryGetTargetBounds(Bounds? overrideBounds, out Bounds bounds)
    {
        if (overrideBounds.HasValue)
        {
            bounds = overrideBounds.Value;
            return true;
        }

        if (_targetRenderer != null)
        {
            bounds = _targetRenderer.bounds;
            return true;
        }

        if (_target == null)
        {
            bounds = default;
            return false;
        }

        Renderer[] renderers = _target.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0)
        {
            bounds = default;
            return false;
        }

        // Starts from the first renderer's bounds rather than a default box, which would pull the
        // world origin into the union.
        bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(renderers[i].bounds);
        }

        return true;
    }

    private void CalculateInitialDistance()
    {
        CalculateInitialDistance(null);
    }

    /// <summary>
    /// Fits the rest distance from the current view angles and writes _distance (and
    /// _orthographicSize in orthographic mode) without moving the camera; callers decide whether to
    /// jump or lerp. Override arguments apply only to this call.
    /// </summary>
    private void CalculateInitialDistance(
        Bounds? overrideBounds,
        float? minDistanceOverride = null,
        float? distanceOffsetOverride = null)
    {
        if (_cam == null)
        {
            return;
        }

        if (!TryGetTargetBounds(overrideBounds, out Bounds bounds))
        {
            return;
        }

        Quaternion viewRotation = Quaternion.Euler(_currentPitch, _currentYaw, 0f);
        // Floored so the horizontal fit never divides by zero.
        float aspect = Mathf.Max(GetCameraAspect(), Epsilon);
        float minDistance = minDistanceOverride ?? ActiveMinDistance;
        float distanceOffset = distanceOffsetOverride ?? ActiveDistanceOffset;
        if (IsOrthographicCamera)
        {
            CalculateOrthographicFraming(bounds, viewRotation, aspect, distanceOffset,
                out float orthographicDistance,
                out float orthographicSize);
            // In orthographic mode the distance only has to keep the bounds past the near plane;
            // the size does the framing.
            _distance = Mathf.Clamp(orthographicDistance, minDistance, _maxDistance);
            _orthographicSize = ClampOrthographicSize(orthographicSize);
            return;
        }

        float requiredDistance = CalculatePerspectiveDistance(bounds, viewRotation, aspect, distanceOffset);
        _distance = Mathf.Clamp(requiredDistance, minDistance, _maxDistance);
    }

    /// <summary>
    /// Rotates each of the eight box corners into camera orientation around the pivot and finds the
    /// distance that keeps it past the near plane and inside the vertical and horizontal field of
    /// view; the largest wins. With a 60 degree FOV, tan is 0.577, so a corner at y = 1, z = 0
    /// needs about 1.73.
    /// </summary>
    private float CalculatePerspectiveDistance(Bounds bounds, Quaternion viewRotation, float aspect,
        float distanceOffset)
    {
        // Tangent of the half angle is half the frame height per unit of depth; floored so a zero
        // FOV can't divide by zero.
        float tan = Mathf.Max(Mathf.Tan(Mathf.Deg2Rad * _cam.m_Lens.FieldOfView * 0.5f), Epsilon);
        // Horizontal half extent per unit of depth is the vertical one times aspect: 0.577 * 2 =
        // 1.155 at aspect 2.
        float tanHorizontal = tan * aspect;
        float cameraNear = Mathf.Max(_cam.m_Lens.NearClipPlane, Epsilon);
        float requiredDistance = cameraNear;

        Vector3 framingOffset = TargetFramingOffset;
        Quaternion inverseRotation = Quaternion.Inverse(viewRotation);
        Vector3 framingPivot = Pivot;
        Vector3 min = bounds.min;
        Vector3 max = bounds.max;

        // Bits 0, 1 and 2 of i choose min or max on x, y and z, so 0 to 7 visits every corner
        // once; i = 5 (binary 101) is (max.x, min.y, max.z).
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = new Vector3(
                (i & 1) == 0 ? min.x : max.x,
                (i & 2) == 0 ? min.y : max.y,
                (i & 4) == 0 ? min.z : max.z);

            // Positive z points away from the camera, so a corner's depth from the camera is
            // distance plus z.
            Vector3 inPivotSpace = inverseRotation * (corner - framingPivot);
            // The camera is shifted by the framing offset, so the corner's position in the frame
            // moves by the same amount.
            Vector3 framedSpace = inPivotSpace + framingOffset;

            // Each step solves for the distance that makes depth (distance + z) at least the near
            // plane, at least |y| / tan, and at least |x| / tanHorizontal.
            requiredDistance = Mathf.Max(requiredDistance, cameraNear - inPivotSpace.z);
            requiredDistance = Mathf.Max(requiredDistance,
                Mathf.Abs(framedSpace.y) / tan - inPivotSpace.z);
            requiredDistance = Mathf.Max(requiredDistance,
                Mathf.Abs(framedSpace.x) / tanHorizontal - inPivotSpace.z);
        }

        // The margin is added after the fit.
        return requiredDistance + distanceOffset;
    }

    /// <summary>
    /// Without perspective the needed half height is the largest |y| or |x| / aspect over the
    /// corners and doesn't depend on distance: at aspect 2 a corner at x = 3, y = 1 needs 1.5.
    /// </summary>
    private void CalculateOrthographicFraming(Bounds bounds, Quaternion viewRotation, float aspect,
        float distanceOffset, out float distance, out float orthographicSize)
    {
        float cameraNear = Mathf.Max(_cam.m_Lens.NearClipPlane, Epsilon);
        float requiredDistance = cameraNear;
        float requiredHalfHeight = 0f;
        Vector3 framingOffset = TargetFramingOffset;
        Quaternion inverseRotation = Quaternion.Inverse(viewRotation);
        Vector3 framingPivot = Pivot;
        Vector3 min = bounds.min;
        Vector3 max = bounds.max;

        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = new Vector3(
                (i & 1) == 0 ? min.x : max.x,
                (i & 2) == 0 ? min.y : max.y,
                (i & 4) == 0 ? min.z : max.z);

            Vector3 inPivotSpace = inverseRotation * (corner - framingPivot);
            Vector3 framedSpace = inPivotSpace + framingOffset;

            requiredDistance = Mathf.Max(requiredDistance, cameraNear - inPivotSpace.z);
            requiredHalfHeight = Mathf.Max(requiredHalfHeight, Mathf.Abs(framedSpace.y));
            requiredHalfHeight = Mathf.Max(requiredHalfHeight, Mathf.Abs(framedSpace.x) / aspect);
        }

        // _orthographicDistanceOffset moves the camera back without changing size, while
        // distanceOffset pads both distance and half height.
        distance = requiredDistance + distanceOffset + _orthographicDistanceOffset;
        orthographicSize = requiredHalfHeight + distanceOffset;
    }

    /// <summary>
    /// Switches the orbit target and refits. The renderer is kept only when the same target is
    /// passed without one; otherwise it is replaced, and a null falls back to the child renderers.
    /// The pivot and framing offsets, the Y override and the distance overrides are cleared; smooth
    /// sets lerp targets, otherwise the values jump.
    /// </summary>
    public void SetTarget(Transform newTarget, Renderer newRenderer = null, bool smooth = false)
    {
        Initialize();

        if (newRenderer != null || newTarget != _target)
        {
            _targetRenderer = newRenderer;
        }

        _target = newTarget;

        _pivotOffset = Vector3.zero;
        _framingPivotOffset = Vector3.zero;
        ClearTargetFramingOffsetOverride();
        ClearDistanceOverrides();
        if (_autoDistance)
        {
            CalculateInitialDistance();
        }

        // Only the targets are set; HandleDistanceLerp covers the move over the next frames.
        if (smooth)
        {
            _targetDistance = Mathf.Clamp(_distance, ActiveMinDistance, _maxDistance);
            _targetOrthographicSize = ClampOrthographicSize(_orthographicSize);
            _lerpDistanceActive = true;
        }
        else
        {
            _currentDistance = Mathf.Clamp(_distance, ActiveMinDistance, _maxDistance);
            _currentOrthographicSize = ClampOrthographicSize(_orthographicSize);
            _targetDistance = _currentDistance;
            _targetOrthographicSize = _currentOrthographicSize;
        }

        // Angles are read back from the transform so the view direction carries over to the new
        // target.
        _currentYaw = transform.eulerAngles.y;
        _currentPitch = transform.eulerAngles.x;
        UpdateTransform();
    }

    /// <summary>
    /// Refits from the target's own renderers and lerps there; also reachable from the inspector
    /// context menu.
    /// </summary>
    [ContextMenu("Recalculate Distance")]
    public void RecalculateDistance()
    {
        ClearDistanceOverrides();
        RecalculateDistanceInternal(null, false);
    }

    /// <summary>
    /// Lets the fit only grow the distance: a fit of 2 with a current distance of 3 stays at 3.
    /// </summary>
    public void RecalculateDistanceKeepingCurrentDistance()
    {
        ClearDistanceOverrides();
        RecalculateDistanceInternal(null, true);
    }

    /// <summary>
    /// Fits to the given bounds instead of the target's renderers, then lerps.
    /// </summary>
    public void RecalculateDistance(Bounds bounds)
    {
        ClearDistanceOverrides();
        RecalculateDistanceInternal(bounds, false);
    }

    /// <summary>
    /// Fits to the given bounds and jumps there at once.
    /// </summary>
    public void RecalculateDistanceInstant(Bounds bounds)
    {
        ClearDistanceOverrides();
        RecalculateDistanceInternal(bounds, false, true);
    }

    /// <summary>
    /// Stores the overrides so later clamps and auto-return keep using them until a
    /// RecalculateDistance call without them or SetTarget clears them.
    /// </summary>
    public void RecalculateDistanceInstant(Bounds bounds, float minDistance, float distanceOffset)
    {
        _activeMinDistanceOverride = minDistance;
        _activeDistanceOffsetOverride = distanceOffset;
        RecalculateDistanceInternal(bounds, false, true, minDistance, distanceOffset);
    }

    public void RecalculateDistanceKeepingCurrentDistance(Bounds bounds)
    {
        ClearDistanceOverrides();
        RecalculateDistanceInternal(bounds, true);
    }

    /// <summary>
    /// Stored relative to the target position so the pivot follows it; with no target the offset is
    /// cleared.
    /// </summary>
    public void SetFramingPivot(Vector3 worldPivot)
    {
        Initialize();
        if (_target == null)
        {
            _framingPivotOffset = Vector3.zero;
            return;
        }

        _framingPivotOffset = worldPivot - _target.position;
    }

    public void ClearFramingPivot()
    {
        Initialize();
        _framingPivotOffset = Vector3.zero;
    }

    /// <summary>
    /// Takes effect on the next frame and in later fits; SetTarget clears it.
    /// </summary>
    public void SetTargetFramingYOffsetOverride(float yOffset)
    {
        Initialize();
        _targetFramingYOffsetOverride = yOffset;
    }

    public void ClearTargetFramingOffsetOverride()
    {
        _targetFramingYOffsetOverride = null;
    }

    private void ClearDistanceOverrides()
    {
        _activeMinDistanceOverride = null;
        _activeDistanceOffsetOverride = null;
    }

    /// <summary>
    /// Fits a new rest distance, then either jumps to it or enables the lerp; does nothing when
    /// auto-distance is off. The floor is resolved before the fit so both use the same value.
    /// </summary>
    private void RecalculateDistanceInternal(Bounds? bounds, bool keepCurrentDistance, bool instant = false,
        float? minDistanceOverride = null, float? distanceOffsetOverride = null)
    {
        Initialize();
        if (!_autoDistance)
        {
            return;
        }

        // Captured before the fit so keepCurrentDistance compares against what is on screen now: a
        // fit of 2.5 with 3.2 shown keeps 3.2.
        float previousDistance = _currentDistance;
        float minDistance = minDistanceOverride ?? ActiveMinDistance;
        CalculateInitialDistance(bounds, minDistanceOverride, distanceOffsetOverride);
        if (keepCurrentDistance)
        {
            _distance = Mathf.Max(_distance, previousDistance);
        }

        _targetDistance = Mathf.Clamp(_distance, minDistance, _maxDistance);
        _targetOrthographicSize = ClampOrthographicSize(_orthographicSize);

        if (instant)
        {
            _currentDistance = _targetDistance;
            _currentOrthographicSize = _targetOrthographicSize;
            _lerpDistanceActive = false;
            // Placement reads Pivot and needs a target; without one, the new values show on the
            // first Update that has one.
            if (_target != null)
            {
                UpdateTransform();
            }

            return;
        }

        _lerpDistanceActive = true;
    }

    /// <summary>
    /// Jumps to the home angles and clamped rest distance, clearing the zoom offset and all motion;
    /// the framing pivot and overrides stay.
    /// </summary>
    public void ResetInstant()
    {
        Initialize();

        _pivotOffset = Vector3.zero;
        _currentYaw = _initialRotation.y;
        _currentPitch = _initialRotation.x;
        _currentDistance =
            Mathf.Clamp(_distance, ActiveMinDistance, _maxDistance);
        _currentOrthographicSize = ClampOrthographicSize(_orthographicSize);
        _targetDistance = _currentDistance;
        _targetOrthographicSize = _currentOrthographicSize;

        _rotationVelocity = Vector2.zero;
        _zoomVelocity = 0f;
        _lerpDistanceActive = false;
        UpdateTransform();
    }

    /// <summary>
    /// Keeps only the first snapshot; later calls are ignored until RestoreSavedView consumes it.
    /// </summary>
    public void SaveView()
    {
        Initialize();

        if (_hasSavedViewState)
        {
            return;
        }

        _savedViewState = new ViewState(this);
        _hasSavedViewState = true;
    }

    /// <summary>
    /// Uses world up unless the direction is within about 0.8 degrees of vertical (|dot| at least
    /// 0.9999), where world forward serves as up.
    /// </summary>
    public void SetViewDirection(Vector3 viewDirection, bool rememberCurrentView = false)
    {
        if (viewDirection.sqrMagnitude <= Epsilon)
        {
            return;
        }

        Vector3 upDirection = Mathf.Abs(Vector3.Dot(viewDirection.normalized, Vector3.up)) >= 0.9999f
            ? Vector3.forward
            : Vector3.up;
        SetViewDirection(viewDirection, upDirection, rememberCurrentView);
    }

    /// <summary>
    /// Looks along viewDirection and makes that the new home view; zoom is kept, motion and the
    /// zoom offset are cleared, and the input time is reset so auto-return waits the full delay.
    /// </summary>
    public void SetViewDirection(Vector3 viewDirection, Vector3 upDirection, bool rememberCurrentView = false)
    {
        if (viewDirection.sqrMagnitude <= Epsilon)
        {
            return;
        }

        Initialize();
        if (rememberCurrentView)
        {
            SaveView();
        }

        Vector3 normalizedViewDirection = viewDirection.normalized;
        // A zero-length up falls back to world up; an up nearly parallel to the view becomes
        // forward, or right when the view itself lies along forward.
        Vector3 normalizedUp = upDirection.sqrMagnitude <= Epsilon ? Vector3.up : upDirection.normalized;
        if (Mathf.Abs(Vector3.Dot(normalizedViewDirection, normalizedUp)) >= 0.9999f)
        {
            normalizedUp = Mathf.Abs(Vector3.Dot(normalizedViewDirection, Vector3.forward)) >= 0.9999f
                ? Vector3.right
                : Vector3.forward;
        }

        Quaternion viewRotation = Quaternion.LookRotation(normalizedViewDirection, normalizedUp);
        Vector3 viewEuler = viewRotation.eulerAngles;
        // DeltaAngle maps the Euler x from 0..360 to -180..180, so looking slightly up reads as
        // -10 instead of 350.
        _currentPitch = Mathf.DeltaAngle(0f, viewEuler.x);
        _currentYaw = viewEuler.y;
        _initialRotation = new Vector3(_currentPitch, _currentYaw, 0f);

        _pivotOffset = Vector3.zero;
        _rotationVelocity = Vector2.zero;
        _zoomVelocity = 0f;
        _inputActive = false;
        _lerpDistanceActive = false;
        _targetDistance = _currentDistance;
        _targetOrthographicSize = _currentOrthographicSize;
        _lastInputTime = Time.time;

        // Clamped before placing, so a direction outside the limits lands on the nearest allowed
        // angle.
        ClampValues();
        UpdateTransform();
    }

    /// <summary>
    /// Writes the snapshot back, clears motion and consumes it, so a second call does nothing until
    /// SaveView runs again.
    /// </summary>
    public void RestoreSavedView()
    {
        if (!_hasSavedViewState)
        {
            return;
        }

        // The overrides are restored first because ActiveMinDistance, used in the clamps below,
        // reads them.
        _activeMinDistanceOverride = _savedViewState.ActiveMinDistanceOverride;
        _activeDistanceOffsetOverride = _savedViewState.ActiveDistanceOffsetOverride;
        _pivotOffset = _savedViewState.PivotOffset;
        _framingPivotOffset = _savedViewState.FramingPivotOffset;
        _initialRotation = _savedViewState.InitialRotation;
        _targetFramingYOffsetOverride = _savedViewState.TargetFramingYOffsetOverride;
        _currentYaw = _savedViewState.CurrentYaw;
        _currentPitch = _savedViewState.CurrentPitch;
        _currentDistance = Mathf.Clamp(_savedViewState.CurrentDistance, ActiveMinDistance, _maxDistance);
        _currentOrthographicSize = ClampOrthographicSize(_savedViewState.CurrentOrthographicSize);
        _distance = Mathf.Clamp(_savedViewState.Distance, ActiveMinDistance, _maxDistance);
        _orthographicSize = ClampOrthographicSize(_savedViewState.OrthographicSize);
        _targetDistance = _currentDistance;
        _targetOrthographicSize = _currentOrthographicSize;
        _rotationVelocity = Vector2.zero;
        _zoomVelocity = 0f;
        _inputActive = false;
        _lerpDistanceActive = false;
        _lastInputTime = Time.time;
        ClampValues();
        UpdateTransform();
        _hasSavedViewState = false;
    }

    public void SetActive(bool active)
    {
        // Cinemachine gives control to the active virtual camera with the highest priority, so 1
        // and 0 hand the view to or away from this one.
        _cam.Priority = active ? 1 : 0;
    }

    /// <summary>
    /// Snapshot of the values RestoreSavedView writes back, read straight from the camera's private
    /// fields; velocities and the lerp state are not kept.
    /// </summary>
    private readonly struct ViewState
    {
        public readonly float CurrentYaw;
        public readonly float CurrentPitch;
        public readonly float CurrentDistance;
        public readonly float CurrentOrthographicSize;
        public readonly float Distance;
        public readonly float OrthographicSize;
        public readonly Vector3 PivotOffset;
        public readonly Vector3 FramingPivotOffset;
        public readonly Vector3 InitialRotation;
        public readonly float? ActiveMinDistanceOverride;
        public readonly float? ActiveDistanceOffsetOverride;
        public readonly float? TargetFramingYOffsetOverride;

        public ViewState(OrbitCamera orbitCamera)
        {
            CurrentYaw = orbitCamera._currentYaw;
            CurrentPitch = orbitCamera._currentPitch;
            CurrentDistance = orbitCamera._currentDistance;
            CurrentOrthographicSize = orbitCamera._currentOrthographicSize;
            Distance = orbitCamera._distance;
            OrthographicSize = orbitCamera._orthographicSize;
            PivotOffset = orbitCamera._pivotOffset;
            FramingPivotOffset = orbitCamera._framingPivotOffset;
            InitialRotation = orbitCamera._initialRotation;
            ActiveMinDistanceOverride = orbitCamera._activeMinDistanceOverride;
            ActiveDistanceOffsetOverride = orbitCamera._activeDistanceOffsetOverride;
            TargetFramingYOffsetOverride = orbitCamera._targetFramingYOffsetOverride;
        }
    }
}
