/*
 * Keeps a fixed-size grid of nullable measured values, indexed [row][column], along with the
 * selected cell and a progress value for the running measurement. Measure runs one filtered
 * reading on the current device and writes the offset laser value into the selected cell.
 * ApplyMeasurements, ClearMeasurements and ResizeMeasurementsPreservingIntersection rewrite the
 * grid for a given area. Each change to the grid invalidates ResultModel's calculated result and
 * the grid atom, so observers recompute. Initialize publishes the instance through the static
 * Instance property, and OnDestroy clears it.
 */
using System;
using Cysharp.Threading.Tasks;
using API;
using API.CommandProtocol;
using API.UnitCommands;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Models;
using UniMob;
using UnityEngine;
using TelmeZaAlgorithms = Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms;

namespace APP.Geometry.Models
{
    public class MeasurementModel : UniMobModelMB
    {
        private static readonly MeasureSettings DEFAULT_MEASURE_SETTINGS = new()
        {
            CalibrateValues = true,
            AverageAngle = true,
            AverageLaserValue = true,
        };

        public static MeasurementModel? Instance { get; set; }

        /// <summary>
        /// The grid array is allocated once and its cells are changed in place, so the reference
        /// never changes; every change must call Invalidate or observers of MeasurementPoints will
        /// not update.
        /// </summary>
        private readonly MutableAtom<float?[][]> _measurementPointsAtom = Atom.Value(CreateMeasurementPointsGrid());

        public float?[][] MeasurementPoints => _measurementPointsAtom.Value;

        [Atom]
        public float MeasuringProgress { get; private set; }

        [Atom]
        public (int x, int y) CurrentMeasurementPoint { get; private set; } = (-1, -1);

        [Atom]
        public bool IsResultAvailable
        {
            // Counts measured cells inside the active setup area and stops as soon as enough are
            // found: 2 in straightness mode, otherwise 3. For example, in straightness mode with
            // cells (0,0) and (1,0) set, it returns true on the second cell.
            get
            {
                SetupModel setup = SetupModel.Instance!;
                int requiredPointsCount = setup.IsStraightnessMode ? 2 : 3;
                int measuredPointsCount = 0;

                // No clamping is done here, so VerticalLength and HorizontalLength must stay
                // within the grid's MAX_LENGTH rows and MAX_FLANGE_POINTS_PER_CIRCLE columns.
                for (int verticalIndex = 0; verticalIndex < setup.VerticalLength; verticalIndex++)
                {
                    for (int horizontalIndex = 0; horizontalIndex < setup.HorizontalLength; horizontalIndex++)
                    {
                        if (MeasurementPoints[verticalIndex][horizontalIndex].HasValue)
                        {
                            measuredPointsCount++;

                            if (measuredPointsCount >= requiredPointsCount)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Raised with x as the column, y as the row, and the cell's current value, which is null
        /// for cleared cells.
        /// </summary>
        public Action<(int x, int y, float? value)>? OnPointMeasured;

        private Action<double>? _filterComplition;

        private (TelmeZaAlgorithms.ICustomFilter plane, TelmeZaAlgorithms.ICustomFilter laser) _filters =
            new(new TelmeZaAlgorithms.FastFilter(2), new TelmeZaAlgorithms.FastFilter(2));

        private uint _accumulationTime = 1;

        public override void Initialize()
        {
            Instance = this;
        }

        protected override void OnDestroy()
        {
            Instance = null;

            base.OnDestroy();
        }

        /// <summary>
        /// Запускает измерение одиночного значения лазера
        /// </summary>
        public async UniTask<VLResult<(UnitMeasurement measurement, uint accumulationTime, CommandStatus status), Failure>> RunMeasureWithFilterSingle(
            global::Models.Device device)
        {
            // Vlm devices use the plane filter; every other device type uses the laser filter.
            TelmeZaAlgorithms.ICustomFilter customFilter =
                device.Type == Libraries.TelmeZaAlgorithms.VlDeviceType.Vlm ? _filters.plane : _filters.laser;

            // Raising progress above zero before the first callback makes Measure's guard treat
            // the run as busy, and Max keeps the reported progress from going down.
            MeasuringProgress = Mathf.Max(MeasuringProgress, 0.01f);

            // The session is cancelled when this component is destroyed; a failure is passed back
            // to the caller unchanged.
            if (!(await new API.DeviceService.FilteredMeasurementSession().RunSingle(
                    device,
                    customFilter,
                    initialAccumulationTime: null,
                    angleFilterLevel: null,
                    onProgress: progress =>
                    {
                        MeasuringProgress = Mathf.Max(MeasuringProgress, (float)progress);
                    },
                    cancellationToken: this.GetCancellationTokenOnDestroy())).TryPick(
                    out API.DeviceService.FilteredMeasurementResult filteredResult, out Failure failure))
            {
                return failure;
            }

            return (filteredResult.Measurement, filteredResult.AccumulationTime, filteredResult.Status);
        }

        public async UniTask Measure()
        {
            // A nonzero progress means a measurement is already running, so repeated calls are
            // ignored until the finally block resets it.
            if (MeasuringProgress > 0)
            {
                return;
            }

            // In manual mode, the mock device is given a random laser value between -3 and 3 so
            // there is something to read.
            if (Devices.Instance.IsManual)
            {
                Devices.Instance.MockDevices.SetRandomLaserValue(VlDeviceType.Vlm, -3, 3);
            }

            try
            {
                if (!(await RunMeasureWithFilterSingle(Devices.Instance.CurrentDevice!)).TryPick(
                        out (UnitMeasurement measurement, uint accumulationTime, CommandStatus status) measureParams, out Failure failure))
                {
                    Debug.Log(Failure.ToFailureString(failure, 121));

                    return;
                }

                // The stored value is the laser value minus the second element of
                // LASER_VALUE_BOUNDARY. For example, a reading of 5.2 with that element equal to 2
                // stores 3.2.
                SetMeasuredValue((float)(measureParams.measurement.LaserValue - Measurement.LASER_VALUE_BOUNDARY.Item2));
            }
            finally
            {
                // This runs on success, on failure and on exceptions, so the busy guard is always
                // reopened.
                MeasuringProgress = 0;
            }
        }

        private void SetMeasuredValue(float value)
        {
            int indexX = CurrentMeasurementPoint.x;
            int indexY = CurrentMeasurementPoint.y;

            // With no selected point (-1, -1), the measured value is dropped.
            if (indexX < 0 || indexY < 0)
            {
                return;
            }

            if (indexY >= MeasurementPoints.Length || indexX >= MeasurementPoints[indexY].Length)
            {
                return;
            }

            // The cell is written first, then the derived result and the atom are invalidated, and
            // only then is the listener notified, so handlers see the new value.
            MeasurementPoints[indexY][indexX] = value;
            ResultModel.Instance?.InvalidateCalculatedResult();
            _measurementPointsAtom.Invalidate();

            NotifyPointChanged(indexX, indexY);
        }

        private static float?[][] CreateMeasurementPointsGrid()
        {
            float?[][] measurementPoints = new float?[SetupModel.MAX_LENGTH][];
            // Every cell starts as null, meaning not measured.
            for (int i = 0; i < SetupModel.MAX_LENGTH; i++) measurementPoints[i] = new float?[SetupModel.MAX_FLANGE_POINTS_PER_CIRCLE];

            return measurementPoints;
        }

        /// <summary>
        /// Scans row by row within the active area and selects the first cell without a value; if
        /// every cell is measured, it falls back to (0, 0). The tuple is passed as (column, row).
        /// </summary>
        public void SetFirstUnMeasuredPoint()
        {
            SetupModel setup = SetupModel.Instance!;

            for (int verticalIndex = 0; verticalIndex < setup.VerticalLength; verticalIndex++)
            {
                for (int horizontalIndex = 0; horizontalIndex < setup.HorizontalLength; horizontalIndex++)
                {
                    if (!MeasurementPoints[verticalIndex][horizontalIndex].HasValue)
                    {
                        SetCurrentPoint((horizontalIndex, verticalIndex));
                        return;
                    }
                }
            }

            SetCurrentPoint((0, 0));
        }

        public void SetCurrentPoint((int x, int y) index)
        {
            CurrentMeasurementPoint = index;
        }

        /// <summary>
        /// Clears the whole grid, then copies values[row, column] limited by the requested lengths,
        /// the source dimensions and the grid size. For example, a 3x4 source with verticalLength 5
        /// and horizontalLength 2 copies 3 rows of 2 columns. A null source leaves the grid empty.
        /// </summary>
        public void ApplyMeasurements(float?[,]? values, int horizontalLength, int verticalLength)
        {
            ClearMeasurementGrid();

            if (values is not null)
            {
                int rowCount = Mathf.Min(verticalLength, Mathf.Min(values.GetLength(0), MeasurementPoints.Length));
                for (int verticalIndex = 0; verticalIndex < rowCount; verticalIndex++)
                {
                    int columnCount = Mathf.Min(horizontalLength, Mathf.Min(values.GetLength(1), MeasurementPoints[verticalIndex].Length));
                    for (int horizontalIndex = 0; horizontalIndex < columnCount; horizontalIndex++)
                    {
                        MeasurementPoints[verticalIndex][horizontalIndex] = values[verticalIndex, horizontalIndex];
                    }
                }
            }

            ResultModel.Instance?.InvalidateCalculatedResult();
            _measurementPointsAtom.Invalidate();
            // Notifications cover the whole requested area, clamped to the grid, including cells
            // left null.
            NotifyMeasurementArea(horizontalLength, verticalLength);
        }

        public void ClearMeasurements(int horizontalLength, int verticalLength)
        {
            ClearMeasurementGrid();
            // Resetting progress to 0 lets Measure start again, and the selection is removed.
            MeasuringProgress = 0;
            CurrentMeasurementPoint = (-1, -1);
            ResultModel.Instance?.InvalidateCalculatedResult();
            _measurementPointsAtom.Invalidate();
            NotifyMeasurementArea(horizontalLength, verticalLength);
        }

        /// <summary>
        /// Сохраняет только пересечение прежней и новой области.
        /// </summary>
        public void ResizeMeasurementsPreservingIntersection(
            int previousHorizontalLength, int previousVerticalLength, int horizontalLength, int verticalLength)
        {
            // Cells outside the old area are assumed to be null already, so only cells inside the
            // old area but outside the new one are cleared.
            int clampedPreviousVertical = Mathf.Clamp(previousVerticalLength, 0, MeasurementPoints.Length);
            int clampedVertical = Mathf.Clamp(verticalLength, 0, MeasurementPoints.Length);

            int rowCount = Mathf.Max(clampedPreviousVertical, clampedVertical);
            for (int verticalIndex = 0; verticalIndex < rowCount; verticalIndex++)
            {
                int previousColumn = verticalIndex < clampedPreviousVertical
                    ? Mathf.Clamp(previousHorizontalLength, 0, MeasurementPoints[verticalIndex].Length)
                    : 0;
                int column = verticalIndex < clampedVertical
                    ? Mathf.Clamp(horizontalLength, 0, MeasurementPoints[verticalIndex].Length)
                    : 0;

                // A row past the new height loses its whole old span. For example, going from 3
                // rows to 1 clears rows 1 and 2 from column 0 up to the old width.
                if (verticalIndex >= clampedVertical && previousColumn > 0)
                {
                    Array.Clear(MeasurementPoints[verticalIndex], 0, previousColumn);
                    continue;
                }

                // A shrinking width clears the tail of the row. For example, going from width 4 to
                // width 2 clears columns 2 and 3; a growing width clears nothing.
                if (column < previousColumn)
                {
                    Array.Clear(MeasurementPoints[verticalIndex], column, previousColumn - column);
                }
            }

            // The selection is dropped if it falls outside the new area. No per-cell notifications
            // are raised here, unlike Apply and Clear.
            if (CurrentMeasurementPoint.x >= horizontalLength ||
                CurrentMeasurementPoint.y >= verticalLength)
            {
                CurrentMeasurementPoint = (-1, -1);
            }

            ResultModel.Instance?.InvalidateCalculatedResult();
            _measurementPointsAtom.Invalidate();
        }

        private void ClearMeasurementGrid()
        {
            for (int y = 0; y < MeasurementPoints.Length; y++)
            {
                // Clears every row over its full length, not just the active area.
                Array.Clear(MeasurementPoints[y], 0, MeasurementPoints[y].Length);
            }
        }

        private void NotifyMeasurementArea(int horizontalLength, int verticalLength)
        {
            int rowCount = Mathf.Clamp(verticalLength, 0, MeasurementPoints.Length);
            for (int verticalIndex = 0; verticalIndex < rowCount; verticalIndex++)
            {
                int columnCount = Mathf.Clamp(horizontalLength, 0, MeasurementPoints[verticalIndex].Length);
                for (int horizontalIndex = 0; horizontalIndex < columnCount; horizontalIndex++)
                {
                    NotifyPointChanged(horizontalIndex, verticalIndex);
                }
            }
        }

        private void NotifyPointChanged(int x, int y)
        {
            // x selects the column and y the row, so both must be inside the grid.
            OnPointMeasured?.Invoke((x, y, MeasurementPoints[y][x]));
        }
    }
}
