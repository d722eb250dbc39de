/*
 * Drives one alignment measurement session as a scene singleton, choosing a measurement method
 * from a static table and running its steps. Measure first checks that the rotation is valid. It
 * then sends non-spin methods one step at a time through MeasureStandard, or a whole spin method
 * through MeasureСontinuous. Each path publishes the completed steps, and once enough points
 * exist, it computes and commits a result through ResultsMeasurement and pushes its quality to the
 * progress view. StepBack and Reset undo that state. Initialize must run before any step list is
 * set, since it creates the semaphore that SetCompletedSteps waits on.
 */
using API.DeviceService;
using API.UnitCommands;
using APP.BasicAlignment.Views.MeasuringInformation;
using APP.BasicAlignment.Views.MeasuringInformation.Methods;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;
using static Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UniMob;
using System.Threading;

namespace Models
{
    public class Measurement : UniMobModelMB
    {
        /// <summary>
        /// The thresholds build on each other: with 3 points per unit for a result, RMSE needs 2 *
        /// 3 - 2 = 4, and the small-sample limit is 2 * 4 + 2 = 10.
        /// </summary>
        public const int MIN_POINTS_PER_UNIT_FOR_RESULT = 3;
        public const int MIN_POINTS_PER_UNIT_FOR_RMSE = 2 * MIN_POINTS_PER_UNIT_FOR_RESULT - 2; // 4

        public const int SMALL_SAMPLE_MAX_POINTS_FOR_STANDARD = 2 * MIN_POINTS_PER_UNIT_FOR_RMSE + 2; // 10

        public static Measurement Instance { get; private set; }

        public static readonly (float min, float max) LASER_VALUE_BOUNDARY = (-14.334f, 14.334f);

        /// <summary>
        /// Static, so every instance shares one object per method type; only these five types can
        /// be selected, and the default Oclock is among them, so CurrentMethodInstance always finds
        /// a key.
        /// </summary>
        private static readonly Dictionary<MeasurementMethodType, MeasurementMethod> _methods = new Dictionary<MeasurementMethodType, MeasurementMethod>()
        {
            { MeasurementMethodType.Oclock,new OclockMethod() },
            { MeasurementMethodType.SmartAngle,new SmartAngleMethod() },
            { MeasurementMethodType.SmartPoints,new SmartPointsMethod() },
            { MeasurementMethodType.SmartSector,new SmartSectorMethod() },
            { MeasurementMethodType.SmartSpin,new SmartSpinMethod() }
        };

        public MeasurementMethodViewData CurrentMethodMetadata = MeasurementMethodViewData.Create(MeasurementMethodType.Oclock);
        [Atom] public MeasurementMethodType CurrentMethod { get; private set; } = MeasurementMethodType.Oclock;

        public MeasurementMethod CurrentMethodInstance => _methods[CurrentMethod];

        [Atom] public MeasurementStage Stage { get; set; } = MeasurementStage.PreStart;

        /// <summary>
        /// The same pair of filters is passed to every standard step, so any state they hold
        /// carries over between steps; the continuous path does not use them.
        /// </summary>
        private (ICustomFilter, ICustomFilter) _filters = (new FastFilter(2), new FastFilter(2));

        [Atom] public MeasurementStep[] CompletedMeasurementSteps { get; private set; } = { };

        [Atom] public float MeasuringProgress { get; private set; } = 0f;
        /// <summary>
        /// The step number is simply how many steps are completed, so it is 0 before the first step
        /// and drops when StepBack removes one.
        /// </summary>
        [Atom] public int CurrentStep => CompletedMeasurementSteps.Count();

        [Atom] public bool HasCurrentMeasurementProcess => Stage == MeasurementStage.Measuring;

        [Atom] public bool ShowPreliminaryResult { get; private set; } = false;
        [Atom] public bool IsLoading { get; set; } = false;

        public UnityEvent StopMeasurement = new UnityEvent();
        /// <summary>
        /// Stays null until Initialize attaches a handler that copies each reported progress value
        /// into MeasuringProgress; the measurement methods receive this delegate to report through.
        /// </summary>
        private Action<double> _measureProgress = null;

        public SemaphoreSlim CompletedStepsSemaphore;

        /// <summary>
        /// Measure refuses to start unless the rotation validator agrees and neither laser reports
        /// Unreliable quality.
        /// </summary>
        [Atom] public bool IsRotationValid => DevicesRotationValidator.Instance.IsRotationValid
            && Devices.Instance.VLS.LaserQuality != MeasurementQuality.Unreliable
            && Devices.Instance.VLM.LaserQuality != MeasurementQuality.Unreliable;
        /// <summary>
        /// A second instance destroys its own GameObject and returns before it subscribes to
        /// progress or creates the semaphore, leaving the first instance in place.
        /// </summary>
        public override void Initialize()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            else
            {
                Instance = this;
            }

            _measureProgress += progress => MeasuringProgress = (float)progress;

            CompletedStepsSemaphore = new SemaphoreSlim(1);
        }

        /// <summary>
        /// Clears the view, method state, metadata and active result before emptying the step list,
        /// and only then returns the stage to PreStart.
        /// </summary>
        public async void Reset()
        {
            MeasuringInformationView.Instance?.ClearProgress();
            CurrentMethodInstance.Clear();
            CurrentMethodMetadata.Clear();

            ResultsMeasurement.Instance.ClearActiveMeasurementResult();

            await SetCompletedSteps(new MeasurementStep[] { });

            ShowPreliminaryResult = false;
            Stage = MeasurementStage.PreStart;
        }

        /// <summary>
        /// An unknown type is ignored and leaves the current method active. Otherwise the old
        /// method's handler is removed before the switch, because afterwards CurrentMethodInstance
        /// points at the new method. The new method is reset and initialized before its progress
        /// handler is attached.
        /// </summary>
        public void SetMethod(MeasurementMethodType method)
        {
            if (!_methods.ContainsKey(method))
            {
                return;
            }

            // Обработчик от предыдущего методы должен удалиться при создании правильного атома CurrentMethod, поэтому событие от старого метода удалим сразу
            CurrentMethodInstance.MeasurementInfoChanged -= ProgressValuesUpdated;
            CurrentMethod = method;
            CurrentMethodMetadata = MeasurementMethodViewData.Create(method);

            Reset();

            CurrentMethodInstance.Initialize();
            CurrentMethodInstance.MeasurementInfoChanged += ProgressValuesUpdated;
        }

        private void ProgressValuesUpdated()
        {
            MeasuringInformationView.Instance?.SetProgress(CurrentMethodInstance.GetNormalizedProgressInfo());
        }

        /// <summary>
        /// IsLoading blocks overlapping calls, and a finished session accepts no more measurements
        /// until it is stepped back or reset.
        /// </summary>
        public async UniTask Measure()
        {
            if (IsLoading || Stage == MeasurementStage.Finished)
            {
                return;
            }

            if (!IsRotationValid)
            {
                return;
            }

            IsLoading = true;
            MeasuringProgress = 0f;
            ResultsMeasurement.Instance.ClearLiveAlgnmentShifts();

            // Spin methods do not enter the Measuring stage here; their continuous run goes
            // straight to Finished on success.
            if (CurrentMethodInstance is not SmartSpinMethod && Stage != MeasurementStage.Measuring)
            {
                Stage = MeasurementStage.Measuring;
            }


            // The RMSE parameters are taken once, before measuring, so the result is computed with
            // the settings that were current when the measurement started.
            var rmseParams = MeasurementResultCalculator.CreateCurrentRMSEParams();

            if (CurrentMethodInstance is SmartSpinMethod spinner)
                await MeasureСontinuous(spinner, rmseParams);
            else
                await MeasureStandard(CurrentMethodInstance, rmseParams);

            IsLoading = false;

            // The progress value stays visible for 400 ms before it is zeroed, and the LDM power
            // is switched off after every run, whether it succeeded or not.
            await UniTask.Delay(400);
            MeasuringProgress = 0f;

            await DeviceOperations.ConfigureLDMPower(Devices.Instance, isEnabled: false, CancellationToken.None);
        }

        /// <summary>
        /// Performs exactly one step. A failed step is logged and yields null. Otherwise the new
        /// step list is published, and a result is attempted only when the method reports that it
        /// has enough points.
        /// </summary>
        private async UniTask<BothUnitsMeasurementsSoA> MeasureStandard(MeasurementMethod currentMethod, RMSEParams rmseParams)
        {
            var stepResult = await currentMethod.PerformMeasurementStep(_filters, _measureProgress, StopMeasurement);

            if (!stepResult.TryPick(out var measuringStepsSoA, out var failure))
            {
                Debug.Log(Libraries.Failure.ToFailureString(failure, 173));
                return null;
            }

            await SetCompletedSteps(measuringStepsSoA);

            if (currentMethod.ShouldCalculateResult())
            {
                var devices = Devices.Instance;

                var validateResult = currentMethod.ValidateCompletedMeasurements(
                    currentMethod.GetMeasurementsSoA(),
                    devices.VLM.ToVLDevice(),
                    devices.VLS.ToVLDevice()
                );

                VLResult<MeasurementProcessResult, Failure> vlResult;

                // A null validation means the points passed, so the result is computed and
                // committed under the active result's id; otherwise the validation failure itself
                // becomes the outcome.
                if (validateResult is null)
                {
                    vlResult = await ResultsMeasurement.Instance.CalculateAndCommitActiveMeasurementResult(
                        currentMethod.GetMeasurementsSoA(),
                        currentMethod.GetMeasurementInfo(),
                        currentMethod.GetNormalizedMeasurementInfo().Quality,
                        rmseParams,
                        ResultsMeasurement.Instance.ActiveResult.Id
                    );
                }
                else
                {
                    vlResult = validateResult;
                }

                if (vlResult.TryPick(out var result, out failure))
                {
                    await UpdateMeasurementProgressQuality(result.Preview.Quality);

                    // Only a method that wants its final result moves the session to Finished;
                    // otherwise the result stays preliminary and further steps are allowed.
                    if (currentMethod.ShouldCalculateFinalResult)
                    {
                        Stage = MeasurementStage.Finished;
                    }

                    ShowPreliminaryResult = true;
                    return currentMethod.GetMeasurementsSoA();
                }

                Debug.Log(Libraries.Failure.ToFailureString(failure, 204));
            }
            return null;
        }

        /// <summary>
        /// The whole spin is measured in one call using the current method settings, and its points
        /// are committed as the active result; a measuring failure skips the commit and is treated
        /// as the outcome.
        /// </summary>
        private async UniTask<BothUnitsMeasurementsSoA> MeasureСontinuous(SmartSpinMethod smartSpin, RMSEParams rmseParams)
        {
            var measureResult = await MeasurementProcessUtils.MeasureContinuous(
                smartSpin,
                Settings.Instance.CurrentMethodSettings,
                _measureProgress, StopMeasurement);

            VLResult<MeasurementProcessResult, Failure> vlResult;

            if (measureResult.TryPick(out var soa, out var failure))
            {
                vlResult = await ResultsMeasurement.Instance.CalculateAndCommitActiveMeasurementResult(
                    soa, smartSpin.GetMeasurementInfo(), smartSpin.GetNormalizedMeasurementInfo().Quality, rmseParams, ResultsMeasurement.Instance.ActiveResult.Id);
            }
            else
            {
                vlResult = failure;
            }

            if (vlResult.TryPick(out var result, out failure))
            {
                await UpdateMeasurementProgressQuality(result.Preview.Quality);
                Stage = MeasurementStage.Finished;
            }

            return soa;
        }

        /// <summary>
        /// Ignored while a measurement is loading; with no completed steps it only resets the stage
        /// to PreStart, and it does the same when removing a step leaves none.
        /// </summary>
        public void StepBack()
        {
            if (IsLoading) return;

            if (CurrentStep < 1)
            {
                Stage = MeasurementStage.PreStart;

                return;
            }

            ClearPrevStep();

            if (CurrentStep < 1)
                Stage = MeasurementStage.PreStart;
        }

        private async UniTask ClearPrevStep()
        {
            // If a result is shown, either because the session is Finished or because a
            // preliminary result is up, the session drops back to Measuring and the committed
            // active result is discarded before the step is removed.
            if (Stage == MeasurementStage.Finished || (Stage == MeasurementStage.Measuring && ShowPreliminaryResult))
            {
                Stage = MeasurementStage.Measuring;

                ResultsMeasurement.Instance.DiscardActiveMeasurementResult();
            }

            var currentMethod = CurrentMethodInstance;
            currentMethod.StepBack();
            await SetCompletedSteps(currentMethod.CompletedMeasurementSteps.ToArray());

            // Example: with 5 points needed and 4 left after stepping back, the preliminary result
            // is hidden.
            if (currentMethod.CompletedMeasurementSteps.Count < currentMethod.PointsToComplete)
            {
                ShowPreliminaryResult = false;
            }
        }

        /// <summary>
        /// The semaphore serializes writes to the step list, and a null array becomes empty. The
        /// rotation validator then gets the method's target rotation if one is set, or else its
        /// minimal distance between steps, along with the step count.
        /// </summary>
        private async UniTask SetCompletedSteps(MeasurementStep[] steps)
        {
            await CompletedStepsSemaphore.WaitAsync();

            if (steps is null) steps = new MeasurementStep[] { };
            CompletedMeasurementSteps = steps;
            
            CompletedStepsSemaphore.Release();

            float distance;
            if (this.CurrentMethodInstance.TargetRotation is { } d)
            {
                distance = d;
            }
            else
            {
                distance = this.CurrentMethodInstance.MinimalDistanceBetweenTargetSteps;
            }

            DevicesRotationValidator.Instance.SetAreaForMeasure(distance, this.CurrentMethod, false, steps.Length);
        }

        /// <summary>
        /// Switches to the main thread because the progress view is a Unity object; the method's
        /// progress info is sent with its quality replaced by the result's quality.
        /// </summary>
        private async UniTask UpdateMeasurementProgressQuality(float quality)
        {
            await UniTask.SwitchToMainThread();

            var infoAboutProgress = CurrentMethodInstance.GetNormalizedProgressInfo();
            infoAboutProgress.Quality = quality;
            MeasuringInformationView.Instance?.SetProgress(infoAboutProgress);
        }

        /// <summary>
        /// Clears the singleton only when this object owns it, so destroying a rejected duplicate
        /// does not unregister the live instance.
        /// </summary>
        protected override void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }
    }
}
