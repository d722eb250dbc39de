/*
 * Shows one completed alignment measurement: two sine charts for the S and M devices, an optional
 * S / M distance chart, a table of measurement points, and controls for excluding points and
 * recalculating the result. Bind runs on attach and sets up UniMob reactions that re-read the
 * active or restored result and push it through UpdateMeasurementData into the charts, the point
 * table and the edit controls. Unbind runs on detach and stops them. Rows picked in the table are
 * highlighted on the charts. In edit mode, clicks on the table toggle point exclusion, and save or
 * reset sends the request to ResultsMeasurement; the returned result goes back through
 * UpdateMeasurementData. The methods share _lastMeasurementData, _lastRestoredResultId, the edit
 * and saving flags, and _chartsUpdateVersion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using APP.BasicAlignment.Views.MeasuringInformation;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Libraries.UIToolkit;
using Models;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;
using UniMob;

namespace APP.BasicAlignment.Screens.Measurements
{
    [UxmlElement]
    public partial class EngineeringView : VisualElement
    {
        /// <summary>
        /// Style sheets are loaded from Resources under the class names, so renaming either class
        /// changes the resource path that is looked up.
        /// </summary>
        private const string STYLE_RESOURCE = nameof(EngineeringView);
        private const string MEASURING_INFORMATION_STYLE_RESOURCE = nameof(MeasuringInformationUI);

        /// <summary>
        /// USS class names that the loaded style sheets must match.
        /// </summary>
        private const string USSRoot = "engineering-view";
        private const string USSLeft = "engineering-view__left";
        private const string USSRight = "engineering-view__right";
        private const string USSMeasuringInformation = "measuring-information";
        private const string USSMeasurementInfo = "measurement-info";
        private const string USSCharts = "charts";
        private const string USSDistanceChart = "distance-chart";
        /// <summary>
        /// Series 0 holds the included points and the fitted sine. Series 1 holds excluded points,
        /// and CreateChart turns its line off. The two colours in a chart's LineColors string
        /// follow this order.
        /// </summary>
        private const int MeasurementSeriesIndex = 0;
        private const int ExcludedMeasurementSeriesIndex = 1;
        
        /// <summary>
        /// Reused buffer that MeasurementPointList.GetSelectedPoints refills on every
        /// ApplySelection, so no list is allocated per click.
        /// </summary>
        private readonly List<MeasurementPointList.PointSelectionKey> _selectedPoints = new();
        /// <summary>
        /// Receives the table's excluded indexes, sorted ascending, just before a save request is
        /// sent.
        /// </summary>
        private readonly List<int> _editedExcludedMeasurementPointIndexes = new();
        /// <summary>
        /// Highlight lists for the M chart (_secondChart) and the S chart (_firstChart);
        /// PrepareSelectionLists empties both before each fill.
        /// </summary>
        private readonly List<Chart.SelectedPoint> _selectedMPoints = new();
        private readonly List<Chart.SelectedPoint> _selectedSPoints = new();
        /// <summary>
        /// Six label slots per chart: device code, amplitude, phase in degrees, shift, RMSE1,
        /// RMSE2. The distance chart uses the same layout, and its two RMSE slots always hold "—"
        /// because no RMSE is passed for it.
        /// </summary>
        private readonly string[] _vlsLabelValues = new string[6];
        private readonly string[] _vlmLabelValues = new string[6];
        private readonly string[] _distanceLabelValues = new string[6];

        /// <summary>
        /// Undo actions collected by Bind and BindManualRotationInput. Unbind runs them and then
        /// empties the list.
        /// </summary>
        private readonly List<Action> _unbinds = new();
        /// <summary>
        /// _firstChart draws the S device (Vls, Vectors.Item2) and _secondChart draws the M device
        /// (Vlm, Vectors.Item1).
        /// </summary>
        private Chart _firstChart;
        private Chart _secondChart;
        private Chart _distanceChart;
        private MeasuringInformationUI _measuringInformation;
        private MeasurementPointList _measurementPointList;
        private ControlEditing _controlEditing;
        private ResultPreview _resultPreview;
        private DeviceIndicatorCircular _deviceIndicatorCircularM;
        private VisualElement _leftContainer;
        /// <summary>
        /// Data currently on screen. Every refresh reads it, and GetCurrentMeasurementData passes
        /// it back to ResultsMeasurement.
        /// </summary>
        private CompletedMeasurementData _lastMeasurementData;
        private bool _isMeasurementPointEditMode;
        private bool _isSavingMeasurementPointEditMode;
        /// <summary>
        /// Set while a saved result is being restored, so overlapping calls to
        /// RestoreSavedMeasurementDataIfNeeded return early.
        /// </summary>
        private bool _isRestoringSavedMeasurementData;
        /// <summary>
        /// Id of the saved result whose data was last restored. It suppresses repeat restores and
        /// is passed to every ResultsMeasurement ActiveOrRestored call. After a successful edit on
        /// a restored result it takes the new preview Id.
        /// </summary>
        private string _lastRestoredResultId;
        /// <summary>
        /// Raised by each UpdateCharts call. The deferred drawing step compares against it and
        /// gives up if a newer call has started.
        /// </summary>
        private int _chartsUpdateVersion;

        public VisualElement MeasuringInformationRoot => _measuringInformation;

        /// <summary>
        /// Parameterless form used for UXML creation. With no ResultPreview, every preview update
        /// is skipped.
        /// </summary>
        public EngineeringView() : this(null)
        {

        }

        /// <summary>
        /// Lays out a left column (point table, then distance chart) and a right column (the two
        /// device charts above the info block). It also wires the edit-control events to the
        /// edit-mode handlers. Reactions are not created here; Bind creates them on attach.
        /// </summary>
        public EngineeringView(ResultPreview resultPreview)
        {
            _resultPreview = resultPreview;
            var styleSheet = Resources.Load<StyleSheet>(STYLE_RESOURCE);
            styleSheets.Add(styleSheet);

            AddToClassList(USSRoot);

            _measurementPointList = new MeasurementPointList();
            _controlEditing = new ControlEditing();
            // The edit control is placed inside the point table, and its four events drive the
            // edit-mode state machine below.
            _controlEditing.EditRequested += EnterMeasurementPointEditMode;
            _controlEditing.CancelRequested += CancelMeasurementPointEditMode;
            _controlEditing.SaveRequested += SaveMeasurementPointEditMode;
            _controlEditing.ResetRequested += ResetMeasurementPointEditMode;
            _measurementPointList.Add(_controlEditing);
            _measurementPointList.SelectionChanged += OnSelectionChanged;

            _leftContainer = VisualElementTools.CreateElement(new VisualElement(), USSLeft);

            var right = VisualElementTools.CreateElement(new VisualElement(), USSRight);

            //info
            var measurementInfo = VisualElementTools.CreateElement(new VisualElement(), USSMeasurementInfo);
            
            var measuringInformationContainer = VisualElementTools.CreateElement(new VisualElement(), USSMeasuringInformation);
            
            var progressBarLabels = new ProgressBarLabels();
            
            _measuringInformation = new MeasuringInformationUI();
            // The indicators are found by the element names "M" and "S". The M one is kept because
            // manual rotation input is bound to it.
            _deviceIndicatorCircularM = _measuringInformation.Q<DeviceIndicatorCircular>("M");
            var deviceIndicatorCircularS = _measuringInformation.Q<DeviceIndicatorCircular>("S");
            // Both indicators get the same triangle size and offset.
            deviceIndicatorCircularS.TriangleSize = _deviceIndicatorCircularM.TriangleSize = 27;
            deviceIndicatorCircularS.TriangleOffset = _deviceIndicatorCircularM.TriangleOffset = -45;
            var iStyleSheet = Resources.Load<StyleSheet>(MEASURING_INFORMATION_STYLE_RESOURCE);
            _measuringInformation.styleSheets.Add(iStyleSheet);
            
            measuringInformationContainer.Add(progressBarLabels);
            measuringInformationContainer.Add(_measuringInformation);
            
            var deviceMeasurementDataUI = new DeviceMeasurementDataUI(true, true);
            measurementInfo.Add(measuringInformationContainer);
            
            // This model binding happens once at construction, outside the attach/detach cycle
            // that Bind and Unbind manage.
            deviceMeasurementDataUI.BindModel();
            
            
            measurementInfo.Add(deviceMeasurementDataUI);
            // The preview is optional; every later write to it checks for null first.
            if (_resultPreview != null)
                measurementInfo.Add(_resultPreview);

            var charts = VisualElementTools.CreateElement(new VisualElement(), USSCharts);
            
            // Each device chart gets a line colour for series 0 and a dimmer colour for the
            // excluded series 1, with a grid line every 30 degrees.
            _firstChart = CreateChart("#FF5CFC", "#700f6e6b", 30);
            charts.Add(_firstChart);

            _secondChart = CreateChart("#5ADBFF", "#18748e6b", 30);
            charts.Add(_secondChart);

            // The distance chart gets no excluded colour, so it has a single series colour. Its x
            // step is 60 degrees and it does not grow to fill space.
            _distanceChart = CreateChart("#FFFFFF", xStep: 60);
            _distanceChart.style.flexGrow = 0;
            _distanceChart.AddToClassList(USSDistanceChart);
            
            // Only the S chart receives the "S" class.
            _firstChart.AddToClassList("S");
            // Comma-separated headers, one per label slot that SetChartLabelValues fills.
            _firstChart.LabelHeaders = "VL,Amplitude,Phase,Shift,RMSE1,RMSE2";
            _secondChart.LabelHeaders = "VL,Amplitude,Phase,Shift,RMSE1,RMSE2";
            _distanceChart.LabelHeaders = "Distance,Amplitude,Phase,Shift";

            // Before any data arrives, each chart shows its device code with dashes in every value
            // slot.
            SetChartLabelValues(_firstChart, _vlsLabelValues, "S", null, null, null);
            SetChartLabelValues(_secondChart, _vlmLabelValues, "M", null, null, null);
            SetChartLabelValues(_distanceChart, _distanceLabelValues, "S / M", null, null, null);

            _leftContainer.Add(_measurementPointList);
            // The distance chart starts attached; UpdateDistanceChartVisibility later removes or
            // re-adds it depending on the data.
            _leftContainer.Add(_distanceChart);
            right.Add(charts);
            right.Add(measurementInfo);
            Add(_leftContainer);
            Add(right); ;

            // Reactions exist only while the view sits in a panel: they are created on attach and
            // torn down on detach.
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }
        /// <summary>
        /// Sets opacity to 0 now and back to 1 on a later scheduler tick, so the two values land in
        /// different frames.
        /// </summary>
        public void FadeIn()
        {
            style.opacity = 0;
            schedule.Execute(() => style.opacity = 1);
        }
        private void OnAttachToPanel(AttachToPanelEvent _)
        {
            Bind();
        }
        private void OnDetachFromPanel(DetachFromPanelEvent _)
        {
            Unbind();
        }
        
        /// <summary>
        /// Runs every stored undo action. Exceptions are logged one by one so that a failing action
        /// does not stop the rest. The list is emptied at the end, which makes a second call a
        /// no-op.
        /// </summary>
        void Unbind()
        {
            if (_unbinds.Count == 0)
                return;
            foreach (var unbind in _unbinds)
            {
                try
                {
                    unbind?.Invoke();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
            _unbinds.Clear();
        }
        /// <summary>
        /// Follows the active or selected result's data and the loading state while attached.
        /// </summary>
        private void Bind()
        {
            var measurement = Measurement.Instance;
            var resultsMeasurement = ResultsMeasurement.Instance;

            // Manual rotation input is bound before the reactions, and its undo action joins the
            // same list.
            BindManualRotationInput();

            // The reaction's state includes the selected result's Id as well as the data. This
            // makes it fire when the user picks another saved result even if the data value
            // compares equal.
            var dataReaction = Atom.Reaction(resultsMeasurement.Lifetime,
                () => (Data: GetCurrentMeasurementData(), SelectedId: resultsMeasurement.SelectedResult?.Id),
                state =>
                {
                    UpdateMeasurementData(state.Data);
                    // Another saved result selected while the old one's points are still shown.
                    if (state.Data.HasData && !resultsMeasurement.IsActiveResultSelected())
                        RestoreSavedMeasurementDataIfNeeded().Forget();
                },
                null,
                true);
            // The reaction is tied to the results lifetime, but its deactivation is also queued
            // here so that detaching stops it.
            _unbinds.Add(dataReaction.Deactivate);

            // When IsLoading flips, only the table and the edit controls are refreshed; the charts
            // are redrawn only when the data reaction fires.
            var loadingReaction = Atom.Reaction(measurement.Lifetime, () => measurement.IsLoading, UpdateMeasurementStatuses);
            _unbinds.Add(loadingReaction.Deactivate);
        }

        /// <summary>
        /// Does nothing unless devices are in manual mode. In manual mode, rotation entered on the
        /// M indicator is passed to the mock devices' SetRotations, and the returned undo action is
        /// stored.
        /// </summary>
        private void BindManualRotationInput()
        {
            var devices = Devices.Instance;
            if (!devices.IsManual)
                return;

            _unbinds.Add(_deviceIndicatorCircularM.BindRotationInput(devices.MockDevices.SetRotations));
        }
        /// <summary>
        /// Returns empty data while a measurement process is running without an active result,
        /// which keeps the charts clear during live measuring. Otherwise ResultsMeasurement picks
        /// the data, with the data currently shown passed in.
        /// </summary>
        private CompletedMeasurementData GetCurrentMeasurementData()
        {
            var measurement = Measurement.Instance;
            var resultsMeasurement = ResultsMeasurement.Instance;
            if (measurement.HasCurrentMeasurementProcess && !resultsMeasurement.HasActiveResult)
                return default;

            return resultsMeasurement.GetActiveOrRestoredCompletedMeasurementData(_lastMeasurementData);
        }
        /// <summary>
        /// Central refresh. It stores the data, starts a chart redraw, rebuilds the table, and
        /// updates the edit controls. When the data is empty it also tries to restore the selected
        /// saved result, unless restoreSavedData is false.
        /// </summary>
        private void UpdateMeasurementData(CompletedMeasurementData data, bool restoreSavedData = true)
        {
            _lastMeasurementData = data;
            // UpdateCharts is async and is started without awaiting, so this method returns before
            // the points are drawn.
            UpdateCharts(data);
            UpdateMeasurementPointList(Measurement.Instance.IsLoading);
            UpdateControlEditing();
            if (restoreSavedData && !data.HasData)
                RestoreSavedMeasurementDataIfNeeded().Forget();
        }

        /// <summary>
        /// Loads a saved result's raw measurements and recomputes its data when the selected result
        /// is not the active one. Nothing happens while loading, during another restore, or while
        /// live measuring without an active result.
        /// </summary>
        private async UniTaskVoid RestoreSavedMeasurementDataIfNeeded()
        {
            var measurement = Measurement.Instance;
            if (_isRestoringSavedMeasurementData || measurement.IsLoading)
                return;

            var resultsMeasurement = ResultsMeasurement.Instance;
            if (measurement.HasCurrentMeasurementProcess && !resultsMeasurement.HasActiveResult)
                return;

            // When the active result is selected there is nothing to restore, so its current data
            // is shown.
            if (resultsMeasurement.IsActiveResultSelected())
            {
                UpdateMeasurementData(GetCurrentMeasurementData());
                return;
            }

            var selectedResult = resultsMeasurement.SelectedResult;
            // No selection, or no raw measurements: the view is cleared. restoreSavedData is false
            // here so the clear does not call this method again.
            if (selectedResult?.RawMeasurements == null)
            {
                UpdateMeasurementData(default, false);
                return;
            }

            // The same result has already been restored and its data is still on screen, so a
            // second restore would only repeat the work.
            if (_lastRestoredResultId == selectedResult.Value.Id && _lastMeasurementData.HasData)
                return;

            var resultId = selectedResult.Value.Id;
            // The flag covers only the await, so a restore requested while this one is running
            // returns early.
            _isRestoringSavedMeasurementData = true;
            var restoreTask = resultsMeasurement.RestoreSelectedMeasurementProcessResult(MeasurementResultCalculator.CreateCurrentRMSEParams());
            var result = await restoreTask;
            _isRestoringSavedMeasurementData = false;

            // The user picked another result during the await, so this result is dropped rather
            // than shown for the wrong selection.
            if (resultsMeasurement.SelectedResult?.Id != resultId)
                return;

            // On failure the reason is logged and the screen is left unchanged.
            if (!result.TryPick(out var measurementResult, out var pickFail))
            {
                Debug.Log(Failure.ToFailureString(pickFail));
                return;
            }

            // The id is recorded before the refresh, so UpdateMeasurementPointList and
            // AddMeasurementPoints look up exclusions for this result.
            _lastRestoredResultId = resultId;
            if (_resultPreview != null)
                _resultPreview.Values = measurementResult.Preview;

            UpdateMeasurementData(measurementResult.CompletedMeasurementData);
        }

        private void OnSelectionChanged()
        {
            ApplySelection();
        }
        /// <summary>
        /// Handler for the loading reaction.
        /// </summary>
        private void UpdateMeasurementStatuses(bool isLoading)
        {
            UpdateMeasurementPointList(isLoading);
            UpdateControlEditing();
        }
        /// <summary>
        /// Leaves edit mode if loading starts or the data disappears. The table gets empty data
        /// while loading. Excluded indexes are reloaded from ResultsMeasurement only outside edit
        /// mode, so toggles the user has not saved yet are not overwritten. The chart highlights
        /// are then reapplied.
        /// </summary>
        private void UpdateMeasurementPointList(bool isLoading)
        {
            if (_isMeasurementPointEditMode && (isLoading || !_lastMeasurementData.HasData))
                SetMeasurementPointEditMode(false);

            _measurementPointList.SetMeasurements(isLoading ? default : _lastMeasurementData);
            if (!_isMeasurementPointEditMode)
                _measurementPointList.SetExcludedMeasurementPointIndexes(
                    ResultsMeasurement.Instance.GetActiveOrRestoredExcludedMeasurementPointIndexes(_lastRestoredResultId));
            ApplySelection();
        }

        /// <summary>
        /// Entry needs data on screen, no loading, and more than three measurements; this is the
        /// same rule that makes the edit button visible. For example, 3 measurements are refused
        /// and 4 are allowed.
        /// </summary>
        private void EnterMeasurementPointEditMode()
        {
            if (_isMeasurementPointEditMode || _isSavingMeasurementPointEditMode)
                return;

            var measurement = Measurement.Instance;
            if (!_lastMeasurementData.HasData || measurement.IsLoading)
                return;

            if (_lastMeasurementData.NumberMeasurements <= 3)
                return;

            // Turning on the table's edit mode clears its selection, so the ApplySelection call
            // below clears the chart highlights.
            SetMeasurementPointEditMode(true);
            // Edits start from the stored exclusions, not from whatever the table last held.
            _measurementPointList.SetExcludedMeasurementPointIndexes(
                ResultsMeasurement.Instance.GetActiveOrRestoredExcludedMeasurementPointIndexes(_lastRestoredResultId));
            ApplySelection();
        }

        /// <summary>
        /// Ignored while a save or reset is running. Leaving edit mode first lets
        /// UpdateMeasurementPointList reload the stored exclusions, which drops the unsaved
        /// toggles.
        /// </summary>
        private void CancelMeasurementPointEditMode()
        {
            if (!_isMeasurementPointEditMode || _isSavingMeasurementPointEditMode)
                return;

            SetMeasurementPointEditMode(false);
            UpdateMeasurementPointList(Measurement.Instance.IsLoading);
        }

        private void SaveMeasurementPointEditMode()
        {
            SaveMeasurementPointEditModeAsync().Forget();
        }

        private void ResetMeasurementPointEditMode()
        {
            ResetMeasurementPointEditModeAsync().Forget();
        }

        /// <summary>
        /// The saving flag is set and the controls are locked before the await, so a second click
        /// cannot start another request. The table's exclusions are sent sorted, along with the
        /// current RMSE parameters.
        /// </summary>
        private async UniTaskVoid SaveMeasurementPointEditModeAsync()
        {
            if (!_isMeasurementPointEditMode || _isSavingMeasurementPointEditMode)
                return;

            _isSavingMeasurementPointEditMode = true;
            UpdateControlEditing();

            _measurementPointList.GetExcludedMeasurementPointIndexes(_editedExcludedMeasurementPointIndexes);
            var result = await ResultsMeasurement.Instance.ApplyActiveOrRestoredExcludedMeasurementPointIndexes(
                _lastRestoredResultId,
                _editedExcludedMeasurementPointIndexes,
                MeasurementResultCalculator.CreateCurrentRMSEParams());

            ApplyMeasurementPointEditResult(result);
        }

        /// <summary>
        /// Same locking as a save, but it asks ResultsMeasurement to recalculate the RMSE result
        /// for the current result id; the table's toggled exclusions are not sent.
        /// </summary>
        private async UniTaskVoid ResetMeasurementPointEditModeAsync()
        {
            if (!_isMeasurementPointEditMode || _isSavingMeasurementPointEditMode)
                return;

            _isSavingMeasurementPointEditMode = true;
            UpdateControlEditing();

            var result = await ResultsMeasurement.Instance.RecalculateActiveOrRestoredRMSEResult(
                _lastRestoredResultId,
                MeasurementResultCalculator.CreateCurrentRMSEParams());

            ApplyMeasurementPointEditResult(result);
        }

        /// <summary>
        /// Clears the saving flag first, whatever the outcome. On failure it logs, unlocks the
        /// controls and stays in edit mode, so the user can retry or cancel.
        /// </summary>
        private void ApplyMeasurementPointEditResult(VLResult<MeasurementProcessResult, Failure> result)
        {
            _isSavingMeasurementPointEditMode = false;
            if (!result.TryPick(out var measurementResult, out var failure))
            {
                Debug.Log(Failure.ToFailureString(failure));
                UpdateControlEditing();
                return;
            }

            // A restored saved result gets a new preview Id after the edit; the tracked id follows
            // it so later lookups hit the updated result.
            if (ResultsMeasurement.Instance.IsRestoredSavedResultSelected(_lastRestoredResultId))
                _lastRestoredResultId = measurementResult.Preview.Id;
            if (_resultPreview != null)
                _resultPreview.Values = measurementResult.Preview;

            // Edit mode is left before the refresh, so UpdateMeasurementPointList reloads the
            // exclusions that were just stored instead of keeping the table's copy.
            SetMeasurementPointEditMode(false);
            UpdateMeasurementData(measurementResult.CompletedMeasurementData);
        }

        /// <summary>
        /// The table changes mode at once, while the edit control's button swap is delayed 30 ms;
        /// ControlEditing then animates the swap over another 200 ms.
        /// </summary>
        private void SetMeasurementPointEditMode(bool isEditMode)
        {
            if (_isMeasurementPointEditMode == isEditMode)
                return;

            _isMeasurementPointEditMode = isEditMode;
            _measurementPointList.SetEditMode(isEditMode);
            schedule.Execute(() => _controlEditing.SetEditMode(isEditMode)).StartingIn(30);
            UpdateControlEditing();
        }

        /// <summary>
        /// The table is locked while a save or reset runs or while loading. The edit control is
        /// shown only with data, more than three measurements and no loading; for example, 4
        /// measurements with IsLoading false show it. Its buttons are disabled while locked.
        /// </summary>
        private void UpdateControlEditing()
        {
            var isEditing = _isSavingMeasurementPointEditMode || Measurement.Instance.IsLoading;
            var isVisible = _lastMeasurementData.HasData &&
                            _lastMeasurementData.NumberMeasurements > 3 &&
                            !Measurement.Instance.IsLoading;

            _measurementPointList.SetInteractionLocked(isEditing);

            _controlEditing.SetVisible(isVisible);
            _controlEditing.SetButtonsEnabled(!isEditing);
        }
        
        /// <summary>
        /// Turns the table's selected (index, device) keys into chart points. The fitted shift of
        /// each device is taken from Vectors, Item1 for M and Item2 for S. M selections go to
        /// _secondChart, S selections go to _firstChart, and the distance chart never keeps a
        /// highlight.
        /// </summary>
        private void ApplySelection()
        {
            if (!_lastMeasurementData.HasData)
            {
                ClearChartSelection();
                return;
            }

            _measurementPointList.GetSelectedPoints(_selectedPoints);
            if (_selectedPoints.Count == 0)
            {
                ClearChartSelection();
                return;
            }

            PrepareSelectionLists(_selectedPoints.Count);

            var measurementData = _lastMeasurementData;
            var shiftM = (float)measurementData.Vectors.Item1.Shift;
            var shiftS = (float)measurementData.Vectors.Item2.Shift;

            // A failed lookup clears the highlights rather than leaving stale ones.
            if (!TryFillSelectionFromSoa(measurementData.Measurements, measurementData, shiftM, shiftS))
            {
                ClearChartSelection();
                return;
            }
            
            _secondChart.SetSelectedPoints(_selectedMPoints);
            _firstChart.SetSelectedPoints(_selectedSPoints);
            _distanceChart.ClearSelection();
        }
        
        private void ClearChartSelection()
        {
            _secondChart.ClearSelection();
            _firstChart.ClearSelection();
            _distanceChart.ClearSelection();
        }

        /// <summary>
        /// Clears both lists, then grows their capacity to the number of selected keys before they
        /// are filled.
        /// </summary>
        private void PrepareSelectionLists(int count)
        {
            _selectedMPoints.Clear();
            _selectedSPoints.Clear();
            EnsureCapacity(_selectedMPoints, count);
            EnsureCapacity(_selectedSPoints, count);
        }

        /// <summary>Индексы точек и устройства выбора — из <see cref="MeasurementPointList"/>; без <see cref="UpdateMeasurementPointList"/>.</summary>
        private bool TryFillSelectionFromSoa(BothUnitsMeasurementsSoA soa, CompletedMeasurementData data, float shiftM, float shiftS)
        {
            // False when there is no measurement store, or when neither device has unit
            // measurements. In both cases the caller clears the highlights. A key is skipped when
            // its device has no data or its index holds no measurement.
            if (soa == null)
                return false;

            var measSoaM = soa.GetUnitMeasurementsRef(data.Vlm);
            var measSoaS = soa.GetUnitMeasurementsRef(data.Vls);
            if (measSoaM == null && measSoaS == null)
                return false;

            for (var j = 0; j < _selectedPoints.Count; j++)
            {
                var key = _selectedPoints[j];
                var meas = key.Device == MeasurementPointList.MeasurementPointDevice.M ? measSoaM : measSoaS;
                if (meas == null)
                    continue;
                var unitOpt = meas.GetUnitMeasurement(key.Index);
                if (unitOpt == null)
                    continue;
                AddSelectedPoint(unitOpt.Value, key.Device, data, shiftM, shiftS);
            }

            return true;
        }

        /// <summary>
        /// Places the point with the same GetPoint mapping used for drawing, so the highlight lands
        /// on the drawn point. It is always created with series 0 and added to the S or M list by
        /// device.
        /// </summary>
        private void AddSelectedPoint(
            UnitMeasurement measurement,
            MeasurementPointList.MeasurementPointDevice device,
            CompletedMeasurementData data,
            float shiftM,
            float shiftS)
        {
            var isS = device == MeasurementPointList.MeasurementPointDevice.S;
            var vectorDevice = device == MeasurementPointList.MeasurementPointDevice.S ? data.Vls : data.Vlm;
            var shift = isS ? shiftS : shiftM;
            var (x, y) = GetPoint(measurement, vectorDevice, shift);
            var selectedPoint = new Chart.SelectedPoint(MeasurementSeriesIndex, x, y);

            if (isS)
            {
                _selectedSPoints.Add(selectedPoint);
                return;
            }

            _selectedMPoints.Add(selectedPoint);
        }

        /// <summary>
        /// Only grows the capacity and never shrinks it.
        /// </summary>
        private static void EnsureCapacity<T>(List<T> list, int count)
        {
            if (list.Capacity >= count)
                return;
            list.Capacity = count;
        }

        /// <summary>
        /// Clears the charts and fills the labels straight away, then draws the sines and points
        /// after a short wait. Empty data returns after the clear, which leaves the charts blank.
        /// </summary>
        private async UniTaskVoid UpdateCharts(CompletedMeasurementData data)
        {
            var version = ++_chartsUpdateVersion;
            ClearCharts();
            if (!data.HasData)
                return;

            UpdateDistanceChartVisibility(data.DistanceVector.HasValue);

            var hasDistanceVector = data.DistanceVector.HasValue;
            // Point optimisation is switched on above 300 measurements; for example, 301 points
            // turn it on and 300 leave it off.
            var useFast = data.NumberMeasurements > 300;
            _firstChart.OptimizePoints = useFast;
            _secondChart.OptimizePoints = useFast;
            _distanceChart.OptimizePoints = useFast;

            // A negative RMSE is treated as no value and shown as "—"; for example, -1 becomes
            // null while 0.25 is shown as "0.25".
            var mDeviceRmse = data.Measurements.RawRMSESigmaM >= 0
                ? data.Measurements.RawRMSESigmaM
                : (double?)null;
            var sDeviceRmse = data.Measurements.RawRMSESigmaS >= 0
                ? data.Measurements.RawRMSESigmaS
                : (double?)null;
            var mPhaseRmse = data.Measurements.RMSESigmaM >= 0
                ? data.Measurements.RMSESigmaM
                : (double?)null;
            var sPhaseRmse = data.Measurements.RMSESigmaS >= 0
                ? data.Measurements.RMSESigmaS
                : (double?)null;

            // The phase is converted from radians for the labels only; for example, π/2 is shown
            // as "90.00".
            SetChartLabelValues(
                _firstChart,
                _vlsLabelValues,
                "S",
                data.Vectors.Item2.Amplitude,
                data.Vectors.Item2.Phase / Math.PI * 180,
                data.Vectors.Item2.Shift,
                sDeviceRmse,
                sPhaseRmse);
            SetChartLabelValues(
                _secondChart,
                _vlmLabelValues,
                "M",
                data.Vectors.Item1.Amplitude,
                data.Vectors.Item1.Phase / Math.PI * 180,
                data.Vectors.Item1.Shift,
                mDeviceRmse,
                mPhaseRmse);
            if (hasDistanceVector)
            {
                var distanceVector = data.DistanceVector.Value;
                SetChartLabelValues(
                    _distanceChart,
                    _distanceLabelValues,
                    "S / M",
                    distanceVector.Amplitude,
                    distanceVector.Phase / Math.PI * 180,
                    distanceVector.Shift);
            }
            else
            {
                SetChartLabelValues(_distanceChart, _distanceLabelValues, "S / M", null, null, null);
            }

            // The sine and point drawing is deferred by 70 ms on the Update loop, after the charts
            // are cleared and labelled. A newer UpdateCharts call can start during this wait, so
            // only the latest call draws.
            await UniTask.Delay(70, false, PlayerLoopTiming.Update);
            if (version != _chartsUpdateVersion)
                return;

            // The S and M charts keep their fixed -7..7 range. Only the distance chart rescales
            // below.
            AddSineWave(_secondChart, MeasurementSeriesIndex, data.Vectors.Item1);
            AddSineWave(_firstChart, MeasurementSeriesIndex, data.Vectors.Item2);

            AddMeasurementPoints(data, _secondChart, data.Vlm, (float)data.Vectors.Item1.Shift);
            AddMeasurementPoints(data, _firstChart, data.Vls, (float)data.Vectors.Item2.Shift);

            if (hasDistanceVector)
            {
                AddSineWave(_distanceChart, MeasurementSeriesIndex, data.DistanceVector.Value);
                // The distance range is symmetric around zero with 0.5 of headroom; for example,
                // amplitude 2 gives ±2.5 and a YStep of 5/4 = 1.25.
                var distanceYLimit = (float)data.DistanceVector.Value.Amplitude + 0.5f;
                _distanceChart.YMin = -distanceYLimit;
                _distanceChart.YMax = distanceYLimit;
                _distanceChart.YStep = GetYStepForChartDivisions(_distanceChart.YMin, _distanceChart.YMax);
            }
        }

        /// <summary>
        /// When the chart is needed and not already in the left column, it is re-added there, so it
        /// ends up after the point table. When it is not needed and still attached, it is removed.
        /// </summary>
        private void UpdateDistanceChartVisibility(bool isVisible)
        {
            if (isVisible && _distanceChart.parent != _leftContainer)
            {
                _leftContainer.Add(_distanceChart);
                return;
            }

            if (_distanceChart.parent != null && !isVisible)
                _distanceChart.RemoveFromHierarchy();
        }

        /// <summary>
        /// Passes the amplitude and the raw Phase, which the labels treat as radians. The chart's x
        /// axis is in degrees because SineXInDegrees is set.
        /// </summary>
        private void AddSineWave(Chart chart, int chartSeriesIndex, MeasurementVector vector)
        {
            chart.DrawSine(chartSeriesIndex, (float)vector.Amplitude, (float)vector.Phase);
        }

        /// <summary>
        /// Exclusions come from ResultsMeasurement, not from unsaved table edits, so the charts
        /// show the stored state during editing.
        /// </summary>
        private void AddMeasurementPoints(CompletedMeasurementData data, Chart chart, TelmeZaDevice device, float shift)
        {
            AddMeasurementPointsFromSoa(
                data.Measurements,
                chart,
                device,
                shift,
                ResultsMeasurement.Instance.GetActiveOrRestoredExcludedMeasurementPointIndexes(_lastRestoredResultId));
        }

        /// <summary>
        /// Sorts each measurement of the device into series 0 or the excluded series 1.
        /// excludedMeasurementPointIndexes must be sorted ascending because it is walked with a
        /// single advancing cursor. A null array counts as no exclusions. Indexes with no
        /// measurement are skipped, but the cursor stays correct because it is advanced by value.
        /// </summary>
        private void AddMeasurementPointsFromSoa(
            BothUnitsMeasurementsSoA soa,
            Chart chart,
            TelmeZaDevice device,
            float shift,
            int[] excludedMeasurementPointIndexes)
        {
            if (soa == null)
                return;
            var measSoa = soa.GetUnitMeasurementsRef(device);
            if (measSoa == null)
                return;
            excludedMeasurementPointIndexes ??= Array.Empty<int>();

            var xInd = 0;
            for (var i = 0; i < measSoa.Count; i++)
            {
                var unitOpt = measSoa.GetUnitMeasurement(i);
                if (unitOpt == null)
                    continue;
                // Trace with exclusions [2, 5]: i = 0 and 1 stay in series 0, i = 2 matches and
                // goes to series 1, i = 3 moves the cursor to 5, and i = 5 matches again.
                while (xInd < excludedMeasurementPointIndexes.Length && excludedMeasurementPointIndexes[xInd] < i)
                    xInd++;
                var excluded = xInd < excludedMeasurementPointIndexes.Length && excludedMeasurementPointIndexes[xInd] == i;
                AddMeasurementPoint(chart, excluded ? ExcludedMeasurementSeriesIndex : MeasurementSeriesIndex,
                    unitOpt.Value, device, shift);
            }
        }

        private void AddDistancePoints(CompletedMeasurementData data)
        {
        }
        private static void AddMeasurementPoint(Chart chart, int chartSeriesIndex, UnitMeasurement measurement, TelmeZaDevice device, float shift)
        {
            var (x, y) = GetPoint(measurement, device, shift);
            chart.AddPoint(chartSeriesIndex, x, y, false);
        }
        /// <summary>
        /// Empties every chart and resets all three label sets to the device code followed by
        /// dashes.
        /// </summary>
        private void ClearCharts()
        {
            _secondChart.ClearAllPoints();
            _firstChart.ClearAllPoints();
            _distanceChart.ClearAllPoints();
            SetChartLabelValues(_firstChart, _vlsLabelValues, "S", null, null, null);
            SetChartLabelValues(_secondChart, _vlmLabelValues, "M", null, null, null);
            SetChartLabelValues(_distanceChart, _distanceLabelValues, "S / M", null, null, null);
        }
        
        /// <summary>
        /// Every chart spans 0 to 360 degrees on x and -7 to 7 on y, with five fixed horizontal
        /// grid lines and no y labels. LineColors lists series 0 first and then the excluded series
        /// 1 when an excluded colour is given.
        /// </summary>
        private static Chart CreateChart(string lineColor, string excludedLineColor = null, int xStep = 30)
        {
            var chart = new Chart
            {
                XMin = 0,
                XMax = 360,

                YMin = -7f,
                YMax = 7f,

                XStep = xStep,
                YStep = 1.8f,

                XSuffix = "°",

                SineXInDegrees = true,
                LineColors = string.IsNullOrEmpty(excludedLineColor)
                    ? lineColor
                    : $"{lineColor},{excludedLineColor}",
                GridColor = new Color(1, 1, 1, 0.05f),

                ShowLines = true,
                ShowYLabels = false,
                DisableLastXLabel = true,
                ExpandX = false,
                PointMergeDistance = 5f,
                FixedHorizontalGridLines = 5,
            };

            // With an excluded colour, series 1 has its line turned off.
            if (!string.IsNullOrEmpty(excludedLineColor))
            {
                chart.SetSeriesShowLine(ExcludedMeasurementSeriesIndex, false);
            }

            return chart;
        }

        /// <summary>
        /// Splits the range into equal divisions; for example, -2.5..2.5 with 4 divisions gives
        /// 1.25.
        /// </summary>
        private static float GetYStepForChartDivisions(float yMin, float yMax, float divisionsCount = 4f)
        {
            return (yMax - yMin) / divisionsCount;
        }

        /// <summary>
        /// Writes into the caller's reused array and passes it to the chart. An empty device code
        /// is shown as "—". RMSE values left out are shown as "—".
        /// </summary>
        private static void SetChartLabelValues(
            Chart chart,
            string[] values,
            string deviceCode,
            double? amplitude,
            double? phaseDegrees,
            double? shift,
            double? rmse1 = null,
            double? rmse2 = null)
        {
            values[0] = string.IsNullOrEmpty(deviceCode) ? "—" : deviceCode;
            values[1] = FormatChartLabelValue(amplitude);
            values[2] = FormatChartLabelValue(phaseDegrees);
            values[3] = FormatChartLabelValue(shift);
            values[4] = FormatChartLabelValue(rmse1);
            values[5] = FormatChartLabelValue(rmse2);
            chart.SetLabelValues(values);
        }

        /// <summary>
        /// Two decimals in invariant culture, so the separator is always a dot; for example, 1.236
        /// becomes "1.24". Null becomes "—".
        /// </summary>
        private static string FormatChartLabelValue(double? value)
        {
            return value.HasValue ? value.Value.ToString("F2", CultureInfo.InvariantCulture) : "—";
        }

        /// <summary>
        /// x is the device angle wrapped into [0, 360); for example, -30 becomes 330 and 370
        /// becomes 10. y is LaserValue minus the fitted shift, which puts the points on the
        /// baseline of the sine that DrawSine draws without a shift.
        /// </summary>
        private static (float x, float y) GetPoint(UnitMeasurement measurement, TelmeZaDevice device, float shift)
        {
            var angle = measurement.Angle(device);
            return (Mathf.Repeat((float)(angle), 360), (float)measurement.LaserValue - shift);
        }

        /// <summary>
        /// Floating control with an edit button in normal mode, and back, save and reset buttons in
        /// edit mode. It shows, hides and swaps modes by sliding and fading, and switches display
        /// only on delayed scheduler callbacks. While locked, clicks raise no events.
        /// </summary>
        public class ControlEditing : VisualElement
        {
            private const string STYLE_RESOURCE = nameof(ControlEditing);

            private readonly ActionButton _activateButton;
            private readonly ActionButton _backButton;
            private readonly ActionButton _saveButton;
            private readonly ActionButton _resetButton;
            private readonly VisualElement _control;
            private bool _isEditMode;
            private bool _isVisible;
            private bool _isInteractionLocked;
            /// <summary>
            /// Pending delayed actions, one per kind. Each is paused before it is replaced, so only
            /// the latest request of that kind runs.
            /// </summary>
            private IVisualElementScheduledItem _disableItem;
            private IVisualElementScheduledItem _showItem;
            private IVisualElementScheduledItem _modeItem;

            private const string USSRoot = "control-editing";
            private const string USSControl = "control-editing__control";
            private const string USSMiniButton = "mini-button";

            public event Action EditRequested;
            public event Action CancelRequested;
            public event Action SaveRequested;
            public event Action ResetRequested;

            public ControlEditing() : base()
            {
                var iStyleSheet = Resources.Load<StyleSheet>(STYLE_RESOURCE);
                styleSheets.Add(iStyleSheet);

                // The root is moved by translate during animations, and it ignores picking so only
                // its buttons take pointer input. It starts hidden with display none.
                usageHints = UsageHints.DynamicTransform;
                pickingMode = PickingMode.Ignore;
                AddToClassList(USSRoot);
                style.display = DisplayStyle.None;

                _activateButton = new ActionButton(
                    EnterChangeMode,
                    color: ActionButton.Color.Transparent,
                    className: "",
                    iconName: "edit-icon",
                    iconPath: "buttons/"
                );

                // The edit-mode button group stays hidden until ChangeMode swaps it in.
                _control = VisualElementTools.CreateElement(USSControl);
                _control.style.display = DisplayStyle.None;
                _control.pickingMode = PickingMode.Ignore;
                _backButton = new ActionButton(
                    CancelChanges,
                    color: ActionButton.Color.Transparent,
                    className: USSMiniButton,
                    iconName: "Back",
                    iconPath: "buttons/"
                );
                
                _saveButton = new ActionButton(
                    SaveChanges,
                    color: ActionButton.Color.Blue,
                    className: "",
                    iconName: "Confirm",
                    iconPath: "buttons/"
                );
                
                _resetButton = new ActionButton(
                    ResetChanges,
                    color: ActionButton.Color.Orange,
                    className: USSMiniButton,
                    iconName: "restart-icon-btn",
                    iconPath: "buttons/"
                );
                _control.Add(_backButton);
                _control.Add(_saveButton);
                _control.Add(_resetButton);
                Add(_activateButton);
                Add(_control);
            }

            /// <summary>
            /// A repeated call with the same value does nothing, so the animation only runs on a
            /// change.
            /// </summary>
            public void SetVisible(bool isVisible)
            {
                if (_isVisible == isVisible)
                    return;

                _isVisible = isVisible;
                if (isVisible)
                {
                    Show();
                    return;
                }

                Hide();
            }

            public void SetEditMode(bool editMode)
            {
                if (_isEditMode == editMode)
                    return;

                _isEditMode = editMode;
                ChangeMode(editMode);
            }

            /// <summary>
            /// Only stores the lock that the click handlers check; the buttons look the same either
            /// way.
            /// </summary>
            public void SetButtonsEnabled(bool enabled)
            {
                _isInteractionLocked = !enabled;
            }

            /// <summary>
            /// A pending hide is cancelled so its delayed display none cannot hide the control
            /// again. Display is set first, and the slide-in follows 10 ms later on a separate
            /// tick.
            /// </summary>
            private void Show()
            {
                _disableItem?.Pause();
                style.display = DisplayStyle.Flex;
                _showItem?.Pause();
                _showItem = schedule.Execute(ApplyVisible).StartingIn(10);
            }

            /// <summary>
            /// A pending show is cancelled. The control then slides out and fades at once, and
            /// display becomes none 300 ms later, unless Show runs in between.
            /// </summary>
            private void Hide()
            {
                _showItem?.Pause();
                ApplyHidden();
                _disableItem?.Pause();
                _disableItem = schedule.Execute(Disable).StartingIn(300);
            }

            /// <summary>
            /// Each button handler raises its event only when interaction is not locked.
            /// </summary>
            private void EnterChangeMode()
            {
                if (_isInteractionLocked)
                    return;

                EditRequested?.Invoke();
            }

            private void CancelChanges()
            {
                if (_isInteractionLocked)
                    return;

                CancelRequested?.Invoke();
            }

            private void SaveChanges()
            {
                if (_isInteractionLocked)
                    return;

                SaveRequested?.Invoke();
            }

            private void ResetChanges()
            {
                if (_isInteractionLocked)
                    return;

                ResetRequested?.Invoke();
            }

            /// <summary>
            /// Slides the control out, then after 200 ms swaps which button set is shown and slides
            /// it back in. A newer call pauses the older swap, so only the last requested mode is
            /// applied.
            /// </summary>
            private void ChangeMode(bool editMode)
            {
                _modeItem?.Pause();
                ApplyHidden();
                _modeItem = schedule.Execute(() =>
                {
                    if (editMode)
                    {
                        _activateButton.style.display = DisplayStyle.None;
                        _control.style.display = DisplayStyle.Flex;
                    }
                    else
                    {
                        _activateButton.style.display = DisplayStyle.Flex;
                        _control.style.display = DisplayStyle.None;
                    }
                    ApplyVisible();
                }).StartingIn(200);
            }

            private void ApplyVisible()
            {
                style.translate = new StyleTranslate(new Translate(0, 0));
                style.opacity = 1f;
            }

            private void ApplyHidden()
            {
                // Moves the control down by 115% of its own height.
                style.translate = new StyleTranslate(new Translate(0, new Length(115, LengthUnit.Percent)));
                style.opacity = 0f;
            }

            private void Disable()
            {
                style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// Table with one row per measurement index and a cell each for M and S. Rows are rebuilt
        /// as display strings into _rows, which backs a virtualised ListView. In normal mode a
        /// click toggles selection of one (index, device) cell; in edit mode it toggles exclusion
        /// of the whole index.
        /// </summary>
        public class MeasurementPointList : VisualElement
        {
            private const string STYLE_RESOURCE = nameof(MeasurementPointList);
            private const string USSRoot = "measurement-point-list";
            private const string USSRow = "row";
            private const string USSRowDisabled = "row--disabled";
            private const string USSCell = "cell";
            private const string USSCellFirst = "cell--first";
            private const string USSCellHeader = "cell--header";
            private const string USSCellGray = "cell--gray";
            private const string USSCellSelected = "cell--selected";
            private const string USSList = "list";
            private const string USSEditing = "editing";
            private const string IndexLabelName = "measurement-point-list__index";
            private const string CellStatusIcon = "cell__status-icon";
            private const string CellStatusIconSigmaX2 = "cell__status-icon--SigmaX2";
            private const string CellStatusIconSigmaX3 = "cell__status-icon--SigmaX3";
            private const string Placeholder = "-";
            /// <summary>
            /// Child positions that the binding code depends on. In a row: index label at 0, M cell
            /// at 1, S cell at 2. In a cell: status icon at 0. Child 1 is the first label added,
            /// and it receives the value text. Child 2 is the gray-styled label, and it receives
            /// the angle text.
            /// </summary>
            private const int IndexLabelIndex = 0;
            private const int MCellIndex = 1;
            private const int SCellIndex = 2;
            private const int StatusIconIndex = 0;
            private const int ValueLabelIndex = 1;
            private const int AngleLabelIndex = 2;
            
            /// <summary>
            /// Precomputed display data per index, used as the ListView's items source. RefreshRows
            /// rebuilds it completely.
            /// </summary>
            private readonly List<(
                string Index,
                string M_Angle,
                string M_Value,
                string S_Angle,
                string S_Value,
                bool M_HasValue,
                bool S_HasValue,
                RMSEStatus M_Status,
                RMSEStatus S_Status,
                bool IsExcluded)> _rows = new();

            private readonly ListView _listView;
            /// <summary>
            /// Excluded measurement indexes, shared by the M and S cells of a row.
            /// </summary>
            private readonly HashSet<int> _excludedMeasurementPointIndexes = new();
            /// <summary>
            /// Selected cells; they survive rebuilds only while they still point at a value.
            /// </summary>
            private readonly HashSet<PointSelectionKey> _selectedPoints = new();
            private CompletedMeasurementData _currentMeasurementData;
            private ScrollView _scrollView;
            private bool _isEditMode;
            private bool _isInteractionLocked;

            public enum MeasurementPointDevice
            {
                M,
                S
            }

            /// <summary>
            /// Identifies one cell by measurement index and device. Equality compares both fields,
            /// so the key can be stored in a HashSet.
            /// </summary>
            public readonly struct PointSelectionKey : IEquatable<PointSelectionKey>
            {
                public readonly int Index;
                public readonly MeasurementPointDevice Device;

                public PointSelectionKey(int index, MeasurementPointDevice device)
                {
                    Index = index;
                    Device = device;
                }

                public bool Equals(PointSelectionKey other) => Index == other.Index && Device == other.Device;

                public override bool Equals(object obj) =>
                    obj is PointSelectionKey x && Equals(x);

                public override int GetHashCode() => (Index * 397) ^ (int)Device;
            }

            /// <summary>
            /// Row element that remembers the _rows index it was last bound to, so a click can be
            /// mapped back to its data.
            /// </summary>
            private sealed class MeasurementRowElement : VisualElement
            {
                public int Index;
            }

            public event Action SelectionChanged;

            public MeasurementPointList() : base()
            {
                styleSheets.Add(Resources.Load<StyleSheet>(STYLE_RESOURCE));
                AddToClassList(USSRoot);
                
                Add(CreateHeader());
                
                // The ListView's own selection is turned off because cell clicks handle selection
                // here.
                _listView = new ListView
                {
                    selectionType = SelectionType.None,
                    virtualizationMethod = CollectionVirtualizationMethod.DynamicHeight,
                    itemsSource = _rows,
                    makeItem = CreateRowElement,
                    bindItem = BindRowElement,
                };
                _listView.AddToClassList(USSList);
                _listView.style.flexGrow = 1;
                _listView.style.minHeight = 0;

                Add(_listView);
                // The inner ScrollView may not exist before the list is in a panel, so the setup
                // is retried on attach. The null guard makes the setup run only once.
                ConfigureScrollView();
                RegisterCallback<AttachToPanelEvent>(_ => ConfigureScrollView());
            }
            public void SetMeasurements(CompletedMeasurementData data)
            {
                _currentMeasurementData = data;
                RefreshRows();
            }

            /// <summary>
            /// Entering edit mode clears the selection. Leaving it does not bring the selection
            /// back. Rebuild recreates every row element.
            /// </summary>
            public void SetEditMode(bool isEditMode)
            {
                if (_isEditMode == isEditMode)
                    return;

                _isEditMode = isEditMode;
                if (isEditMode)
                    _selectedPoints.Clear();

                EnableInClassList(USSEditing, isEditMode);
                _listView.Rebuild();
            }

            /// <summary>
            /// Only blocks cell clicks; rows and cells look the same either way.
            /// </summary>
            public void SetInteractionLocked(bool isInteractionLocked)
            {
                _isInteractionLocked = isInteractionLocked;
            }

            /// <summary>
            /// Rows are rebuilt so their IsExcluded flags and disabled style match the new set.
            /// </summary>
            public void SetExcludedMeasurementPointIndexes(IEnumerable<int> indexes)
            {
                ReplaceExcludedMeasurementPointIndexes(indexes);
                RefreshRows();
            }

            /// <summary>
            /// Copies the exclusions sorted ascending. A null buffer is ignored.
            /// </summary>
            public void GetExcludedMeasurementPointIndexes(List<int> buffer)
            {
                if (buffer == null)
                    return;

                buffer.Clear();
                buffer.AddRange(_excludedMeasurementPointIndexes);
                buffer.Sort();
            }

            /// <summary>
            /// Counts rows that could still be used. ToggleExcludedPoint refuses to exclude once
            /// this reaches 3; for example, with 4 usable rows one more can be excluded, and then
            /// no further one.
            /// </summary>
            public int GetAvailableMeasurementPointSetsCount()
            {
                var count = 0;
                for (var i = 0; i < _rows.Count; i++)
                {
                    var row = _rows[i];
                    // A row counts as usable when either unit has a value and the row is not
                    // excluded.
                    if ((row.M_HasValue || row.S_HasValue) && !row.IsExcluded)
                        count++;
                }

                return count;
            }

            private VisualElement CreateHeader()
            {
                var header = VisualElementTools.CreateElement(new VisualElement(), USSRow);
                header.Add(VisualElementTools.CreateElement(new Label("#"), USSCell, USSCellFirst, USSCellHeader));
                header.Add(VisualElementTools.CreateElement(new Label("M"), USSCell, USSCellHeader));
                header.Add(VisualElementTools.CreateElement(new Label("S"), USSCell, USSCellHeader));

                return header;
            }

            /// <summary>
            /// The row ignores picking so that only its two measurement cells receive clicks.
            /// </summary>
            private VisualElement CreateRowElement()
            {
                var row = VisualElementTools.CreateElement(new MeasurementRowElement(), USSRow);
                row.pickingMode = PickingMode.Ignore;
                
                var indexLabel = VisualElementTools.CreateElement(new Label(), USSCell, USSCellFirst);
                indexLabel.name = IndexLabelName;
                indexLabel.pickingMode = PickingMode.Ignore;
                row.Add(indexLabel);
                row.Add(CreateMeasurementCell());
                row.Add(CreateMeasurementCell());
                return row;
            }

            private VisualElement CreateMeasurementCell()
            {
                var cell = VisualElementTools.CreateElement(new VisualElement(), USSCell);
                // Cells pick by position so that clicks on the labels inside them, which ignore
                // picking, still reach the cell's handler.
                cell.pickingMode = PickingMode.Position;

                cell.RegisterCallback<ClickEvent>(OnCellClicked);
                
                var statusIcon = VisualElementTools.CreateElement(new VisualElement(), CellStatusIcon);
                var angleLabel = new Label();
                var valueLabel = VisualElementTools.CreateElement(new Label(), USSCellGray);
                angleLabel.pickingMode = PickingMode.Ignore;
                valueLabel.pickingMode = PickingMode.Ignore;
                cell.Add(statusIcon);
                cell.Add(angleLabel);
                cell.Add(valueLabel);

                return cell;
            }

            private void ConfigureScrollView()
            {
                if (_scrollView != null)
                    return;

                _scrollView = _listView.Q<ScrollView>();
                if (_scrollView == null)
                    return;

                // Both scrollbars are hidden, and drag-to-scroll is set up for this scroll view.
                _scrollView.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                _scrollView.verticalScrollerVisibility = ScrollerVisibility.Hidden;
                new DragToScrollManipulator(_scrollView);
            }

            /// <summary>
            /// The unsigned compare rejects negative and too-large indexes together. It also stores
            /// the index for click handling, sets the icons and texts of both cells, restores the
            /// selection class, and greys out excluded rows.
            /// </summary>
            private void BindRowElement(VisualElement element, int index)
            {
                if ((uint)index >= (uint)_rows.Count)
                    return;

                var row = _rows[index];
                var rowElement = (MeasurementRowElement)element;
                rowElement.Index = index;
                ((Label)rowElement[IndexLabelIndex]).text = row.Index;

                var mCell = rowElement[MCellIndex];
                UpdateCellStatus(mCell[StatusIconIndex], row.M_HasValue, row.M_Status);
                ((Label)mCell[ValueLabelIndex]).text = row.M_Value;
                ((Label)mCell[AngleLabelIndex]).text = row.M_Angle;
                UpdateCellSelection(mCell, index, MeasurementPointDevice.M, row.M_HasValue);

                var sCell = rowElement[SCellIndex];
                UpdateCellStatus(sCell[StatusIconIndex], row.S_HasValue, row.S_Status);
                ((Label)sCell[ValueLabelIndex]).text = row.S_Value;
                ((Label)sCell[AngleLabelIndex]).text = row.S_Angle;
                UpdateCellSelection(sCell, index, MeasurementPointDevice.S, row.S_HasValue);

                rowElement.EnableInClassList(USSRowDisabled, row.IsExcluded);
            }
            
            
            /// <summary>
            /// One row per index up to soa.Count. A device with no unit data, or an index with no
            /// measurement, shows placeholders and no icon. Missing status arrays fall back in
            /// GetStatus.
            /// </summary>
            private void AddRowsFromSoA(CompletedMeasurementData data)
            {
                var soa = data.Measurements;
                if (soa == null)
                    return;
                var mDev = data.Vlm;
                var sDev = data.Vls;
                var mSoa = soa.GetUnitMeasurementsRef(mDev);
                var sSoa = soa.GetUnitMeasurementsRef(sDev);
                var mSt = soa.RMSEStatusesM;
                var sSt = soa.RMSEStatusesS;
                var count = soa.Count;
                for (var i = 0; i < count; i++)
                {
                    var mOpt = mSoa?.GetUnitMeasurement(i);
                    var sOpt = sSoa?.GetUnitMeasurement(i);
                    _rows.Add(CreateRow(
                        i,
                        mOpt,
                        mDev,
                        sOpt,
                        sDev,
                        GetStatus(mSt, i),
                        GetStatus(sSt, i),
                        _excludedMeasurementPointIndexes.Contains(i)));
                }
            }

            /// <summary>
            /// The row number is shown 1-based; for example, index 0 is shown as "1".
            /// </summary>
            private static (string Index, string M_Angle, string M_Value, string S_Angle, string S_Value, bool M_HasValue, bool S_HasValue, RMSEStatus M_Status, RMSEStatus S_Status, bool IsExcluded) CreateRow(
                int index,
                UnitMeasurement? mMeasurement,
                TelmeZaDevice mDevice,
                UnitMeasurement? sMeasurement,
                TelmeZaDevice sDevice,
                RMSEStatus statusM,
                RMSEStatus statusS,
                bool isExcluded)
            {
                return (
                    (index + 1).ToString(CultureInfo.InvariantCulture),
                    FormatAngle(mMeasurement, mDevice),
                    FormatValue(mMeasurement),
                    FormatAngle(sMeasurement, sDevice),
                    FormatValue(sMeasurement),
                    mMeasurement != null,
                    sMeasurement != null,
                    statusM,
                    statusS,
                    isExcluded
                );
            }

            /// <summary>
            /// A null array or an index past its end yields SigmaX1, which adds neither sigma icon
            /// class.
            /// </summary>
            private static RMSEStatus GetStatus(RMSEStatus[] statuses, int index) =>
                statuses == null || (uint)index >= (uint)statuses.Length ? RMSEStatus.SigmaX1 : statuses[index];

            /// <summary>
            /// One decimal with a degree sign, for example 12.34 becomes "12.3°". Unlike the chart
            /// position, the angle is not wrapped into 0..360.
            /// </summary>
            private static string FormatAngle(UnitMeasurement? measurement, TelmeZaDevice device)
            {
                if (measurement == null)
                    return Placeholder;

                var angle = measurement.Value.Angle(device);
                return angle.ToString("F1", CultureInfo.InvariantCulture) + "°";
            }

            private static string FormatValue(UnitMeasurement? measurement)
            {
                if (measurement == null)
                    return Placeholder;

                // Shown values are offset by Measurement.LASER_VALUE_BOUNDARY.max, while the charts
                // plot LaserValue minus the fitted shift. The two figures therefore differ.
                return (measurement.Value.LaserValue - Measurement.LASER_VALUE_BOUNDARY.max).ToString("F2", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Does nothing while locked or when the row index is stale. In edit mode, either cell
            /// toggles exclusion of the whole index. Otherwise, the cell at child 1 means M and any
            /// other means S. A cell without a value is ignored. Remove returns false when the key
            /// is absent, and in that case the key is added. The class is updated directly without
            /// a rebind, and listeners are notified.
            /// </summary>
            private void OnCellClicked(ClickEvent evt)
            {
                if (_isInteractionLocked)
                    return;

                if (evt.currentTarget is not VisualElement cell)
                    return;
                if (cell.parent is not MeasurementRowElement rowElement)
                    return;
                var index = rowElement.Index;
                if ((uint)index >= (uint)_rows.Count)
                    return;

                if (_isEditMode)
                {
                    ToggleExcludedPoint(index);
                    return;
                }

                var device = ReferenceEquals(rowElement[1], cell)
                    ? MeasurementPointDevice.M
                    : MeasurementPointDevice.S;

                var row = _rows[index];
                var deviceHasValue = device == MeasurementPointDevice.M ? row.M_HasValue : row.S_HasValue;
                if (!deviceHasValue)
                    return;

                var key = new PointSelectionKey(index, device);
                var isSelected = _selectedPoints.Remove(key) == false;
                if (isSelected)
                    _selectedPoints.Add(key);

                cell.EnableInClassList(USSCellSelected, isSelected);
                SelectionChanged?.Invoke();
            }

            /// <summary>
            /// The order follows the HashSet's enumeration.
            /// </summary>
            public void GetSelectedPoints(List<PointSelectionKey> buffer)
            {
                if (buffer == null)
                    return;

                buffer.Clear();
                buffer.AddRange(_selectedPoints);
            }

            /// <summary>
            /// A cell is marked selected only if its key is in the set and the cell has a value.
            /// </summary>
            private void UpdateCellSelection(VisualElement cell, int index, MeasurementPointDevice device, bool hasValue)
            {
                var isSelected = hasValue && _selectedPoints.Contains(new PointSelectionKey(index, device));
                cell.EnableInClassList(USSCellSelected, isSelected);
            }

            /// <summary>
            /// The icon is hidden when there is no value. SigmaX2 and SigmaX3 each add their own
            /// class, and SigmaX1 adds neither.
            /// </summary>
            private void UpdateCellStatus(VisualElement icon, bool hasValue, RMSEStatus status)
            {
                icon.style.display = hasValue ? DisplayStyle.Flex : DisplayStyle.None;
                icon.EnableInClassList(CellStatusIconSigmaX2, hasValue && status == RMSEStatus.SigmaX2);
                icon.EnableInClassList(CellStatusIconSigmaX3, hasValue && status == RMSEStatus.SigmaX3);
            }

            /// <summary>
            /// Drops keys whose index is past the new row count or whose device no longer has a
            /// value.
            /// </summary>
            private void PruneSelection()
            {
                _selectedPoints.RemoveWhere(key =>
                {
                    if ((uint)key.Index >= (uint)_rows.Count)
                        return true;
                    var row = _rows[key.Index];
                    return key.Device switch
                    {
                        MeasurementPointDevice.M => !row.M_HasValue,
                        _ => !row.S_HasValue
                    };
                });
            }

            /// <summary>
            /// Rows with no value on either device are ignored. Excluding is refused when 3 or
            /// fewer usable rows remain, but including a row is always allowed. Remove returns
            /// false when the index is absent, and in that case it is added.
            /// </summary>
            private void ToggleExcludedPoint(int index)
            {
                var row = _rows[index];
                if (!row.M_HasValue && !row.S_HasValue)
                    return;
                if (!row.IsExcluded && GetAvailableMeasurementPointSetsCount() <= 3)
                    return;

                if (!_excludedMeasurementPointIndexes.Remove(index))
                    _excludedMeasurementPointIndexes.Add(index);

                RefreshRows();
            }

            /// <summary>
            /// Rebuilds every row. Empty data also clears the selection; otherwise the selection is
            /// pruned against the new rows. RefreshItems rebinds the visible elements.
            /// </summary>
            private void RefreshRows()
            {
                _rows.Clear();
                if (!_currentMeasurementData.HasData)
                {
                    _selectedPoints.Clear();
                    _listView.RefreshItems();
                    return;
                }

                AddRowsFromSoA(_currentMeasurementData);
                PruneSelection();
                _listView.RefreshItems();
            }

            /// <summary>
            /// A null input leaves the set empty, and negative indexes are dropped.
            /// </summary>
            private void ReplaceExcludedMeasurementPointIndexes(IEnumerable<int> indexes)
            {
                _excludedMeasurementPointIndexes.Clear();
                if (indexes == null)
                    return;

                foreach (var index in indexes)
                {
                    if (index >= 0)
                        _excludedMeasurementPointIndexes.Add(index);
                }
            }
        }
    }
}
