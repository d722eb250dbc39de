using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using API.DeviceService;
using UniMob;
using UnityEngine;

namespace Models
{
    /// <summary>
    /// Soft-foot correction values keyed by foot index.
    /// </summary>
    public class SoftFoot : UniMobModel
    {     
        /// <summary>
        /// Minimum correction value if the corrected value does not reach it due to rounding
        /// </summary>
        public const float MIN_PLATE_CORRECTION = 0.06f;
        /// <summary>
        /// Feet always holds exactly this many entries; persisted lists shorter than this are
        /// replaced by defaults, longer ones are truncated.
        /// </summary>
        private const int FEET_COUNT = 4;

        /// <summary>
        /// Reassigned as a fresh list after in-place edits so the atom sees a new reference and
        /// notifies observers.
        /// </summary>
        [Atom] public List<float?> Feet { get; private set; } = CreateDefaultFeet();

        public event Action OnChanged;

        CancellationTokenSource _measurementCancellation;

        [Atom] public int? ActiveFoot { get; private set; }

        /// <summary>
        /// A foot stored as zero reads as null after a reload, so a genuine zero correction does
        /// not count as completed there.
        /// </summary>
        [Atom] public bool Completed => Feet.All(foot => foot.HasValue) && !ActiveFoot.HasValue;

        /// <summary>
        /// Cancels any running measurement first so its callbacks cannot overwrite the loaded
        /// values.
        /// </summary>
        public void ApplyPersistentData(IReadOnlyList<float> feet)
        {
            _measurementCancellation?.Cancel();
            ActiveFoot = null;
            Feet = feet == null || feet.Count < FEET_COUNT
                ? CreateDefaultFeet()
                : new List<float?>(feet.Take(FEET_COUNT).Select(FootOrNull));
        }

        /// <summary>
        /// Unmeasured feet are saved as zero; FootOrNull maps them back to null on load.
        /// </summary>
        public List<float> ToPersistentData() =>
            Feet.Select(foot => foot ?? default).ToList();

        public void SetActiveFoot(int? footIndex)
        {
            // Reselecting the foot already being measured is a no-op and does not restart the
            // session.
            if (ActiveFoot.HasValue && ActiveFoot == footIndex)
                return;

            if (footIndex is null)
            {
                _measurementCancellation?.Cancel();
                ActiveFoot = null;
                return;
            }

            // Soft-foot corrections use Settings.UnitType and the numeric equipment parameters.
            // The optical laser device must remain consistent with the feet currently locked for
            // machine geometry.
            var measurementContextResult = ResolveOpticalMeasurementContext();
            // On failure any running measurement is cancelled too, so no foot stays marked active.
            if (!measurementContextResult.TryPick(out var measurementContext, out var failure))
            {
                _measurementCancellation?.Cancel();
                ActiveFoot = null;
                Debug.LogWarning(Failure.ToFailureString(failure));
                return;
            }

            // Cancel the previous chain before replacing it; the old chain disposes its own source
            // in its finally block.
            _measurementCancellation?.Cancel();
            ActiveFoot = footIndex;

            // Create a new CTS for the current operation chain; the measurement runs as a
            // forgotten UniTask, as async void is prohibited by project rules
            var cancellation = new CancellationTokenSource();
            _measurementCancellation = cancellation;
            MeasureSoftFoot(footIndex.Value, measurementContext.Item1, measurementContext.Item2, cancellation).Forget();
        }

        async UniTask MeasureSoftFoot(
            int footIndex,
            MachineType lockedMachine,
            Device measurementDevice,
            CancellationTokenSource cancellation)
        {
            // Restored if the session fails, so a cancelled or failed run leaves the earlier
            // correction intact.
            var previousValue = Feet[footIndex];
            try
            {
                // Initialize the active foot before the first dimensional packet so the UI enters the
                // measurement state.
                Feet[footIndex] = 0;

                // Parameters are captured once per run; unit changes made mid-measurement do not
                // affect this session's callbacks.
                var equipmentParameters = MeasurementSetup.Instance.ToEquipmentParameters(Settings.Instance.UnitType);
                var measurementSession = new SoftFootMeasurementSession();
                var measurementResult = await measurementSession.Run(
                    measurementDevice,
                    laserDisplacementMillimeters =>
                    {
                        Feet[footIndex] = CalculateCorrection(
                            laserDisplacementMillimeters,
                            equipmentParameters,
                            lockedMachine);
                        // Each live packet publishes a new list so the UI updates while the
                        // session is still running.
                        Feet = Feet.ToList();
                    },
                    cancellation.Token);
                if (measurementResult.TryPick(out var laserDisplacementMillimeters, out var measurementFailure))
                {
                    Feet[footIndex] = CalculateCorrection(
                        laserDisplacementMillimeters,
                        equipmentParameters,
                        lockedMachine);
                }
                else
                {
                    // ActiveFoot is cleared only if no newer measurement has replaced this one;
                    // otherwise the newer run owns it.
                    Feet[footIndex] = previousValue;
                    Debug.LogWarning(Failure.ToFailureString(measurementFailure));
                    if (_measurementCancellation == cancellation)
                        ActiveFoot = null;
                }
                Feet = Feet.ToList();
                OnChanged?.Invoke();
            }
            // App exit and disconnect use normal UniTask cancellation. Keep teardown quiet.
            finally
            {
                // Only clear the field if it still points at this run's source, so a newer run's
                // source is not lost.
                cancellation.Dispose();
                if (_measurementCancellation == cancellation)
                    _measurementCancellation = null;
            }
        }

        static float CalculateCorrection(
            double laserDisplacementMillimeters,
            EquipmentParameters equipmentParameters,
            MachineType lockedMachine)
        {
            var correction = TelmeZaAlgorithms.CalculateSoftFootCorrection(
                laserDisplacementMillimeters,
                equipmentParameters,
                lockedMachine);
            // Narrowed to float because Feet stores float values.
            return (float)correction;
        }

        // Both locked feet must belong to the same machine; the laser unit of that machine
        // performs the measurement.
        static VLResult<(MachineType MachineType, Device Device), Failure>
            ResolveOpticalMeasurementContext()
        {
            var measurementSetup = MeasurementSetup.Instance;
            // Without customization the primary machine's laser unit is always used.
            if (!measurementSetup.BaseBound.CustomizationEnabled)
            {
                // Without customization there is no model-specific association state to validate.
                return (MachineType.M, Devices.Instance.VLM);
            }

            var (firstFoot, secondFoot) = measurementSetup.BaseBound.GetLockedFeet();
            if (firstFoot is null || secondFoot is null)
                return CreateInvalidOpticalMeasurementFailure();

            var (secondaryFeetCount, primaryFeetCount) = measurementSetup.Dimensions.GetMachinesFeetCount();
            var totalFeetCount = primaryFeetCount + secondaryFeetCount;
            // Bounds are checked on the first foot's lower end and the second foot's upper end
            // only.
            if (firstFoot.Value < 0 || secondFoot.Value >= totalFeetCount)
                return CreateInvalidOpticalMeasurementFailure();

            // S feet come first (GetMachinesFeetCount returns the S count first); e.g. with 2 S
            // feet, index 2 is on the primary machine.
            var firstMachine = firstFoot.Value < secondaryFeetCount ? MachineType.S : MachineType.M;
            var secondMachine = secondFoot.Value < secondaryFeetCount ? MachineType.S : MachineType.M;
            if (firstMachine != secondMachine)
                return CreateInvalidOpticalMeasurementFailure();

            Device device = firstMachine == MachineType.S ? Devices.Instance.VLS : Devices.Instance.VLM;
            return (firstMachine, device);
        }

        static Failure CreateInvalidOpticalMeasurementFailure() =>
            new Failure(
                "SoftFootRequiresLockedMachine",
                "Soft foot measurement with laser units requires both locked feet to belong to the same machine.",
                FailureType.Warning);

        static List<float?> CreateDefaultFeet() => new() { default, default, default, default };
        static float? FootOrNull(float foot) => foot == default ? null : foot;
    }
}
