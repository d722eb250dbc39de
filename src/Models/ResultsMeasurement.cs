/*
 * Holds the measurement results for two phases, primary and control, each as a dictionary keyed by
 * result id with its own selected id, plus one "active" result taken from the latest measurement
 * process. Initialize enforces one instance, loads the persisted state and sets a reaction that
 * saves whenever either dictionary or either selected id is reassigned. For that reason, code that
 * edits a dictionary in place then assigns a new copy. The recalculation methods find a result by
 * id and phase, check it, hand it to MeasurementResultCalculator, and after the await re-read the
 * dictionary before writing the new preview back. The active-result methods first set ActiveResult
 * and then commit it into a phase dictionary in place of a previous id.
 */
using Cysharp.Threading.Tasks;
using Libraries;
using TelmeZaAlgorithms = Libraries.TelmeZaAlgorithms;
using OneOf;
using System;
using System.Collections.Generic;
using System.Linq;
using UniMob;

namespace Models
{
    /// <summary>
    /// Reached through the static Instance property, and reloadable from storage through Reload and
    /// ClearAndReload.
    /// </summary>
    public class ResultsMeasurement : UniMobModelMB, IReloadable
    {
        /// <summary>
        /// Chooses which of the two dictionaries and selected ids an operation uses; methods with
        /// an optional phase fall back to the current Phase.
        /// </summary>
        public enum PhaseType
        {
            Primary,
            Control
        }

        /// <summary>
        /// Set by the first instance to run Initialize; any later instance destroys its own game
        /// object instead.
        /// </summary>
        public static ResultsMeasurement Instance { get; private set; }

        /// <summary>
        /// Decides whether SelectedResult, its evaluation and the parameterless helpers read the
        /// control or the primary collection; it is saved and restored with the results.
        /// </summary>
        [Atom] public PhaseType Phase { get; set; }

        /// <summary>
        /// Keyed by ResultMeasurement.Id. Code that changes it in place afterwards assigns a fresh
        /// copy, so the atom setter runs and dependent reactions, including the save reaction, see
        /// the change.
        /// </summary>
        [Atom] public Dictionary<string, ResultMeasurement> PrimaryResults { get; set; } = new();
        /// <summary>
        /// An empty string means nothing is selected; SelectedResultPrimary then falls back to a
        /// stored value.
        /// </summary>
        [Atom] public string SelectedPrimaryResultId { get; set; } = "";

        [Atom] public Dictionary<string, ResultMeasurement> ControlResults { get; set; } = new();
        [Atom] public string SelectedControlResultId { get; set; } = "";

        /// <summary>
        /// Four shift values that are saved and loaded with the results. The array is not an atom,
        /// so changing its elements does not trigger the save reaction; OnShiftChange handles
        /// saving instead.
        /// </summary>
        public double[] LiveAlignmentShift = new double[4] { 0, 0, 0, 0 };

        /// <summary>
        /// Set in Initialize to call Save; ClearLiveAlgnmentShifts invokes it after it zeroes a
        /// nonzero shift.
        /// </summary>
        public Action OnShiftChange;

        /// <summary>
        /// Created in Initialize; SetModelMode switches its mode, and Save, Load and Clear all go
        /// through it.
        /// </summary>
        private API.SaveSystem.PersistentMemoryRepository<ResultMeasurementsDto> _repository;

        /// <summary>
        /// Preview of the result from the most recent measurement process; it is default when none
        /// is held, which is why HasActiveResult is tracked separately.
        /// </summary>
        [Atom] public ResultMeasurement ActiveResult { get; private set; }

        /// <summary>
        /// Completed data that belongs to ActiveResult; it is set and cleared together with it.
        /// </summary>
        [Atom] public CompletedMeasurementData ActiveCompletedMeasurementData { get; private set; }

        /// <summary>
        /// True only when SetActiveMeasurementResult received a preview with a non-empty Id.
        /// </summary>
        [Atom] public bool HasActiveResult { get; private set; }

        /// <summary>
        /// Reads the selection of the current phase; ResultsCalculationUtils.GetSelectedResult
        /// decides what an unknown or empty id resolves to.
        /// </summary>
        [Atom] public ResultMeasurement? SelectedResult => Phase == PhaseType.Control
            ? ResultsCalculationUtils.GetSelectedResult(ControlResults, SelectedControlResultId)
            : ResultsCalculationUtils.GetSelectedResult(PrimaryResults, SelectedPrimaryResultId);

        /// <summary>
        /// Total across both phases; the active result adds nothing unless it has been committed
        /// into a dictionary.
        /// </summary>
        [Atom] public int NumberOfAllResults => PrimaryResults.Count + ControlResults.Count;


        /// <summary>
        /// Unlike SelectedResultControl, an unknown id, such as the empty string, falls back to the
        /// last value the dictionary enumerates. An empty dictionary yields a default
        /// ResultMeasurement, not null.
        /// </summary>
        public ResultMeasurement SelectedResultPrimary
        {
            get
            {
                if (!PrimaryResults.TryGetValue(SelectedPrimaryResultId, out ResultMeasurement result))
                {
                    return PrimaryResults.Values.LastOrDefault();
                }
                return result;
            }
        }

        /// <summary>
        /// Returns null for an unknown or empty id, with no fallback.
        /// </summary>
        public ResultMeasurement? SelectedResultControl
        {
            get
            {
                if (!ControlResults.TryGetValue(SelectedControlResultId, out ResultMeasurement result))
                {
                    return null;
                }
                return result;
            }
        }

        public bool IsPrimary => Phase == PhaseType.Primary;

        /// <summary>
        /// Rates the selected result against the tolerance currently chosen in Tolerances.Instance,
        /// and returns null when nothing is selected.
        /// </summary>
        [Atom]
        public EvaluationResultMeasurement? EvaluationSelectedResult
        {
            get
            {
                if (SelectedResult != null)
                {
                    return ResultsCalculationUtils.EvaluateResult(SelectedResult.Value, Tolerances.Instance.SelectedTolerance);
                }
                return null;
            }
        }
        /// <summary>
        /// Requires a selected result: reading Value on an empty nullable throws
        /// InvalidOperationException.
        /// </summary>
        public TelmeZaAlgorithms.FootCorrections[] CurrentCorrections => ResultsCalculationUtils.GetFeetCorrections(SelectedResult!.Value);

        /// <summary>
        /// Strict check: true only when both an active result and a selected result exist and their
        /// ids match. IsActiveResultSelected also returns true when nothing is selected.
        /// </summary>
        public bool IsSelectedResultActive => HasActiveResult
            && SelectedResult is { } selectedResult
            && selectedResult.Id == ActiveResult.Id;

        /// <summary>
        /// True when something is selected and it is not the active result, for example a result
        /// loaded from storage.
        /// </summary>
        public bool IsSelectedResultSaved => SelectedResult != null && !IsSelectedResultActive;

        /// <summary>
        /// Allows active-style editing when nothing is selected or when the selection is the active
        /// result.
        /// </summary>
        public bool CanEditSelectedResultAsActive => !IsSelectedResultSaved;

        /// <summary>
        /// Runs in this order: the singleton check, then the repository, the load, the reaction and
        /// the shift handler. The reaction is tied to Lifetime and ends with it.
        /// </summary>
        public override void Initialize()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            _repository = new API.SaveSystem.PersistentMemoryRepository<ResultMeasurementsDto>(new ResultMeasurementsDto(), ModelMode.Normal);

            LoadDataFromFile();
            // Watches the primary and control dictionaries and both selected ids, and saves
            // whenever any of them is reassigned. Phase and LiveAlignmentShift are not in the
            // tuple, so changing only those does not save through this reaction.
            Atom.Reaction(Lifetime,
                () => (PrimaryResults, SelectedPrimaryResultId, ControlResults, SelectedControlResultId),
                _ => Save()
            );

            // Shift changes are saved explicitly, because the array is not observed.
            OnShiftChange = new Action(() => Save());
        }

        /// <summary>
        /// In Demo mode the in-memory results, selections, active result and phase are all reset;
        /// other modes change only the repository mode.
        /// </summary>
        public override void SetModelMode(ModelMode mode)
        {
            // The mode is switched first, so any save caused by the clearing below goes through
            // the repository in its new mode.
            _repository.Mode = mode;

            if (mode == ModelMode.Demo)
            {
                PrimaryResults = new Dictionary<string, ResultMeasurement>();
                ControlResults = new Dictionary<string, ResultMeasurement>();
                SelectedPrimaryResultId = "";
                SelectedControlResultId = "";
                ClearActiveMeasurementResult();
                Phase = PhaseType.Primary;
            }
        }

        /// <summary>
        /// Zeroes every shift and saves only when at least one value was nonzero. For example, {0,
        /// 1.5, 0, 0} becomes all zeros and triggers a save, while an array that is already all
        /// zeros does nothing.
        /// </summary>
        public void ClearLiveAlgnmentShifts()
        {
            bool changed = false;

            for (int i = 0; i < LiveAlignmentShift.Length; i++)
            {
                changed |= LiveAlignmentShift[i] != 0;
                LiveAlignmentShift[i] = 0;
            }

            if (changed)
            {
                OnShiftChange?.Invoke();
            }
        }

        /// <summary>
        /// Looser than IsSelectedResultActive: with an active result present, "nothing selected"
        /// also counts as the active result being selected. For example, with active id "a", the
        /// selections none and "a" give true, and "b" gives false.
        /// </summary>
        public bool IsActiveResultSelected()
        {
            if (!HasActiveResult)
            {
                return false;
            }

            return SelectedResult is not { } selectedResult || selectedResult.Id == ActiveResult.Id;
        }

        /// <summary>
        /// The caller passes the id of a saved result it restored. The result is true only when
        /// that id is the current selection and the active result is not what is selected.
        /// </summary>
        public bool IsRestoredSavedResultSelected(string restoredResultId)
        {
            return !string.IsNullOrEmpty(restoredResultId)
                && SelectedResult is { } selectedResult
                && selectedResult.Id == restoredResultId
                && !IsActiveResultSelected();
        }

        /// <summary>
        /// Returns the active completed data when the active result counts as selected; otherwise
        /// it returns the caller's restored data unchanged.
        /// </summary>
        public CompletedMeasurementData GetActiveOrRestoredCompletedMeasurementData(CompletedMeasurementData restoredSavedData)
        {
            return IsActiveResultSelected()
                ? ActiveCompletedMeasurementData
                : restoredSavedData;
        }

        /// <summary>
        /// The restored saved result is checked first, then the active one. Null index arrays and
        /// the case where neither applies all give an empty array.
        /// </summary>
        public int[] GetActiveOrRestoredExcludedMeasurementPointIndexes(string restoredResultId)
        {
            if (IsRestoredSavedResultSelected(restoredResultId))
            {
                return SelectedResult?.ExcludedMeasurementPointIndexes ?? Array.Empty<int>();
            }

            return IsActiveResultSelected()
                ? ActiveResult.ExcludedMeasurementPointIndexes ?? Array.Empty<int>()
                : Array.Empty<int>();
        }

        /// <summary>
        /// Control is checked first, so an id present in both dictionaries selects the control
        /// entry. Unknown ids are ignored, and Phase is never changed here.
        /// </summary>
        public void SelectResult(string id)
        {
            if (ControlResults.ContainsKey(id))
            {
                SelectResult(id, PhaseType.Control);
            }
            else if (PrimaryResults.ContainsKey(id))
            {
                SelectResult(id, PhaseType.Primary);
            }
        }

        /// <summary>
        /// Refreshes the entry's calculation state, publishes a copy of the dictionary and then
        /// sets the phase's selected id; an id missing from the chosen dictionary does nothing.
        /// </summary>
        private void SelectResult(string id, PhaseType phase)
        {
            Dictionary<string, ResultMeasurement> dict = phase == PhaseType.Control ? ControlResults : PrimaryResults;

            if (!dict.ContainsKey(id))
            {
                return;
            }

            ResultsCalculationUtils.RefreshResultCalculationState(dict, id);
            AssignResults(phase, dict);

            if (phase == PhaseType.Control)
            {
                SelectedControlResultId = id;
            }
            else
            {
                SelectedPrimaryResultId = id;
            }
        }




        /// <summary>
        /// The phase comes from whichever dictionary holds the id, with control first. The result
        /// is then brought up to date in that phase even when it differs from the current Phase.
        /// </summary>
        public async UniTask<VLOption<Failure>> SelectResultAndEnsureActual(string id, RMSEParams rmseParams)
        {
            if (ControlResults.ContainsKey(id))
            {
                SelectResult(id);
                return await EnsureResultActual(id, PhaseType.Control, rmseParams);
            }
            else if (PrimaryResults.ContainsKey(id))
            {
                SelectResult(id);
                return await EnsureResultActual(id, PhaseType.Primary, rmseParams);
            }
            else
            {
                return new Failure(
                    nameof(SelectResultAndEnsureActual),
                    "Result was not found.",
                    FailureType.Warning);
            }
        }

        /// <summary>
        /// Selects the result in the given phase, but recalculates it only when that phase is the
        /// current one.
        /// </summary>
        public async UniTask<VLOption<Failure>> SelectResultAndEnsureActual(
            string id,
            PhaseType resultPhase,
            RMSEParams rmseParams)
        {
            Dictionary<string, ResultMeasurement> targetResults = resultPhase == PhaseType.Control
                ? ControlResults
                : PrimaryResults;

            if (!targetResults.ContainsKey(id))
            {
                return new Failure(
                    nameof(SelectResultAndEnsureActual),
                    "Result was not found.",
                    FailureType.Warning);
            }

            SelectResult(id, resultPhase);

            // Selecting in the other phase counts as success with no recalculation.
            if (resultPhase != Phase)
            {
                return default(OneOf.Types.None);
            }

            return await EnsureResultActual(id, resultPhase, rmseParams);
        }


        /// <summary>
        /// A duplicate id is ignored: the existing entry is kept and the selection is not moved.
        /// Otherwise the new result becomes the selection of its phase.
        /// </summary>
        public void AddResult(ResultMeasurement result, PhaseType? phase = null)
        {
            PhaseType currentPhase = phase ?? Phase;
            if (currentPhase == PhaseType.Control)
            {
                if (ControlResults.ContainsKey(result.Id))
                {
                    return;
                }
                ControlResults.Add(result.Id, result);
                // The in-place Add alone would not reassign the atom, so a copy is assigned to
                // notify observers and trigger the save.
                ControlResults = new Dictionary<string, ResultMeasurement>(ControlResults);
                SelectedControlResultId = result.Id;
            }
            else
            {
                if (PrimaryResults.ContainsKey(result.Id))
                {
                    return;
                }
                PrimaryResults.Add(result.Id, result);
                PrimaryResults = new Dictionary<string, ResultMeasurement>(PrimaryResults);
                SelectedPrimaryResultId = result.Id;
            }
        }

        /// <summary>
        /// Replaces the entry stored under oldResultId in the chosen phase. When that id is null or
        /// missing, it adds newResult only if addWhenNoOldResult is set. Any selection that pointed
        /// at the old id follows the replacement.
        /// </summary>
        public void ReplaceResult(string oldResultId, ResultMeasurement newResult, PhaseType? phase = null, bool addWhenNoOldResult = false)
        {
            PhaseType currentPhase = phase ?? Phase;
            Dictionary<string, ResultMeasurement> targetResults = currentPhase switch
            {
                PhaseType.Primary => PrimaryResults,
                PhaseType.Control => ControlResults,
                _ => throw new ArgumentOutOfRangeException(nameof(phase), phase, null)
            };

            if (oldResultId == null || !targetResults.ContainsKey(oldResultId))
            {
                if (addWhenNoOldResult)
                {
                    // The original, possibly null, phase is passed on; AddResult resolves null to
                    // the same Phase, so the result lands in the same dictionary.
                    AddResult(newResult, phase);
                }
                return;
            }

            if (oldResultId == newResult.Id)
            {
                targetResults[oldResultId] = newResult;
            }
            else
            {
                // A replacement with a new id moves the entry. For example, "a" -> result with Id
                // "b" removes "a" and stores the result under "b".
                targetResults.Remove(oldResultId);
                targetResults[newResult.Id] = newResult;
            }

            // Publishes a copy of the edited dictionary so the change is observed and saved.
            AssignResults(currentPhase, targetResults);

            // Both selected ids are checked whatever the phase, so a selection of "a" in either
            // phase becomes "b" in the example above.
            if (SelectedPrimaryResultId == oldResultId)
            {
                SelectedPrimaryResultId = newResult.Id;
            }

            if (SelectedControlResultId == oldResultId)
            {
                SelectedControlResultId = newResult.Id;
            }
        }

        /// <summary>
        /// Only records the active state; nothing enters the dictionaries until
        /// CommitActiveMeasurementResult runs.
        /// </summary>
        public void SetActiveMeasurementResult(MeasurementProcessResult processResult)
        {
            ActiveResult = processResult.Preview;
            ActiveCompletedMeasurementData = processResult.CompletedMeasurementData;
            HasActiveResult = !string.IsNullOrEmpty(ActiveResult.Id);
        }

        /// <summary>
        /// Resets the active state only; a committed copy of it stays in its dictionary.
        /// </summary>
        public void ClearActiveMeasurementResult()
        {
            ActiveResult = default;
            ActiveCompletedMeasurementData = default;
            HasActiveResult = false;
        }

        /// <summary>
        /// Stores the active result in the target phase, in place of previousResultId. For example,
        /// with previous "r1" and active "r2", "r1" is removed first, ReplaceResult then cannot
        /// find "r1", and it adds "r2" and selects it. With previous equal to the active id, the
        /// entry is overwritten in place.
        /// </summary>
        public void CommitActiveMeasurementResult(string previousResultId = null, PhaseType? phase = null)
        {
            if (!HasActiveResult)
            {
                return;
            }

            PhaseType targetPhase = phase ?? Phase;

            // RemoveResult searches both phases. Because the ids differ here, the active result is
            // never the one removed, so resetCurrentMeasurement has no effect on it.
            if (!string.IsNullOrEmpty(previousResultId) && previousResultId != ActiveResult.Id)
            {
                RemoveResult(previousResultId, resetCurrentMeasurement: false);
            }

            // With a null or empty previous id this becomes an AddResult, which leaves an existing
            // entry under the active id untouched.
            ReplaceResult(previousResultId, ActiveResult, targetPhase, addWhenNoOldResult: true);
        }

        /// <summary>
        /// Removes the given id or, by default, the active result's id. The active state is cleared
        /// only when the removed id is the active one; the measurement is not reset.
        /// </summary>
        public void DiscardActiveMeasurementResult(string resultId = null)
        {
            string removedResultId = string.IsNullOrEmpty(resultId) ? ActiveResult.Id : resultId;
            if (string.IsNullOrEmpty(removedResultId))
            {
                return;
            }

            RemoveResult(removedResultId, resetCurrentMeasurement: false);
        }

        /// <summary>
        /// Nothing is changed on failure: the RMSE exclusions are computed first, then the full
        /// result from raw data using them, and only when both succeed is the result made active
        /// and committed.
        /// </summary>
        public async UniTask<VLResult<MeasurementProcessResult, Failure>> CalculateAndCommitActiveMeasurementResult(
            BothUnitsMeasurementsSoA rawMeasurements,
            TelmeZaAlgorithms.MeasurementMethod.MeasurementInfo measurementInfo,
            float coverageQuality,
            RMSEParams rmseParams,
            string previousResultId = null,
            PhaseType? phase = null)
        {
            VLResult<int[], Failure> calculateRmseExcludedIndexesResult =
                MeasurementResultCalculator.CalculateRmseExcludedIndexes(rawMeasurements, rmseParams);

            if (!calculateRmseExcludedIndexesResult.TryPick(out int[] rmseExcludedIndexes, out Failure failure))
            {
                return failure;
            }

            VLResult<MeasurementProcessResult, Failure> calculationResult =
                await MeasurementResultCalculator.CalculateFromRaw(
                    rawMeasurements,
                    rmseExcludedIndexes,
                    measurementInfo,
                    coverageQuality,
                    rmseParams);

            if (!calculationResult.TryPick(out MeasurementProcessResult processResult, out Failure calculationFailure))
            {
                return calculationFailure;
            }

            // Everything after this line runs on the main thread, including the atom writes and
            // the save they trigger.
            await UniTask.SwitchToMainThread();
            SetActiveMeasurementResult(processResult);

            CommitActiveMeasurementResult(previousResultId, phase);

            return processResult;
        }

        /// <summary>
        /// Recalculates the active result with the given excluded point indexes and commits it in
        /// place of its previous entry in the current Phase.
        /// </summary>
        public async UniTask<VLResult<MeasurementProcessResult, Failure>> ApplyActiveExcludedMeasurementPointIndexes(
            IEnumerable<int> indexes,
            RMSEParams rmseParams)
        {
            if (!HasActiveResult)
            {
                return new Failure(
                    nameof(ApplyActiveExcludedMeasurementPointIndexes),
                    "Active result is unavailable.",
                    FailureType.Warning);
            }

            if (ActiveResult.RawMeasurements == null)
            {
                return new Failure(
                    nameof(ApplyActiveExcludedMeasurementPointIndexes),
                    "Raw measurements are unavailable.",
                    FailureType.Warning);
            }

            // Captured before the await and passed to the commit, so the entry stored under this
            // id is replaced even if the recalculated preview carries a different Id.
            string oldResultId = ActiveResult.Id;

            VLResult<MeasurementProcessResult, Failure> recalculationResult =
                await MeasurementResultCalculator.ApplyExcludedIndexes(ActiveResult, indexes, rmseParams);

            if (!recalculationResult.TryPick(out MeasurementProcessResult processResult, out Failure failure))
            {
                return failure;
            }

            SetActiveMeasurementResult(processResult);
            CommitActiveMeasurementResult(oldResultId);

            return processResult;
        }

        /// <summary>
        /// Same flow as ApplyActiveExcludedMeasurementPointIndexes, but the calculator resets the
        /// RMSE exclusions instead of applying given indexes.
        /// </summary>
        public async UniTask<VLResult<MeasurementProcessResult, Failure>> RecalculateActiveRMSEResult(
            RMSEParams rmseParams)
        {
            if (!HasActiveResult)
            {
                return new Failure(
                    nameof(RecalculateActiveRMSEResult),
                    "Active result is unavailable.",
                    FailureType.Warning);
            }

            if (ActiveResult.RawMeasurements == null)
            {
                return new Failure(
                    nameof(RecalculateActiveRMSEResult),
                    "Raw measurements are unavailable.",
                    FailureType.Warning);
            }

            string oldResultId = ActiveResult.Id;

            VLResult<MeasurementProcessResult, Failure> recalculationResult =
                await MeasurementResultCalculator.ResetRmseExclusions(ActiveResult, rmseParams);

            if (!recalculationResult.TryPick(out MeasurementProcessResult processResult, out Failure failure))
            {
                return failure;
            }

            SetActiveMeasurementResult(processResult);
            CommitActiveMeasurementResult(oldResultId);

            return processResult;
        }


        /// <summary>
        /// A selected restored saved result takes priority and is recalculated in place in the
        /// current Phase. Otherwise the active result is used when it counts as selected; anything
        /// else fails.
        /// </summary>
        public async UniTask<VLResult<MeasurementProcessResult, Failure>> ApplyActiveOrRestoredExcludedMeasurementPointIndexes(
            string restoredResultId,
            IEnumerable<int> indexes,
            RMSEParams rmseParams)
        {
            if (IsRestoredSavedResultSelected(restoredResultId))
            {
                ResultMeasurement selectedResult = SelectedResult!.Value;
                return await ApplyExcludedMeasurementPointIndexes(
                    selectedResult.Id,
                    Phase,
                    indexes,
                    rmseParams);
            }

            if (IsActiveResultSelected())
            {
                return await ApplyActiveExcludedMeasurementPointIndexes(indexes, rmseParams);
            }

            return new Failure(
                nameof(ApplyActiveOrRestoredExcludedMeasurementPointIndexes),
                "Selected result is unavailable.",
                FailureType.Warning);
        }

        /// <summary>
        /// Same dispatch order as ApplyActiveOrRestoredExcludedMeasurementPointIndexes, resetting
        /// RMSE exclusions instead.
        /// </summary>
        public async UniTask<VLResult<MeasurementProcessResult, Failure>> RecalculateActiveOrRestoredRMSEResult(
            string restoredResultId,
            RMSEParams rmseParams)
        {
            if (IsRestoredSavedResultSelected(restoredResultId))
            {
                ResultMeasurement selectedResult = SelectedResult!.Value;
                return await RecalculateRMSEResult(
                    selectedResult.Id,
                    Phase,
                    rmseParams);
            }

            if (IsActiveResultSelected())
            {
                return await RecalculateActiveRMSEResult(rmseParams);
            }

            return new Failure(
                nameof(RecalculateActiveOrRestoredRMSEResult),
                "Selected result is unavailable.",
                FailureType.Warning);
        }

        /// <summary>
        /// Uses the raw selected id of the current phase, not SelectedResult's fallback, so an
        /// empty selection fails with "Result was not found." Parameters default to the current
        /// RMSE settings.
        /// </summary>
        public async UniTask<VLOption<Failure>> RecalculateSelectedResult(RMSEParams? rmseParams = null)
        {
            string selectedResultId = Phase == PhaseType.Control
                ? SelectedControlResultId
                : SelectedPrimaryResultId;

            return await RecalculateResult(
                selectedResultId,
                Phase,
                rmseParams ?? MeasurementResultCalculator.CreateCurrentRMSEParams());
        }

        public void RefreshCurrentPhaseResultsCalculationStates()
        {
            RefreshResultsCalculationStates(Phase);
        }

        /// <summary>
        /// Delegates to ResultsCalculationUtils for the whole dictionary of the chosen phase.
        /// </summary>
        public void RefreshResultsCalculationStates(PhaseType phase)
        {
            Dictionary<string, ResultMeasurement> targetResults = phase == PhaseType.Control
                ? ControlResults
                : PrimaryResults;

            ResultsCalculationUtils.RefreshResultsCalculationStates(targetResults);
        }

        /// <summary>
        /// Refreshes control first, then primary.
        /// </summary>
        public void RefreshAllResultsCalculationStates()
        {
            ResultsCalculationUtils.RefreshResultsCalculationStates(ControlResults);
            ResultsCalculationUtils.RefreshResultsCalculationStates(PrimaryResults);
        }

        /// <summary>
        /// Recalculates every result of the current phase with the current RMSE settings.
        /// </summary>
        public async UniTask<PhaseResultsRecalculationReport> RecalculateCurrentPhaseResults()
        {
            RMSEParams rmseParams = MeasurementResultCalculator.CreateCurrentRMSEParams();
            return await RecalculateResultsInPhase(Phase, rmseParams);
        }

        /// <summary>
        /// Recalculates each result of a phase one at a time and reports how many succeeded and
        /// which ids failed.
        /// </summary>
        public async UniTask<PhaseResultsRecalculationReport> RecalculateResultsInPhase(
            PhaseType phase,
            RMSEParams? rmseParamsOrNull = null)
        {
            RMSEParams rmseParams = rmseParamsOrNull ?? MeasurementResultCalculator.CreateCurrentRMSEParams();

            Dictionary<string, ResultMeasurement> targetResults = phase == PhaseType.Control
                ? ControlResults
                : PrimaryResults;

            // The keys are copied first, because each RecalculateResult assigns a new dictionary;
            // an id removed during the loop is reported as a "not found" failure.
            string[] resultIds = targetResults.Keys.ToArray();

            PhaseResultsRecalculationReport report = new(
                phase,
                resultIds.Length);

            foreach (string id in resultIds)
            {
                // Yields between results, so a long phase spreads its work over frames.
                await UniTask.Yield();

                VLOption<Failure> recalculationResult =
                    await RecalculateResult(id, phase, rmseParams);

                if (recalculationResult.TryPick(out Failure failure))
                {
                    report.AddFailure(id, failure);
                }
                else
                {
                    report.AddRecalculated();
                }
            }

            return report;
        }


        /// <summary>
        /// Brings a stored result to the Actual state. Live-alignment results and results already
        /// Actual just publish the refreshed dictionary and succeed. A result without raw data is
        /// marked RawDataMissing, and a failed recalculation is marked RecalculationFailed.
        /// </summary>
        public async UniTask<VLOption<Failure>> EnsureResultActual(
            string id,
            PhaseType phase,
            RMSEParams rmseParams)
        {
            Dictionary<string, ResultMeasurement> results = phase == PhaseType.Control
                ? ControlResults
                : PrimaryResults;

            if (string.IsNullOrEmpty(id) || !results.TryGetValue(id, out ResultMeasurement result))
            {
                return new Failure(
                    nameof(EnsureResultActual),
                    "Result was not found.",
                    FailureType.Warning);
            }

            // The calculation state is refreshed before the checks below read CalculationState.
            ResultsCalculationUtils.RefreshResultCalculationState(results, id);

            // Re-read so the local value reflects whatever the refresh stored under id;
            // ResultMeasurement is a value type, so the earlier copy would not show it.
            result = results[id];

            if (ResultsCalculationUtils.IsLiveAlignmentResult(result))
            {
                AssignResults(phase, results);
                return default(OneOf.Types.None);
            }

            if (result.CalculationState == MeasurementCalculationState.Actual)
            {
                AssignResults(phase, results);
                return default(OneOf.Types.None);
            }

            if (result.RawMeasurements == null)
            {
                // The local copy is changed and then written back, because ResultMeasurement is a
                // value type.
                result.CalculationState = MeasurementCalculationState.RawDataMissing;
                results[id] = result;
                AssignResults(phase, results);

                return new Failure(
                    nameof(EnsureResultActual),
                    "Raw measurements are unavailable.",
                    FailureType.Warning);
            }

            VLResult<MeasurementProcessResult, Failure> recalculationResult =
                await MeasurementResultCalculator.RecalculateFromRaw(result, rmseParams);

            // The dictionary is fetched again after the await, because the property may now hold a
            // different instance assigned meanwhile.
            results = phase == PhaseType.Control
                ? ControlResults
                : PrimaryResults;

            // The result was removed during the calculation, so nothing is written back.
            if (!results.ContainsKey(id))
            {
                return new Failure(
                    nameof(EnsureResultActual),
                    "Result was not found.",
                    FailureType.Warning);
            }

            if (!recalculationResult.TryPick(out MeasurementProcessResult processResult, out Failure failure))
            {
                result.CalculationState = MeasurementCalculationState.RecalculationFailed;
                results[id] = result;
                AssignResults(phase, results);
                return failure;
            }

            // Stored under the original key even if the new preview has a different Id.
            results[id] = processResult.Preview;

            // Keeps the active copy in step with the stored one when this result is also the
            // active result.
            if (HasActiveResult && ActiveResult.Id == id)
            {
                ActiveResult = processResult.Preview;
                ActiveCompletedMeasurementData = processResult.CompletedMeasurementData;
            }

            AssignResults(phase, results);

            return default(OneOf.Types.None);
        }
        /// <summary>
        /// Unlike EnsureResultActual, this always recalculates, skips the state refresh, treats
        /// live-alignment results as read-only failures and does not update the active result.
        /// </summary>
        public async UniTask<VLOption<Failure>> RecalculateResult(
            string id,
            PhaseType phase,
            RMSEParams rmseParams)
        {
            Dictionary<string, ResultMeasurement> results = phase == PhaseType.Control
                ? ControlResults
                : PrimaryResults;

            if (string.IsNullOrEmpty(id) || !results.TryGetValue(id, out ResultMeasurement result))
            {
                return new Failure(
                    nameof(RecalculateResult),
                    "Result was not found.",
                    FailureType.Warning);
            }

            if (ResultsCalculationUtils.IsLiveAlignmentResult(result))
            {
                return new Failure(
                    nameof(RecalculateResult),
                    "Live alignment result is read-only.",
                    FailureType.Warning);
            }

            if (result.RawMeasurements == null)
            {
                result.CalculationState = MeasurementCalculationState.RawDataMissing;
                results[id] = result;
                AssignResults(phase, results);

                return new Failure(
                    nameof(RecalculateResult),
                    "Raw measurements are unavailable.",
                    FailureType.Warning);
            }

            VLResult<MeasurementProcessResult, Failure> recalculationResult =
                await MeasurementResultCalculator.RecalculateFromRaw(result, rmseParams);

            results = phase == PhaseType.Control
                ? ControlResults
                : PrimaryResults;

            if (!results.ContainsKey(id))
            {
                return new Failure(
                    nameof(RecalculateResult),
                    "Result was not found.",
                    FailureType.Warning);
            }

            if (!recalculationResult.TryPick(out MeasurementProcessResult processResult, out Failure failure))
            {
                result.CalculationState = MeasurementCalculationState.RecalculationFailed;
                results[id] = result;
                AssignResults(phase, results);

                return failure;
            }

            results[id] = processResult.Preview;
            AssignResults(phase, results);

            return default(OneOf.Types.None);
        }

        /// <summary>
        /// Recalculates a stored result with the given excluded point indexes and returns the full
        /// process result. A calculation failure leaves the stored entry unchanged.
        /// </summary>
        public async UniTask<VLResult<MeasurementProcessResult, Failure>> ApplyExcludedMeasurementPointIndexes(
            string id,
            PhaseType phase,
            IEnumerable<int> indexes,
            RMSEParams rmseParams)
        {
            Dictionary<string, ResultMeasurement> results = phase == PhaseType.Control
                ? ControlResults
                : PrimaryResults;

            if (string.IsNullOrEmpty(id) || !results.TryGetValue(id, out ResultMeasurement result))
            {
                return new Failure(
                    nameof(ApplyExcludedMeasurementPointIndexes),
                    "Result was not found.",
                    FailureType.Warning);
            }

            if (ResultsCalculationUtils.IsLiveAlignmentResult(result))
            {
                return new Failure(
                    nameof(ApplyExcludedMeasurementPointIndexes),
                    "Live alignment result is read-only.",
                    FailureType.Warning);
            }

            if (result.RawMeasurements == null)
            {
                result.CalculationState = MeasurementCalculationState.RawDataMissing;
                results[id] = result;
                AssignResults(phase, results);

                return new Failure(
                    nameof(ApplyExcludedMeasurementPointIndexes),
                    "Raw measurements are unavailable.",
                    FailureType.Warning);
            }

            VLResult<MeasurementProcessResult, Failure> recalculationResult =
                await MeasurementResultCalculator.ApplyExcludedIndexes(result, indexes, rmseParams);

            if (!recalculationResult.TryPick(out MeasurementProcessResult processResult, out Failure failure))
            {
                return failure;
            }

            results[id] = processResult.Preview;
            AssignResults(phase, results);

            return processResult;
        }

        /// <summary>
        /// Like ApplyExcludedMeasurementPointIndexes, but the calculator resets the RMSE exclusions
        /// of the stored result.
        /// </summary>
        public async UniTask<VLResult<MeasurementProcessResult, Failure>> RecalculateRMSEResult(
            string id,
            PhaseType phase,
            RMSEParams rmseParams)
        {
            Dictionary<string, ResultMeasurement> results = phase == PhaseType.Control
                ? ControlResults
                : PrimaryResults;

            if (string.IsNullOrEmpty(id) || !results.TryGetValue(id, out ResultMeasurement result))
            {
                return new Failure(
                    nameof(RecalculateRMSEResult),
                    "Result was not found.",
                    FailureType.Warning);
            }

            if (ResultsCalculationUtils.IsLiveAlignmentResult(result))
            {
                return new Failure(
                    nameof(RecalculateRMSEResult),
                    "Live alignment result is read-only.",
                    FailureType.Warning);
            }

            if (result.RawMeasurements == null)
            {
                result.CalculationState = MeasurementCalculationState.RawDataMissing;
                results[id] = result;
                AssignResults(phase, results);

                return new Failure(
                    nameof(RecalculateRMSEResult),
                    "Raw measurements are unavailable.",
                    FailureType.Warning);
            }

            VLResult<MeasurementProcessResult, Failure> recalculationResult =
                await MeasurementResultCalculator.ResetRmseExclusions(result, rmseParams);

            if (!recalculationResult.TryPick(out MeasurementProcessResult processResult, out Failure failure))
            {
                return failure;
            }

            results[id] = processResult.Preview;
            AssignResults(phase, results);

            return processResult;
        }

        /// <summary>
        /// Uses the raw selected id of the current phase, so an empty selection fails as "not
        /// found."
        /// </summary>
        public async UniTask<VLResult<CompletedMeasurementData, Failure>> RestoreSelectedCompletedMeasurementData(RMSEParams rmseParams)
        {
            string selectedResultId = Phase == PhaseType.Control
                ? SelectedControlResultId
                : SelectedPrimaryResultId;

            return await RestoreCompletedMeasurementData(selectedResultId, Phase, rmseParams);
        }

        /// <summary>
        /// Captures the selected id and phase before the await. If the user changes the selection
        /// or the phase meanwhile, it fails instead of overwriting another result.
        /// </summary>
        public async UniTask<VLResult<MeasurementProcessResult, Failure>> RestoreSelectedMeasurementProcessResult(RMSEParams rmseParams)
        {
            if (!SelectedResult.HasValue)
            {
                return new Failure(
                    nameof(RestoreSelectedMeasurementProcessResult),
                    "Selected result is unavailable.",
                    FailureType.Warning);
            }

            string resultId = SelectedResult.Value.Id;
            PhaseType phase = Phase;

            if (!(await RestoreMeasurementProcessResult(resultId, phase, rmseParams)).TryPick(out MeasurementProcessResult processResult, out Failure failure))
            {
                return failure;
            }

            string currentSelectedResultId = SelectedResult?.Id;
            if (currentSelectedResultId != resultId || Phase != phase)
            {
                return new Failure(
                    nameof(RestoreSelectedMeasurementProcessResult),
                    "Selected result was changed.",
                    FailureType.Warning);
            }

            // ReplaceResult also moves the selection if the restored preview has a new Id.
            ReplaceResult(resultId, processResult.Preview, phase);

            return processResult;
        }

        /// <summary>
        /// Keeps only the completed data from the restored process result.
        /// </summary>
        public async UniTask<VLResult<CompletedMeasurementData, Failure>> RestoreCompletedMeasurementData(
            string id,
            PhaseType phase,
            RMSEParams rmseParams)
        {
            VLResult<MeasurementProcessResult, Failure> processResult =
                await RestoreMeasurementProcessResult(id, phase, rmseParams);

            if (!processResult.TryPick(out MeasurementProcessResult restoredProcessResult, out Failure failure))
            {
                return failure;
            }

            return restoredProcessResult.CompletedMeasurementData;
        }

        /// <summary>
        /// Read-only: unlike the recalculation methods, it never changes the stored entry or its
        /// calculation state, not even when raw data is missing.
        /// </summary>
        public async UniTask<VLResult<MeasurementProcessResult, Failure>> RestoreMeasurementProcessResult(
            string id,
            PhaseType phase,
            RMSEParams rmseParams)
        {
            Dictionary<string, ResultMeasurement> results = phase == PhaseType.Control
                ? ControlResults
                : PrimaryResults;

            if (string.IsNullOrEmpty(id) || !results.TryGetValue(id, out ResultMeasurement result))
            {
                return new Failure(
                    nameof(RestoreMeasurementProcessResult),
                    "Result was not found.",
                    FailureType.Warning);
            }

            if (ResultsCalculationUtils.IsLiveAlignmentResult(result))
            {
                return new Failure(
                    nameof(RestoreMeasurementProcessResult),
                    "Live alignment result is read-only.",
                    FailureType.Warning);
            }

            if (result.RawMeasurements == null)
            {
                return new Failure(
                    nameof(RestoreMeasurementProcessResult),
                    "Raw measurements are unavailable.",
                    FailureType.Warning);
            }

            VLResult<MeasurementProcessResult, Failure> recalculationResult =
                await MeasurementResultCalculator.RecalculateFromRaw(result, rmseParams);

            return recalculationResult;
        }

        /// <summary>
        /// Removes an id from whichever phase holds it, checking control first. A removed selection
        /// moves to the newest remaining result of that phase. When the active result is removed,
        /// the current measurement is reset when resetCurrentMeasurement is set; otherwise only the
        /// active state is cleared.
        /// </summary>
        public void RemoveResult(string id, bool resetCurrentMeasurement = true)
        {
            if (id == null)
            {
                return;
            }

            // Decided before removal, because the active result is compared by id.
            bool removedActiveResult = HasActiveResult && ActiveResult.Id == id;

            if (ControlResults.ContainsKey(id))
            {
                ControlResults.Remove(id);
                ControlResults = new Dictionary<string, ResultMeasurement>(ControlResults);
                if (SelectedControlResultId == id)
                {
                    // Picks the key with the latest TimeStamp. For example, with remaining results
                    // at t1 < t3, the key of the t3 result is selected; an empty phase gets "".
                    SelectedControlResultId = ControlResults.Count > 0
                        ? ControlResults.OrderBy(result => result.Value.TimeStamp).Last().Key
                        : "";
                }
            }
            else if (PrimaryResults.ContainsKey(id))
            {
                PrimaryResults.Remove(id);
                PrimaryResults = new Dictionary<string, ResultMeasurement>(PrimaryResults);
                if (SelectedPrimaryResultId == id)
                {
                    SelectedPrimaryResultId = PrimaryResults.Count > 0
                        ? PrimaryResults.OrderBy(result => result.Value.TimeStamp).Last().Key
                        : "";
                }
            }

            if (resetCurrentMeasurement && removedActiveResult)
            {
                Measurement.Instance.Reset();
            }
            else if (removedActiveResult)
            {
                ClearActiveMeasurementResult();
            }
        }

        /// <summary>
        /// Always assigns a new instance, so callers may edit the current dictionary in place and
        /// then call this to make the change observed and saved.
        /// </summary>
        private void AssignResults(PhaseType phase, Dictionary<string, ResultMeasurement> results)
        {
            if (phase == PhaseType.Control)
            {
                ControlResults = new Dictionary<string, ResultMeasurement>(results);
            }
            else
            {
                PrimaryResults = new Dictionary<string, ResultMeasurement>(results);
            }
        }

        /// <summary>
        /// Returns every result of the phase, oldest first.
        /// </summary>
        public List<ResultMeasurement> GetSortedResult(PhaseType type = PhaseType.Primary)
        {
            return GetSortedResult(type == PhaseType.Control ? ControlResults.Count : PrimaryResults.Count, type);
        }

        /// <summary>
        /// Orders by TimeStamp in ascending order and keeps the oldest count. For example, count 2
        /// out of 5 results returns the two earliest; a count above the size returns all of them,
        /// and zero or a negative count returns an empty list.
        /// </summary>
        public List<ResultMeasurement> GetSortedResult(int count, PhaseType type = PhaseType.Primary)
        {
            if (type == PhaseType.Control)
            {
                return ControlResults.Values.OrderBy(result => result.TimeStamp).Take(count).ToList();
            }
            return PrimaryResults.Values.OrderBy(result => result.TimeStamp).Take(count).ToList();
        }

        /// <summary>
        /// Writes both phases, their selected ids, the shifts and the phase in one DTO; the primary
        /// results use the Results and SelectedResultId fields.
        /// </summary>
        private void Save()
        {
            ResultMeasurementsDto dto = new()
            {
                Results = PrimaryResults.Values.Select(result => ResultMeasurementDto.FromResultMeasurement(result)).ToList(),
                SelectedResultId = SelectedPrimaryResultId,

                ControlResults = ControlResults.Values.Select(result => ResultMeasurementDto.FromResultMeasurement(result)).ToList(),
                SelectedControlResultId = SelectedControlResultId,

                LiveAlignmentShift = LiveAlignmentShift,
                Phase = Phase,
            };

            _repository.Save(dto);
        }

        /// <summary>
        /// Replaces all in-memory state with the stored DTO; an empty DTO is the default when
        /// nothing is stored. Dictionary.Add throws ArgumentException if the stored data holds two
        /// results with the same id.
        /// </summary>
        private void LoadDataFromFile()
        {
            ResultMeasurementsDto loadedDto = _repository.Load(new ResultMeasurementsDto());

            PrimaryResults = new Dictionary<string, ResultMeasurement>();
            foreach (var resultDto in loadedDto.Results)
            {
                PrimaryResults.Add(resultDto.Id, resultDto.ToResultMeasurement());
            }

            ResultsCalculationUtils.RefreshResultsCalculationStates(PrimaryResults);

            // The stored selection is taken as is; an id with no matching result is handled by the
            // getters' fallbacks.
            SelectedPrimaryResultId = loadedDto.SelectedResultId;

            ControlResults = new Dictionary<string, ResultMeasurement>();
            foreach (var resultDto in loadedDto.ControlResults)
            {
                ControlResults.Add(resultDto.Id, resultDto.ToResultMeasurement());
            }

            ResultsCalculationUtils.RefreshResultsCalculationStates(ControlResults);

            SelectedControlResultId = loadedDto.SelectedControlResultId;

            LiveAlignmentShift = loadedDto.LiveAlignmentShift;
            Phase = loadedDto.Phase;

            // The active result is not persisted, so a load always starts with none.
            ClearActiveMeasurementResult();
        }

        /// <summary>
        /// Clears storage first, so the following load gets the repository's defaults; it always
        /// reports true.
        /// </summary>
        public override bool ClearAndReload()
        {
            _repository.Clear();
            LoadDataFromFile();
            return true;
        }

        /// <summary>
        /// Rereads the stored state without clearing it.
        /// </summary>
        public void Reload()
        {
            LoadDataFromFile();
        }
    }
}
