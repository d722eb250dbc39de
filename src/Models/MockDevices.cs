/*
 * Stands in for two measuring devices in a Unity scene, answering async angle, battery, XYZ,
 * distance, single-measure, continuous-measure and dial-indicator requests from two
 * inspector-configured MockDevice objects. Readings come from each device's rotation: a sine of
 * that angle with optional random amplitude, spike and angle noise added. Continuous measurement
 * keeps one session per device type. StartMeasureContinuous seeds it, GetMeasureState and
 * StopMeasureContinuous append samples interpolated up to the current rotation, SetDataFilter
 * thins them, and GetMeasureData pages the result. Update pushes inspector rotation, distance and
 * RMSE thresholds to the devices and TelmeZaAlgorithms, and handles keyboard and pointer-drag
 * rotation.
 */
#nullable enable
using System;
using System.Collections.Generic;
using API.CommandProtocol;
using API.DeviceService;
using API.UnitCommands;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using UnityEngine;
using UnityEngine.InputSystem;
using Views;
using Random = UnityEngine.Random;
using CommandStatus = API.CommandProtocol.CommandStatus;

namespace Models
{
    public class MockDevices : MonoBehaviour
    {
        /// <summary>
        /// Wait in milliseconds that ReadDialIndicatorValue applies before it answers.
        /// </summary>
        private const int DIAL_INDICATOR_RESPONSE_DELAY_MS = 500;
        /// <summary>
        /// Both devices receive this value in Update only when it differs from _previousRotations,
        /// so keyboard or drag rotation is not overwritten every frame.
        /// </summary>
        [SerializeField, HeaderAttribute("Rotation of two devices"), Range(-360, 360)]
        private float _rotations;
        [SerializeField]
        private bool _disableRotation;
        [SerializeField, HeaderAttribute(("Dial indicator"))]
        private float _dialIndicatorValue;
        /// <summary>
        /// When true, ReadDialIndicatorValue draws from the min/max range instead of returning
        /// _dialIndicatorValue; each of the two setters below switches it.
        /// </summary>
        [SerializeField]
        private bool _useRandomDialIndicatorValue;

        [SerializeField]
        private float _randomDialIndicatorMin = -1.0f;

        [SerializeField]
        private float _randomDialIndicatorMax = 1.0f;
        /// <summary>
        /// While rotation is enabled, Update copies this into both devices' distance every frame,
        /// overriding any distance set elsewhere.
        /// </summary>
        [Range(80, 1000)]
        public float _distance = 100f;
        /// <summary>
        /// These five values go to TelmeZaAlgorithms.SetSmallSampleThresholds, and Update resends
        /// them whenever one is edited at runtime.
        /// </summary>
        [SerializeField, HeaderAttribute("RMSE thresholds"), Min(0f)]
        private float _smallSampleImprovementRatioThreshold = 0.8f;
        [SerializeField, Min(0f)]
        private float _smallSampleSeparationRatioThreshold = 1.2f;
        [SerializeField, Min(0f)]
        private float _smallSampleOmittedResidualRatioThreshold = 1.3f;
        [SerializeField, Min(0f)]
        private float _smallSampleSignalConfidencePreservationRatioThreshold = 0.8f;
        [SerializeField, Min(0f)]
        private float _minSignalSignificanceThreshold = 3f;

        /// <summary>
        /// Last inspector rotation pushed to the devices; it starts at 0, so a non-zero _rotations
        /// is applied on the first Update.
        /// </summary>
        private float _previousRotations;
        /// <summary>
        /// True while TelmeZaAlgorithms holds this component's thresholds; the _lastApplied fields
        /// record what was sent so edits can be detected.
        /// </summary>
        private bool _hasAppliedRmseThresholds;
        private float _lastAppliedSmallSampleImprovementRatioThreshold;
        private float _lastAppliedSmallSampleSeparationRatioThreshold;
        private float _lastAppliedSmallSampleOmittedResidualRatioThreshold;
        private float _lastAppliedSmallSampleSignalConfidencePreservationRatioThreshold;
        private float _lastAppliedMinSignalSignificanceThreshold;
        [SerializeField]
        private MockDevice _vls = null!;
        [SerializeField]
        private MockDevice _vlm = null!;
        private bool IsRotationEnabled => !_disableRotation;
        /// <summary>
        /// Spacing in degrees between interpolated samples in AppendContinuousSegment.
        /// </summary>
        private const double CONTINUOUS_SAMPLE_STEP_ANGLE = 0.1;
        /// <summary>
        /// Rotation changes below this many degrees count as no movement; SetDataFilter also adds
        /// it as a tolerance so accumulated travel a hair under the filter level still qualifies.
        /// </summary>
        private const double MIN_CONTINUOUS_ANGLE_DELTA = 0.01;

        // base mock data for Mock devices
        public (MockDevice vlm, MockDevice vls) InitializeBaseMockData() => (_vlm, _vls);

        /// <summary>
        /// Setting a fixed value turns random mode off, so the next read returns exactly this
        /// value.
        /// </summary>
        public void SetDialIndicatorValue(float value)
        {
            _dialIndicatorValue = value;
            _useRandomDialIndicatorValue = false;
        }

        /// <summary>
        /// Bounds are ordered first, so (1, -1) and (-1, 1) give the same range.
        /// </summary>
        public void SetRandomDialIndicatorRange(float min, float max)
        {
            _randomDialIndicatorMin = Math.Min(min, max);
            _randomDialIndicatorMax = Math.Max(min, max);
            _useRandomDialIndicatorValue = true;
        }

        /// <summary>
        /// The float picked here is converted implicitly to the success case of the result.
        /// </summary>
        public async UniTask<VLResult<float, Failure>> ReadDialIndicatorValue()
        {
            await UniTask.Delay(DIAL_INDICATOR_RESPONSE_DELAY_MS);

            return _useRandomDialIndicatorValue
                ? Random.Range(_randomDialIndicatorMin, _randomDialIndicatorMax)
                : _dialIndicatorValue;
        }

        /// <summary>
        /// Device types other than Vlm all map to _vls.
        /// </summary>
        public async UniTask<VLResult<ParsedResponse<float>, Failure>> GetBattery(Device device)
        {
            await UniTask.Delay(10);
            var mockDevice = device.Type == VlDeviceType.Vlm ? _vlm : _vls;
            return new ParsedResponse<float>
            {
                Status = CommandStatus.MockStatus(),
                Data = mockDevice.battery
            };
        }

        public BluetoothConnectionQulaity GetConnectionQuality(Device device)
        {
            return device.Type == VlDeviceType.Vlm ? _vlm.connectionQaulity : _vls.connectionQaulity;
        }

        /// <summary>
        /// Writes the mock's correction values onto the passed Device as a side effect. The noise
        /// term is uniform in [-rndPhaseFactor, rndPhaseFactor): with factor 0.5 and NextDouble
        /// 0.25 it is 0.25*0.5*2-0.5 = -0.25 degrees.
        /// </summary>
        public async UniTask<VLResult<ParsedResponse<double>, Failure>> GetAngle(Device device, bool _)
        {
            await UniTask.Delay(10);
            var mockDevice = device.Type == VlDeviceType.Vlm ? _vlm : _vls;
            device.AxesShift = mockDevice.inclinometerCorrection;
            device.OrthogonalAxesCorrection = mockDevice.orthogonalCorrection;
            var rdnPhase = (float)(new System.Random().NextDouble() * mockDevice.rndPhaseFactor * 2 - mockDevice.rndPhaseFactor);
            var angle = TelmeZaAlgorithms.NormalizeAngle(mockDevice.rotation + rdnPhase);
            return new ParsedResponse<double>
            {
                Status = CommandStatus.MockStatus(),
                Data = angle
            };
        }

        /// <summary>
        /// Goes through GetAngle so the same noise and corrections apply; a failure there is
        /// returned unchanged, and the distance component is always 0.
        /// </summary>
        public async UniTask<VLResult<ParsedResponse<(short CosValue, short SinValue, short Distance)>, Failure>> GetXYZ(Device device, bool _)
        {
            if (!(await GetAngle(device, true)).TryPick(out var response, out var failure))
                return failure;

            // The cos/sin conversion depends on which device is passed, through ToVLDevice.
            var (cosValue, sinValue) = TelmeZaAlgorithms.ConvertDegreesToCosSin(device.ToVLDevice(), response.Data);

            return new ParsedResponse<(short CosValue, short SinValue, short Distance)>
            {
                Status = CommandStatus.MockStatus(),
                Data = (cosValue, sinValue, 0)
            };
        }

        /// <summary>
        /// No delay here, so the task completes synchronously.
        /// </summary>
        public async UniTask<ParsedResponse<double>> GetDistance(Device device)
        {
            var mockDevice = device.Type == VlDeviceType.Vlm ? _vlm : _vls;
            return new ParsedResponse<double>
            {
                Status = CommandStatus.MockStatus(),
                Data = mockDevice.distance
            };
        }

        /// <summary>
        /// Resets this device type's session and seeds RawData with one sample at the current
        /// rotation, so later polls interpolate from that angle. A pointsCount of zero or less
        /// leaves the session without a sample limit.
        /// </summary>
        public async UniTask<VLResult<CommandStatus, Failure>> StartMeasureContinuous(
            Device device, uint accumulationTime, ushort timeout, short pointsCount, byte minStep, bool useLDM)
        {
            await UniTask.CompletedTask;

            var mockDevice = GetMockDevice(device);
            var session = GetContinuousSession(device);
            var startAngle = TelmeZaAlgorithms.NormalizeAngle(mockDevice.rotation);
            var firstSample = CreateContinuousMeasure(device, mockDevice, startAngle, useLDM);

            session.IsStarted = true;
            session.UseLdm = useLDM;
            session.PointsLimit = pointsCount;
            session.PreviousAngle = startAngle;
            session.LastMeasure = firstSample;
            // FilteredData must be cleared because OutputData prefers it when non-empty; stale
            // results from an earlier run would otherwise be paged by GetMeasureData.
            session.RawData.Clear();
            session.FilteredData.Clear();
            session.RawData.Add(firstSample);

            return CommandStatus.MockStatus();
        }

        /// <summary>
        /// Each poll appends the samples that cover rotation since the previous poll and reports
        /// the latest one with command code 2; a session that was never started gets a warning
        /// Failure.
        /// </summary>
        public async UniTask<VLResult<ParsedResponse<IntermediateMeasureData>, Failure>> GetMeasureState(Device device)
        {
            await UniTask.Delay(10);
            var session = GetContinuousSession(device);

            if (!session.IsStarted)
            {
                return new Failure(
                    "MockMeasureContinuous",
                    $"Continuous measurement is not started for {device.Type}.",
                    FailureType.Warning);
            }

            AppendContinuousSegment(device, session);
            return CreateIntermediateMeasureResponse(device, session, 2);
        }

        /// <summary>
        /// The final segment is appended before IsStarted is cleared, so movement since the last
        /// poll is kept; the samples stay available to SetDataFilter and GetMeasureData afterwards.
        /// </summary>
        public async UniTask<VLResult<ParsedResponse<IntermediateMeasureData>, Failure>> StopMeasureContinuous(Device device)
        {
            await UniTask.Delay(10);
            var session = GetContinuousSession(device);

            if (!session.IsStarted)
            {
                return new Failure(
                    "MockMeasureContinuous",
                    $"Continuous measurement is not started for {device.Type}.",
                    FailureType.Warning);
            }

            AppendContinuousSegment(device, session);
            session.IsStarted = false;
            return CreateIntermediateMeasureResponse(device, session, 3);
        }

        /// <summary>
        /// Pages OutputData in blocks of MAX_DATA_COUNT. If that were 50 with 120 samples, block 2
        /// starts at 100 and holds 20, and block 3 starts at 150, past the end, and comes back
        /// empty.
        /// </summary>
        public async UniTask<VLResult<ParsedResponse<FinalMeasureDataPackage>, Failure>> GetMeasureData(
            Device device, byte blockId)
        {
            await UniTask.CompletedTask;

            var session = GetContinuousSession(device);
            var source = session.OutputData;
            var startIndex = blockId * FinalMeasureDataPackage.MAX_DATA_COUNT;
            // A start index at or past the end yields 0 instead of a negative count, which
            // GetRange would reject.
            var remainingCount = startIndex >= source.Count ? 0 : Math.Min(FinalMeasureDataPackage.MAX_DATA_COUNT, source.Count - startIndex);
            var package = new FinalMeasureDataPackage
            {
                PackageId = blockId,
                DataCount = (byte)remainingCount,
                Data = remainingCount == 0 ? new List<SingleMeasureData>() : source.GetRange(startIndex, remainingCount)
            };

            return new ParsedResponse<FinalMeasureDataPackage>(CommandStatus.MockStatus(), package);
        }

        /// <summary>
        /// Rebuilds FilteredData from RawData and returns how many samples were kept. Level 0 keeps
        /// everything. Otherwise the first sample is kept, then each sample where the summed
        /// angular travel since the last kept one reaches filterLevel minus 0.01 degrees. With
        /// level 1 and samples every 0.1 degree, about every tenth sample is kept.
        /// </summary>
        public async UniTask<VLResult<ParsedResponse<ushort>, Failure>> SetDataFilter(Device device, byte filterLevel)
        {
            await UniTask.CompletedTask;

            var session = GetContinuousSession(device);
            session.FilteredData.Clear();

            if (session.RawData.Count == 0)
                return new ParsedResponse<ushort>(CommandStatus.MockStatus(), 0);

            if (filterLevel == 0)
            {
                session.FilteredData.AddRange(session.RawData);
                return new ParsedResponse<ushort>(CommandStatus.MockStatus(), (ushort)session.FilteredData.Count);
            }

            session.FilteredData.Add(session.RawData[0]);
            var lastAngle = session.RawData[0].Angle(device.ToVLDevice());
            var accumulatedAngleDelta = 0.0;

            for (var index = 1; index < session.RawData.Count; index++)
            {
                var currentAngle = session.RawData[index].Angle(device.ToVLDevice());
                // DeltaAngle gives the shortest signed difference, so 359.9 to 0.1 adds 0.2 rather
                // than 359.8, and Abs makes reversals add travel too.
                accumulatedAngleDelta += Math.Abs(Mathf.DeltaAngle((float)lastAngle, (float)currentAngle));
                lastAngle = currentAngle;

                if (accumulatedAngleDelta + MIN_CONTINUOUS_ANGLE_DELTA < filterLevel)
                    continue;

                session.FilteredData.Add(session.RawData[index]);
                accumulatedAngleDelta = 0;
            }

            return new ParsedResponse<ushort>(CommandStatus.MockStatus(), (ushort)session.FilteredData.Count);
        }

        /// <summary>
        /// Single random source for the noise in CalculateMockMeasurement, used by both single and
        /// continuous measurements.
        /// </summary>
        private readonly System.Random _randContinuous = new();
        /// <summary>
        /// Sessions exist only for these two keys; GetContinuousSession's dictionary lookup throws
        /// KeyNotFoundException for any other device type.
        /// </summary>
        private readonly Dictionary<VlDeviceType, MockContinuousSession> _continuousSessions = new()
        {
            [VlDeviceType.Vlm] = new MockContinuousSession(),
            [VlDeviceType.Vls] = new MockContinuousSession()
        };

        private sealed class MockContinuousSession
        {
            public bool IsStarted;
            public bool UseLdm;
            /// <summary>
            /// Zero or negative means no limit, since every check requires PointsLimit &gt; 0.
            /// </summary>
            public short PointsLimit;
            /// <summary>
            /// Normalized angle the next appended segment interpolates from.
            /// </summary>
            public double PreviousAngle;
            /// <summary>
            /// Null only before the first sample; CreateIntermediateMeasureResponse adds one before
            /// reading .Value.
            /// </summary>
            public SingleMeasureData? LastMeasure;
            public readonly List<SingleMeasureData> RawData = new();
            public readonly List<SingleMeasureData> FilteredData = new();

            /// <summary>
            /// Once SetDataFilter keeps anything, paging switches from raw to filtered samples.
            /// </summary>
            public List<SingleMeasureData> OutputData => FilteredData.Count > 0 ? FilteredData : RawData;
        }

        /// <summary>
        /// Returns the current single measurement with index 0 after a short delay.
        /// </summary>
        public async UniTask<VLResult<(ParsedResponse<MeasureData> measure, uint index), Failure>> Measure(Device device, MeasureSettings _, uint __)
        {
            await UniTask.Delay(10);

            return (CreateMeasurement(device), 0);
        }

        /// <summary>
        /// Uses the same noise model as continuous samples at the device's current rotation; the
        /// angle stored is the noisy one.
        /// </summary>
        public ParsedResponse<MeasureData> CreateMeasurement(Device device)
        {
            var mockDevice = GetMockDevice(device);
            var (angle, measure) =
                CalculateMockMeasurement(mockDevice,
                    TelmeZaAlgorithms.NormalizeAngle(mockDevice.rotation));

            return new ParsedResponse<MeasureData>
            {
                Status = CommandStatus.MockStatus(),
                Data = MeasureData.FromMock(device.ToVLDevice(), measure, angle)
            };
        }

        /// <summary>
        /// Vlm updates _vlm; every other type updates _vls.
        /// </summary>
        public void SetRandomLaserValue(VlDeviceType device = VlDeviceType.Vlm, float min = -3, float max = 3)
        {
            if (device == VlDeviceType.Vlm)
                _vlm.laserValue = Random.Range(min, max);
            else
                _vls.laserValue = Random.Range(min, max);
        }

        private MockDevice GetMockDevice(Device device) => device.Type == VlDeviceType.Vlm ? _vlm : _vls;

        private MockContinuousSession GetContinuousSession(Device device) => _continuousSessions[device.Type];

        /// <summary>
        /// Fills the gap from PreviousAngle to the current rotation with evenly spaced samples.
        /// From 350 to 10, DeltaAngle is +20, giving about 200 steps of 0.1 degree that wrap
        /// through 360 and end at 10.
        /// </summary>
        private void AppendContinuousSegment(Device device, MockContinuousSession session)
        {
            // Once the limit is reached, nothing is appended and PreviousAngle stays put.
            if (session.PointsLimit > 0 && session.RawData.Count >= session.PointsLimit)
                return;

            var mockDevice = GetMockDevice(device);
            var currentAngle = TelmeZaAlgorithms.NormalizeAngle(mockDevice.rotation);
            var angleDelta = Mathf.DeltaAngle((float)session.PreviousAngle, (float)currentAngle);

            // Tiny movements only move the baseline forward, so jitter adds no samples.
            if (Math.Abs(angleDelta) < MIN_CONTINUOUS_ANGLE_DELTA)
            {
                session.PreviousAngle = currentAngle;
                return;
            }

            // At least one step is taken; step starts at 1 so the already recorded start angle is
            // not repeated, and the last step lands on the current angle.
            var steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(angleDelta) / CONTINUOUS_SAMPLE_STEP_ANGLE));
            for (var step = 1; step <= steps; step++)
            {
                if (session.PointsLimit > 0 && session.RawData.Count >= session.PointsLimit)
                    break;

                var sampleAngle = TelmeZaAlgorithms.NormalizeAngle(
                    session.PreviousAngle + angleDelta * step / steps);
                var measure = CreateContinuousMeasure(device, mockDevice, sampleAngle, session.UseLdm);
                session.RawData.Add(measure);
                session.LastMeasure = measure;
            }

            // Updated even when the loop stopped early at the limit.
            session.PreviousAngle = currentAngle;
        }

        /// <summary>
        /// Adds a sample at PreviousAngle if RawData is empty, so LastMeasure.Value below always
        /// has a value.
        /// </summary>
        private ParsedResponse<IntermediateMeasureData> CreateIntermediateMeasureResponse(
            Device device, MockContinuousSession session, byte cmdCode)
        {
            if (session.RawData.Count == 0)
            {
                var fallback = CreateContinuousMeasure(device, GetMockDevice(device), session.PreviousAngle, session.UseLdm);
                session.RawData.Add(fallback);
                session.LastMeasure = fallback;
            }

            var limitReached = session.PointsLimit > 0 && session.RawData.Count >= session.PointsLimit;
            var data = new IntermediateMeasureData
            {
                LastMeasure = session.LastMeasure.Value,
                PointsCount = (short)session.RawData.Count,
                CmdCode = cmdCode
            };
            // SingleMeasureData is a struct (its nullable form exposes .Value), so this changes
            // only the copy in data, not the sample stored in the session; the status carries
            // whether the points limit was hit.
            data.LastMeasure.Status = MeasureStatus.MockStatus(limitReached);
            return new ParsedResponse<IntermediateMeasureData>(CommandStatus.MockStatus(), data);
        }

        /// <summary>
        /// Center shifts the reading by LASER_VALUE_BOUNDARY.max and scales it by 1000, then floors
        /// it: with max 3 and a reading of -0.5 it is floor(2500) = 2500. Distance is filled only
        /// for LDM, rounded and clamped at 0.
        /// </summary>
        private SingleMeasureData CreateContinuousMeasure(Device device, MockDevice mock, double sampleAngle,
            bool useLdm)
        {
            var (angle, measure) = CalculateMockMeasurement(mock, sampleAngle);
            var (cosValue, sinValue) = TelmeZaAlgorithms.ConvertDegreesToCosSin(device.ToVLDevice(), angle);

            return new SingleMeasureData
            {
                Status = MeasureStatus.MockStatus(),
                Center = (short)Math.Floor((measure + Measurement.LASER_VALUE_BOUNDARY.max) * 1000),
                X = cosValue,
                Y = sinValue,
                Z = 0,
                MLevel = 170,
                Distance = useLdm ? (ushort)Math.Max(0, Math.Round(mock.distance)) : (ushort)0
            };
        }

        /// <summary>
        /// Reading is laserValue + (amplitude + noise) * sin(angle + phase): laserValue 0.2,
        /// amplitude 1, phase 90 and angle 0 give 0.2 + sin 90° = 1.2. A spike may then be added.
        /// The returned angle gets ±rndPhaseFactor jitter, but the reading uses the angle without
        /// jitter.
        /// </summary>
        private (double angle, double measure) CalculateMockMeasurement(MockDevice mockDevice, double sampleAngle)
        {
            var normalizedSampleAngle = TelmeZaAlgorithms.NormalizeAngle(sampleAngle);
            // NextDouble is below 1, so a probability of 1 or more always adds amplitude noise.
            var rdnAmplitude = _randContinuous.NextDouble() <= mockDevice.rndAmplitudeProbability
                ? _randContinuous.NextDouble() * mockDevice.rndAmplitudeFactor * 2 - mockDevice.rndAmplitudeFactor
                : 0;
            var amplitude = mockDevice.amplitude + rdnAmplitude;
            var radians = TelmeZaAlgorithms.NormalizeAngle(normalizedSampleAngle + mockDevice.phase) * Math.PI / 180;
            var measure = mockDevice.laserValue + amplitude * Math.Sin(radians);

            if (_randContinuous.NextDouble() <= mockDevice.laserSpikeProbability)
                measure += _randContinuous.NextDouble() * mockDevice.laserSpikeFactor * 2 - mockDevice.laserSpikeFactor;

            var angleNoise = _randContinuous.NextDouble() * mockDevice.rndPhaseFactor * 2 - mockDevice.rndPhaseFactor;
            return (TelmeZaAlgorithms.NormalizeAngle(normalizedSampleAngle + angleNoise), measure);
        }

        /// <summary>
        /// Camera.main is cached here and looked up again later wherever it is still null.
        /// </summary>
        private void Awake()
        {
            _mainCamera = Camera.main;
        }

        /// <summary>
        /// force resends the thresholds even if the cached values match. Colliders are added only
        /// when rotation is enabled and the head objects were found.
        /// </summary>
        public void Enable()
        {
            ApplyRmseThresholdsIfChanged(force: true);

            TryInitializeRotationViews();

            if (_mainCamera == null)
                _mainCamera = Camera.main;

            gameObject.SetActive(true);
            if (IsRotationEnabled)
                AddRotationColliders();
        }

        /// <summary>
        /// Thresholds are reset before deactivation; SetActive(false) then triggers OnDisable,
        /// whose reset returns early because the flag is already cleared. Removing the colliders
        /// keeps the heads from being picked by raycasts.
        /// </summary>
        public void Disable()
        {
            ResetRmseThresholdsToDefaults();

            gameObject.SetActive(false);

            if (_headS != null && _headS.TryGetComponent(out CapsuleCollider capsuleCollider))
                Destroy(capsuleCollider);
            if (_headM != null && _headM.TryGetComponent(out CapsuleCollider capsuleCollider2))
                Destroy(capsuleCollider2);
        }

        /// <summary>
        /// Keeps TelmeZaAlgorithms from holding this component's thresholds after it stops running;
        /// the flag makes repeated resets do nothing.
        /// </summary>
        private void OnDisable()
        {
            ResetRmseThresholdsToDefaults();
        }

        private void OnDestroy()
        {
            ResetRmseThresholdsToDefaults();
        }

        public void EnableRotation()
        {
            SetRotationEnabled(true);
        }

        public void DisableRotation()
        {
            SetRotationEnabled(false);
        }

        /// <summary>
        /// Enabling adds colliders only when the object is active in the hierarchy; disabling
        /// removes them so the heads can no longer be dragged.
        /// </summary>
        public void SetRotationEnabled(bool enabled)
        {
            _disableRotation = !enabled;

            if (enabled)
            {
                TryInitializeRotationViews();

                if (gameObject.activeInHierarchy)
                    AddRotationColliders();
            }
            else
            {
                if (_headS != null && _headS.TryGetComponent(out CapsuleCollider capsuleCollider))
                    Destroy(capsuleCollider);
                if (_headM != null && _headM.TryGetComponent(out CapsuleCollider capsuleCollider2))
                    Destroy(capsuleCollider2);
            }
        }

        /// <summary>
        /// Head objects whose CapsuleColliders are the raycast targets for dragging;
        /// TryInitializeRotationViews fills them from HeadsView when any is missing.
        /// </summary>
        [SerializeField, HeaderAttribute("Touch/Mouse Rotation")]
        private GameObject? _headS;
        [SerializeField]
        private GameObject? _headM;
        [SerializeField]
        private Transform? _pivotHeadS;
        [SerializeField]
        private Transform? _pivotHeadM;
        [SerializeField]
        private LayerMask _layerHead;
        /// <summary>
        /// _currentDevice is non-null while a drag is in progress; _currentPivot is the transform
        /// whose screen position the pointer angle is measured around.
        /// </summary>
        private Camera? _mainCamera;
        private MockDevice? _currentDevice;
        private Transform? _currentPivot;
        /// <summary>
        /// Thresholds are checked before the rotation guard, so inspector edits apply even with
        /// rotation disabled.
        /// </summary>
        private void Update()
        {
            ApplyRmseThresholdsIfChanged();

            if (!IsRotationEnabled)
                return;

            if (_rotations != _previousRotations)
            {
                _vls.rotation = _rotations;
                _vlm.rotation = _rotations;
                _previousRotations = _rotations;
            }

            _vls.distance = _distance;
            _vlm.distance = _distance;

            RotateWithTouch();
        }

        /// <summary>
        /// Returns early when all four references are set; otherwise all four are replaced, using
        /// each HeadsView head as the pivot and its first child as the draggable object.
        /// </summary>
        private void TryInitializeRotationViews()
        {
            if (!IsRotationEnabled)
                return;

            if (_headM != null && _headS != null && _pivotHeadM != null && _pivotHeadS != null)
                return;

            if (!HeadsView.Instance)
                return;

            _headM = HeadsView.Instance.HeadM.GetChild(0).gameObject;
            _headS = HeadsView.Instance.HeadS.GetChild(0).gameObject;
            _pivotHeadM = HeadsView.Instance.HeadM;
            _pivotHeadS = HeadsView.Instance.HeadS;
        }

        /// <summary>
        /// Components are added only when missing, so repeated Enable or SetRotationEnabled calls
        /// do not stack colliders.
        /// </summary>
        private void AddRotationColliders()
        {
            if (_headS == null || _headM == null)
                return;

            if (!_headS.TryGetComponent<CapsuleCollider>(out _))
                _headS.AddComponent<CapsuleCollider>();
            if (!_headM.TryGetComponent<CapsuleCollider>(out _))
                _headM.AddComponent<CapsuleCollider>();
        }

        /// <summary>
        /// Each key press turns both devices by 45 degrees without normalizing and without touching
        /// _rotations, so Update does not revert it.
        /// </summary>
        private void RotateWithTouch()
        {
            if (Keyboard.current != null)
            {
                if (Keyboard.current.leftArrowKey.wasPressedThisFrame || Keyboard.current.aKey.wasPressedThisFrame)
                {
                    _vlm.rotation -= 45;
                    _vls.rotation -= 45;
                }
            }

            if (Keyboard.current != null)
            {
                if (Keyboard.current.rightArrowKey.wasPressedThisFrame || Keyboard.current.dKey.wasPressedThisFrame)
                {
                    _vlm.rotation += 45;
                    _vls.rotation += 45;
                }
            }

            if (_mainCamera == null)
                _mainCamera = Camera.main;

            if (Pointer.current == null)
            {
                return;
            }

            // A drag starts only when none is active and the pointer press hits the head layer
            // within 70 units; a hit named "head_S" selects _vls, any other hit _vlm.
            if (Pointer.current.press.wasPressedThisFrame && _currentDevice == null &&
                Physics.Raycast(_mainCamera!.ScreenPointToRay(Pointer.current.position.ReadValue()), out var hit, 70,
                    _layerHead))
            {
                _currentDevice = hit.collider.gameObject.name == "head_S" ? _vls : _vlm;
                _currentPivot = hit.collider.gameObject.name == "head_S" ? _pivotHeadS : _pivotHeadM;
            }

            if (_currentDevice != null)
            {
                // Angle of the pivot seen from the pointer in screen space, mapped to rotation as
                // -angle - 90 and truncated to int: a pointer left of the pivot gives atan2 0 and
                // rotation -90. Both devices turn together whichever head was picked.
                var pivot = _mainCamera!.WorldToScreenPoint(_currentPivot!.position) -
                            (Vector3)Pointer.current.position.ReadValue();
                var degreeAngle = Mathf.Atan2(pivot.y, pivot.x) * Mathf.Rad2Deg;
                SetRotations((int)-degreeAngle - 90);
            }

            if (Pointer.current.press.wasReleasedThisFrame && _currentDevice != null)
                _currentDevice = null;
        }

        /// <summary>
        /// Writing _rotations as well keeps Update's inspector sync from reverting the new
        /// rotation.
        /// </summary>
        public void SetRotations(float rotation)
        {
            rotation = (float)TelmeZaAlgorithms.NormalizeAngle(rotation);
            _rotations = rotation;
            _vlm.rotation = rotation;
            _vls.rotation = rotation;
        }

        /// <summary>
        /// Skips only when thresholds were already applied and every field still approximately
        /// matches what was sent; any single change resends all five.
        /// </summary>
        private void ApplyRmseThresholdsIfChanged(bool force = false)
        {
            if (!force &&
                _hasAppliedRmseThresholds &&
                Mathf.Approximately(_lastAppliedSmallSampleImprovementRatioThreshold, _smallSampleImprovementRatioThreshold) &&
                Mathf.Approximately(_lastAppliedSmallSampleSeparationRatioThreshold, _smallSampleSeparationRatioThreshold) &&
                Mathf.Approximately(_lastAppliedSmallSampleOmittedResidualRatioThreshold, _smallSampleOmittedResidualRatioThreshold) &&
                Mathf.Approximately(_lastAppliedSmallSampleSignalConfidencePreservationRatioThreshold, _smallSampleSignalConfidencePreservationRatioThreshold) &&
                Mathf.Approximately(_lastAppliedMinSignalSignificanceThreshold, _minSignalSignificanceThreshold))
                return;

            TelmeZaAlgorithms.SetSmallSampleThresholds(
                _smallSampleImprovementRatioThreshold,
                _smallSampleSeparationRatioThreshold,
                _smallSampleOmittedResidualRatioThreshold,
                _smallSampleSignalConfidencePreservationRatioThreshold,
                _minSignalSignificanceThreshold);

            _hasAppliedRmseThresholds = true;
            _lastAppliedSmallSampleImprovementRatioThreshold = _smallSampleImprovementRatioThreshold;
            _lastAppliedSmallSampleSeparationRatioThreshold = _smallSampleSeparationRatioThreshold;
            _lastAppliedSmallSampleOmittedResidualRatioThreshold = _smallSampleOmittedResidualRatioThreshold;
            _lastAppliedSmallSampleSignalConfidencePreservationRatioThreshold = _smallSampleSignalConfidencePreservationRatioThreshold;
            _lastAppliedMinSignalSignificanceThreshold = _minSignalSignificanceThreshold;
        }

        /// <summary>
        /// Does nothing unless this component applied thresholds, so the library is reset only once
        /// per apply.
        /// </summary>
        private void ResetRmseThresholdsToDefaults()
        {
            if (!_hasAppliedRmseThresholds)
                return;

            TelmeZaAlgorithms.ResetSmallSampleThresholds();
            _hasAppliedRmseThresholds = false;
        }
    }
}
