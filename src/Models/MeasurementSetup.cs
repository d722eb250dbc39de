/*
 * Keeps one shared instance of a setup model that holds dimensions, coupling, rpm, base-bound
 * feet, accumulation time, thermal growth and smart-gap settings, loads it from a persistent
 * repository and writes it back. Changes reach storage in two ways: a reactive reaction over the
 * coupling, rpm and recalculated atoms, and change events from the sub-objects. Both funnel into
 * ScheduleSave, which merges bursts of requests into one background save loop. SetupDto is the
 * stored form, built by ToDto and applied by SetDataFromDto, and a text snapshot of the dimensions
 * lets dimension events skip saving when nothing changed. The model also builds
 * EquipmentParameters for calculation and filters foot corrections and foot states by the locked
 * feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using API;
using API.SaveSystem;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using UniMob;
using Units = Libraries.TelmeZaAlgorithms.Units;

namespace Models
{

    public class MeasurementSetup : UniMobModelMB, IReloadable
    {
        [Atom] public Dimensions Dimensions { get; private set; }

        [Atom] public double Coupling { get; set; }

        [Atom] public float Rpm { get; set; }

        public BaseBound BaseBound;

        /// <summary>
        /// Not an atom and raises no event, so changing only this value schedules no save; it is
        /// written on the next save triggered by something else.
        /// </summary>
        public (uint, uint) AccumulationTime;

        [Atom] public bool IsRecalculated { get; set; }

        public ThermalGrowth ThermalGrowth;
        public SmartControl SmartControl;

        /// <summary>
        /// Requires both the customization switch and the licensed feature, while ToDto and
        /// ToggleCustomizationBaseBound look only at the switch.
        /// </summary>
        public bool BaseBoundEnabled =>
            BaseBound.CustomizationEnabled &&
            LicenseService.Instance.Features.Has(LicenseService.Feature.BoltOrBaseBound);

        [Atom] public bool IsFilled { get; private set; }

        public static MeasurementSetup Instance { get; private set; }

        /// <summary>
        /// Dimension snapshot from the last load or finished save; CheckAndSaveFilled compares it
        /// with the current snapshot to decide whether dimensions changed.
        /// </summary>
        private string _savedDimensionsSnapshot = "";
        /// <summary>
        /// Reused by every call to GetAvailableCorrections, so a returned list is overwritten by
        /// the next call.
        /// </summary>
        private List<FootCorrections> _availableCorrections = new(2);
        /// <summary>
        /// Reused and resized by GetAllFeetState, so callers share one array.
        /// </summary>
        private bool[] _allFeetState = new bool[4];
        private PersistentMemoryRepository<SetupDto> _repository;
        /// <summary>
        /// Counts save requests; SaveAsync keeps looping until the version it wrote equals this
        /// value.
        /// </summary>
        private int _saveRequestVersion;
        /// <summary>
        /// Ensures at most one SaveAsync loop runs at a time.
        /// </summary>
        private bool _isAsyncSaveRunning;

        public override void Initialize()
        {
            // A second instance destroys its own game object and keeps the existing one
            // registered.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;

            Dimensions = new Dimensions();
            BaseBound = new BaseBound();
            ThermalGrowth = new ThermalGrowth();
            SmartControl = new SmartControl();

            _repository = new(new SetupDto(), ModelMode.Normal);
            // Loading runs before the event handlers below are attached, so filling the
            // sub-objects from the file does not raise them.
            LoadDataFromFile();
            Instance = this;

            // The discarded reads only register the three atoms as dependencies, so a change to
            // any of them reruns the reaction and schedules a save.
            Atom.Reaction(Lifetime, () =>
            {
                _ = Coupling;
                _ = Rpm;
                _ = IsRecalculated;
                Save();
            });

            // Dimension changes pass through CheckAndSaveFilled, which saves only if the filled
            // state or the dimension snapshot changed.
            Dimensions.OnDimensionsChanged += CheckAndSaveFilled;
            BaseBound.OnChanged += Save;
            ThermalGrowth.OnChanged += Save;
            SmartControl.OnEnabled += Save;
            SmartControl.OnChanged += Save;
        }

        public override bool ClearAndReload()
        {
            _repository.Clear();
            LoadDataFromFile();
            CheckAndSaveFilled();
            return true;
        }

        public bool ToggleCustomizationBaseBound(bool? enabled = null)
        {
            // A null argument flips the current switch.
            var val = enabled ?? !BaseBound.CustomizationEnabled;
            BaseBound.ChangeCustomizationEnabled(val);

            // Turning customization on adds two stationary-machine feet; turning it off sets them
            // to zero, which restores the base-bound feet in SetFeetCount.
            if (val)
                AddStableMachineDimensions(2);
            else
                RemoveStableMachineDimensions();

            // Both calls end in ScheduleSave; the version counter merges them into one write.
            Save();
            CheckAndSaveFilled();
            return val;
        }

        public override void SetModelMode(ModelMode mode)
        {
            _repository.Mode = mode;
            // The repository mode is set first; demo mode then shows the DTO defaults without
            // loading from the repository.
            if (mode == ModelMode.Demo)
                SetDataFromDto(new SetupDto());
        }

        public void Reload()
        {
            LoadDataFromFile();
        }

        /// <summary>
        /// A coupling below 0.01 counts as unset and falls back to 100 for millimetres or 1 for
        /// other units; e.g. 0 with Mm gives 100, while 0.5 gives 0.5 for any unit.
        /// </summary>
        public double FissureDivider(Units units)
        {
            var val = Coupling;

            return val < 0.01f ? (units == Units.Mm ? 100 : 1) : val;
        }


        public string FormatUnits()
        {
            // Any unit other than Mm is shown as mils.
            return Settings.Instance.UnitType != Units.Mm ? I18n.Current.settings.units.Mils : I18n.Current.settings.units.Mm;
        }

        public string FormatCoupling()
        {
            // Rounds to four decimals, drops trailing zeros and uses a dot separator, e.g. 1.5
            // gives "1.5" and 2 gives "2".
            return Math.Round(Coupling, 4, MidpointRounding.AwayFromZero).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }

        public string FormatFissureUnits(Units units)
        {
            var coupling = I18n.Current.coupling;

            // Uses the same 0.01 threshold as FissureDivider: below it the standard text,
            // otherwise the custom prefix followed by the raw coupling; units other than Mm and
            // Inch throw.
            return units switch
            {
                Units.Mm => Coupling < 0.01f ? coupling.MetricFissureStandart : $"{coupling.MetricFissureCustom}{Coupling}",
                Units.Inch => Coupling < 0.01f ? coupling.ImperialFissureStandart : $"{coupling.ImperialFissureCustom}{Coupling}",
                _ => throw new NotImplementedException()
            };
        }

        private void LoadDataFromFile()
        {
            var dto = _repository.Load(new());

            SetDataFromDto(dto);
            // Filling from the file raises no dimension change, so the filled state is taken here.
            IsFilled = Dimensions.IsFilled();
            // Taken after filling so that loaded dimensions are not seen as a change by the next
            // CheckAndSaveFilled.
            _savedDimensionsSnapshot = GetDimensionsSnapshot();
        }

        private SetupDto ToDto()
        {
            // Inactive values are included so hidden dimensions survive a save.
            var data = Dimensions.GetAllValues(includeInactive: true);

            var setupDto = new SetupDto
            {
                dimensionsShaft = data.Item1,
                dimensionsM = data.Item2,
                dimensionsS = data.Item3,
                // The stationary machine's feet are dimensions only while base-bound customization is on.
                lengthS = BaseBound.CustomizationEnabled ? Dimensions.LengthS : 0,
                coupling = Coupling,
                rpm = Rpm,
                baseBoundCustomizationEnabled = BaseBound.CustomizationEnabled,
                baseBoundBits = BaseBound.BaseBoundBits,
                feetCount = BaseBound.FeetCount
            };

            // Writes into the arrays that the DTO field initializers create, two for accumulation
            // time and four for thermal growth.
            setupDto.accumulationTime[0] = AccumulationTime.Item1;
            setupDto.accumulationTime[1] = AccumulationTime.Item2;
            setupDto.isRecalculated = IsRecalculated;

            setupDto.thermalGrowth[0] = ThermalGrowth.VerticalOffset;
            setupDto.thermalGrowth[1] = ThermalGrowth.VerticalAngle;
            setupDto.thermalGrowth[2] = ThermalGrowth.HorizontalOffset;
            setupDto.thermalGrowth[3] = ThermalGrowth.HorizontalAngle;

            setupDto.smartControlEnabled = SmartControl.Enabled;
            setupDto.idealGap = SmartControl.IdealGap;

            return setupDto;
        }

        private void SetDataFromDto(SetupDto dto)
        {
            Dimensions.Fill
            (
                dimensionsBase: dto.dimensionsShaft,
                dimensionsM: dto.dimensionsM,
                dimensionsS: dto.dimensionsS
            );

            // Calls Dimensions directly rather than this class's SetFeetCount, so BaseBound is not
            // recomputed here; it is initialized from the stored bits next.
            Dimensions.SetFeetCount(MachineType.S, dto.lengthS);

            BaseBound.Initialize
            (
                bits: dto.baseBoundBits,
                feetCount: dto.feetCount,
                customizationEnabled: dto.baseBoundCustomizationEnabled
            );

            // Once the reaction from Initialize exists, assigning these atoms during a reload can
            // rerun it and schedule a save.
            Coupling = dto.coupling;
            Rpm = dto.rpm;
            AccumulationTime = (dto.accumulationTime[0], dto.accumulationTime[1]);
            IsRecalculated = dto.isRecalculated;
            // Both Initialize methods write fields directly and raise no change events.
            ThermalGrowth.Initialize(dto.thermalGrowth);
            SmartControl.Initialize(dto.smartControlEnabled, dto.idealGap);
        }

        private void CheckAndSaveFilled()
        {
            // IsFilled is updated every time, but a save is scheduled only if it flipped or the
            // dimensions differ from the last saved snapshot.
            var lastIsFilled = IsFilled;
            var nowIsFilled = Dimensions.IsFilled();
            var dimensionsChanged = _savedDimensionsSnapshot != GetDimensionsSnapshot();

            IsFilled = nowIsFilled;

            if (lastIsFilled != nowIsFilled || dimensionsChanged)
            {
                ScheduleSave();
            }
        }

        private void Save()
        {
            ScheduleSave();
        }

        private void ScheduleSave()
        {
            // The counter is bumped even while a save runs, so the running loop notices the new
            // request and writes again.
            _saveRequestVersion++;

            if (_isAsyncSaveRunning) return;

            SaveAsync().Forget();
        }

        /// <summary>
        /// Trace: two requests in one frame set the version to 2; the loop targets 2, yields, still
        /// sees 2, writes and stops. A third request during the yield makes the targets differ, so
        /// the loop skips writing and retargets 3. A request during the write leaves the saved
        /// version behind, so the loop runs again.
        /// </summary>
        private async UniTaskVoid SaveAsync()
        {
            _isAsyncSaveRunning = true;
            var savedVersion = -1;

            try
            {
                while (savedVersion != _saveRequestVersion)
                {
                    var targetVersion = _saveRequestVersion;

                    await UniTask.Yield();

                    // While requests keep arriving every frame, writing is put off until a frame
                    // passes without a new one.
                    if (targetVersion != _saveRequestVersion) continue;

                    // Taken before the await so the stored snapshot matches the DTO being written;
                    // dimension edits made during the write still count as changed later.
                    var snapshot = GetDimensionsSnapshot();
                    await _repository.SaveAsync(ToDto());
                    _savedDimensionsSnapshot = snapshot;
                    savedVersion = targetVersion;
                }
            }
            finally
            {
                // Cleared even if the write throws, so a later request can start a new loop.
                _isAsyncSaveRunning = false;
            }

            if (savedVersion != _saveRequestVersion)
            {
                ScheduleSave();
            }
        }

        /// <summary>
        /// Joins the stationary length and the three value arrays; the round-trip "R" format makes
        /// any change in a double change the text.
        /// </summary>
        private string GetDimensionsSnapshot()
        {
            var data = Dimensions.GetAllValues(includeInactive: true);

            return $"{Dimensions.LengthS}|" +
                   $"{FormatDimensions(data.Item1)}|" +
                   $"{FormatDimensions(data.Item2)}|" +
                   $"{FormatDimensions(data.Item3)}";
        }

        private static string FormatDimensions(double[] values)
        {
            // A null array contributes an empty segment.
            return values != null
                ? string.Join(",", values.Select(value => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)))
                : "";
        }

        /// <summary>
        /// Uses active values only; the last shaft value is zeroed when the spacer-shaft field is
        /// unavailable, e.g. shaft values [a, b, 5] become [a, b, 0].
        /// </summary>
        internal EquipmentParameters ToEquipmentParameters(Units units)
        {
            var dimensions = Dimensions.GetAllValues(false);
            var spacerShaftIndex = dimensions.Item1.Length - 1;

            if (!Dimensions.GetAvailableFields().Contains(DimensionsFields.SpacerShaft) &&
                dimensions.Item1[spacerShaftIndex] != 0)
                dimensions = (dimensions.Item1
                                        .Select((v, i) => i == spacerShaftIndex ? 0.0 : v)
                                        .ToArray(),
                              dimensions.Item2,
                              dimensions.Item3);

            return new EquipmentParameters()
            {
                Dimensions = dimensions,
                Coupling = FissureDivider(units),
                CouplingType = Settings.Instance.CouplingType,
                Locked = BaseBound.GetLockedFeet(),
                Thermal = ThermalGrowth.ToTuple(),
                DistanceRecalculationCoefficient = 1
            };
        }

        /// <summary>
        /// Reads Instance, so it needs an initialized model. For Mm with coupling 0 it gives 100 /
        /// 100 × fissure, the fissure unchanged; with coupling 0.5 it gives 0.005 × fissure; for
        /// other units with coupling 0 it gives 1 × fissure.
        /// </summary>
        public static double RecalcFissure(float fissure)
        {
            var unit = Settings.Instance.UnitType;
            return Instance.FissureDivider(unit) / (unit == Units.Mm ? 100 : 1) * fissure;
        }

        public void AddStableMachineDimensions(int footCount = 2)
        {
            SetFeetCount(MachineType.S, footCount);
        }

        public void RemoveStableMachineDimensions()
        {
            SetFeetCount(MachineType.S, 0);
        }

        /// <summary>
        /// A count of zero for S restores base-bound feet and a count of zero for any other type
        /// changes nothing further; a non-zero count passes the sum of both machine lengths to
        /// BaseBound.
        /// </summary>
        public void SetFeetCount(MachineType type, int count)
        {
            Dimensions.SetFeetCount(type, count);

            if (count == 0)
            {
                if (type == MachineType.S)
                {
                    BaseBound.RestoreFeet();
                }

                return;
            }

            var lengthM = Dimensions.LengthS + Dimensions.LengthM;
            BaseBound.SetFeetCount(lengthM);
        }

        public List<FootCorrections> GetAvailableCorrections(
            FootCorrections[] allCorrections,
            (int? leftLockedIdx, int? rightLockedIdx)?
            footLocked = null)
        {
            // Without stationary-machine feet nothing is filtered, and a new list is returned
            // instead of the shared one.
            if (Dimensions.LengthS == 0)
                return allCorrections.ToList();

            // An explicit pair overrides the base-bound locks; a null argument uses
            // BaseBound.GetLockedFeet.
            var (leftLockedIdx, rightLockedIdx) =
                footLocked ?? BaseBound.GetLockedFeet();

            var lockedCount =
                (leftLockedIdx.HasValue ? 1 : 0) +
                (rightLockedIdx.HasValue ? 1 : 0);

            var expectedCount = allCorrections.Length - lockedCount;
            // A list built with capacity n reports exactly n, and Clear keeps it, so the list is
            // reallocated only when the expected count changes.
            if (_availableCorrections.Capacity != expectedCount)
                _availableCorrections = new List<FootCorrections>(expectedCount);

            _availableCorrections.Clear();

            // E.g. four corrections with feet 0 and 3 locked give an expected count of 2 and a
            // result of corrections 1 and 2.
            for (var i = 0; i < allCorrections.Length; i++)
            {
                if (i != leftLockedIdx &&
                    i != rightLockedIdx)
                    _availableCorrections.Add(allCorrections[i]);

                if (_availableCorrections.Count == _availableCorrections.Capacity)
                    break;
            }

            return _availableCorrections;
        }

        /// <summary>
        /// Returns one flag per foot, left machine first; true means free and false means locked.
        /// </summary>
        public bool[] GetAllFeetState()
        {
            var (leftCount, rightCount) = Dimensions.GetMachinesFeetCount();
            var (leftLockedIdx, rightLockedIdx) = BaseBound.GetLockedFeet();

            var totalCount = leftCount + rightCount;
            if (_allFeetState.Length != totalCount)
                Array.Resize(ref _allFeetState, totalCount);

            Array.Fill(_allFeetState, true);

            // Locked indices outside the total are ignored, e.g. two plus two feet with foot 1
            // locked give [true, false, true, true].
            if (leftLockedIdx.HasValue && leftLockedIdx < totalCount)
                _allFeetState[leftLockedIdx.Value] = false;

            if (rightLockedIdx.HasValue && rightLockedIdx < totalCount)
                _allFeetState[rightLockedIdx.Value] = false;

            return _allFeetState;
        }

        protected override void OnDestroy()
        {
            // Only the registered instance unsubscribes; a duplicate destroyed in Initialize never
            // subscribed.
            if (Instance != this) return;
            Instance = null;
            Dimensions.OnDimensionsChanged -= CheckAndSaveFilled;

            BaseBound.OnChanged -= Save;
            ThermalGrowth.OnChanged -= Save;
            SmartControl.OnEnabled -= Save;
            SmartControl.OnChanged -= Save;
        }
    }



    /// <summary>
    /// Defaults used when storage returns a fresh DTO and in demo mode: rpm 1500, four feet, ideal
    /// gap 2 and accumulation time 1 and 1. Array lengths match the indices used by ToDto and
    /// ThermalGrowth.Initialize.
    /// </summary>
    [Serializable]
    public class SetupDto : IPersistentMemoryDto
    {
        public int lengthS = 0;
        public double[] dimensionsShaft = new double[3];
        public double[] dimensionsM = new double[2];
        public double[] dimensionsS = new double[2];
        public double coupling;

        public float rpm = 1500;

        public int baseBoundBits = 0b11;

        public bool baseBoundCustomizationEnabled;
        public int feetCount = 4;
        public uint[] accumulationTime = { 1, 1 };

        public bool isRecalculated;

        public double[] thermalGrowth = new double[4];

        public bool smartControlEnabled;

        public int idealGap = 2;
    }

    /// <summary>
    /// The Enabled and IdealGap setters raise the events MeasurementSetup saves on; Initialize,
    /// Enable and Disable set fields silently, so they schedule no save.
    /// </summary>
    [Serializable]
    public class SmartControl
    {
        public int CurrentGap;
        private bool _enabled;
        private int _idealGap = 2;
        private int _initialDistance = 0;
        public Action OnChanged;

        public int InitialDistance
        {
            set => _initialDistance = value;
        }

        /// <summary>
        /// Stays false until a positive initial distance is set.
        /// </summary>
        public bool IsDistanceInitialized => _initialDistance > 0;

        public Action OnEnabled;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                OnEnabled?.Invoke();
            }
        }

        public int IdealGap
        {
            get => _idealGap;
            set
            {
                _idealGap = value;
                OnChanged?.Invoke();
            }
        }

        public void Initialize(bool enabled, int idealGap)
        {
            _enabled = enabled;
            _idealGap = idealGap;
        }

        public void Enable()
        {
            _enabled = true;
        }

        public void Disable()
        {
            _enabled = false;
        }

        /// <summary>
        /// When disabled or with an ideal gap of zero or less, it returns zero and Excellent and
        /// leaves CurrentGap as it was. E.g. an initial distance of 100, a current distance of 105
        /// and an ideal gap of 2 give gap 5, graded Bad.
        /// </summary>
        public (int, GapTolerance) GetCurrentGap(int currentDistance)
        {
            if (!_enabled || _idealGap <= 0)
                return (0, GapTolerance.Excellent);

            CurrentGap = currentDistance - _initialDistance;

            return (CurrentGap, CalculateTolerance(CurrentGap));
        }

        /// <summary>
        /// Scales the gap by three ideal gaps, clamps to ±1 and rounds to two decimals; e.g. gap 1
        /// with ideal 2 gives 1/6, shown as 0.17, and gap 7 gives 7/6, which the integer division
        /// on the next lines clamps to 1.
        /// </summary>
        public float GetNormalizedGapForUI()
        {
            if (CurrentGap == 0) return 0;

            if (IdealGap == 0) return 0;

            float normalizedGap = (float)CurrentGap / (IdealGap * 3);
            if (!(Math.Abs(normalizedGap) > 1)) return (float)Math.Round(normalizedGap * 100) / 100;

            normalizedGap = CurrentGap / Math.Abs(CurrentGap);
            return (float)Math.Round(normalizedGap * 100) / 100;
        }

        /// <summary>
        /// With an ideal gap of 2, an absolute gap of 0–1 is Excellent, 2–3 is Acceptable and 4 or
        /// more is Bad.
        /// </summary>
        private GapTolerance CalculateTolerance(int currentGap)
        {
            var absGap = Math.Abs(currentGap);

            if (absGap >= IdealGap * 2) return GapTolerance.Bad;

            if (absGap >= IdealGap) return GapTolerance.Acceptable;

            return GapTolerance.Excellent;
        }
    }

    /// <summary>
    /// Each setter raises OnChanged, which MeasurementSetup saves on, while Initialize writes
    /// silently. The array order is vertical offset, vertical angle, horizontal offset, horizontal
    /// angle, the same order ToDto uses.
    /// </summary>
    [Serializable]
    public class ThermalGrowth
    {
        private double _verticalOffset;
        private double _verticalAngle;
        private double _horizontalOffset;
        private double _horizontalAngle;

        public Action OnChanged;

        public double VerticalOffset
        {
            get => _verticalOffset;
            set
            {
                _verticalOffset = value;
                OnChanged?.Invoke();
            }
        }

        public double VerticalAngle
        {
            get => _verticalAngle;
            set
            {
                _verticalAngle = value;
                OnChanged?.Invoke();
            }
        }

        public double HorizontalOffset
        {
            get => _horizontalOffset;
            set
            {
                _horizontalOffset = value;
                OnChanged?.Invoke();
            }
        }

        public double HorizontalAngle
        {
            get => _horizontalAngle;
            set
            {
                _horizontalAngle = value;
                OnChanged?.Invoke();
            }
        }

        /// <summary>
        /// Needs at least four elements; the DTO default provides exactly four.
        /// </summary>
        public void Initialize(double[] values)
        {
            _verticalOffset = values[0];
            _verticalAngle = values[1];
            _horizontalOffset = values[2];
            _horizontalAngle = values[3];
        }

        /// <summary>
        /// Fed into EquipmentParameters.Thermal in the same order as the stored array.
        /// </summary>
        public (double verticalOffset, double verticalAngle, double horizontalOffset, double horizontalAngle) ToTuple()
        {
            return (_verticalOffset, _verticalAngle, _horizontalOffset, _horizontalAngle);
        }
    }
}
