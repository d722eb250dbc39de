/*
 * Saves one geometry measurement session through SaveSystem under a single file name, and loads it
 * back into the shared SetupModel, MeasurementModel, ToleranceModel and Settings singletons.
 * StartNew or Continue marks the session active, fills the models and writes a snapshot at once.
 * InitializeAutoSave then saves at once on each point-measured event, and debounced when layout,
 * unit or tolerance values change. Two flags gate every autosave path: nothing autosaves before a
 * session is started, or while StartNew or Continue is still writing into the models. A shared
 * version counter drops a pending debounced save whenever a newer request, a direct save or
 * StopAutoSave happens.
 */
using System;
using System.Collections.Generic;
using API.SaveSystem;
using Cysharp.Threading.Tasks;
using Libraries.TelmeZaAlgorithms;
using UniMob;
using UnityEngine;

namespace APP.Geometry.Models
{
    public static class GeometrySession
    {
        private const string SaveFileName = "geometry_session";
        /// <summary>
        /// Debounce window in milliseconds, counted in real time because the delay ignores the time
        /// scale.
        /// </summary>
        private const int SaveDebounceMs = 1500;
        /// <summary>
        /// Undo actions for every hook InitializeAutoSave adds; StopAutoSave runs them and empties
        /// the list.
        /// </summary>
        private static readonly List<Action> _unBind = new();
        /// <summary>
        /// Set to true by StartNew and Continue and never reset here; until then RequestSave and
        /// SaveIfActive do nothing.
        /// </summary>
        private static bool _isActiveSession;
        /// <summary>
        /// True only while StartNew or Continue pushes values into the models, so those writes
        /// don't schedule autosaves of a half-applied state.
        /// </summary>
        private static bool _isApplyingSession;
        /// <summary>
        /// Each save request or stop bumps this; a delayed save runs only if the counter still
        /// holds the value it captured.
        /// </summary>
        private static int _saveRequestVersion;

        /// <summary>
        /// Performs a full load each time it is read; true only when the file loads and its
        /// hasSession flag is set.
        /// </summary>
        public static bool HasSavedSession => TryLoad(out _);

        public static int LastSessionUnix
        {
            get
            {
                // Returns 0 when there is no session or when the stored date text does not parse.
                if (!TryLoad(out var dto)) return 0;
                if (!DateTime.TryParse(dto.lastSessionDate, out var date)) return 0;

                // The date is the round-trip text of local DateTime.Now; ToUniversalTime converts
                // it before Unix seconds are taken, and the long result is cast to int.
                return (int)new DateTimeOffset(date.ToUniversalTime()).ToUnixTimeSeconds();
            }
        }

        /// <summary>
        /// Saves at once on each measured point, and debounced on layout, dimension, unit and
        /// tolerance changes.
        /// </summary>
        public static void InitializeAutoSave()
        {
            // Unhooks any earlier binding first, so calling this twice does not subscribe the
            // event or the reaction twice.
            StopAutoSave();

            var measurement = MeasurementModel.Instance;
            measurement.OnPointMeasured += HandlePointMeasured;
            _unBind.Add(() => measurement.OnPointMeasured -= HandlePointMeasured);

            var setup = SetupModel.Instance;
            // The reaction watches the tuple and calls RequestSave when any element changes; it is
            // bound to setup.Lifetime, and its Deactivate is stored for StopAutoSave.
            _unBind.Add(Atom.Reaction(setup.Lifetime,
                () => (setup.Type, setup.HorizontalLength, setup.VerticalLength, setup.HorizontalDimensions,
                    setup.VerticalDimensions, setup.MeasurementCircleDiameters,
                    global::Models.Settings.Instance.UnitType, ToleranceModel.Instance.Current),
                _ => RequestSave()).Deactivate);
        }

        public static void StopAutoSave()
        {
            // Makes any debounced save that is still waiting fail its version check, so none fires
            // after stopping.
            _saveRequestVersion++;

            foreach (var unBind in _unBind)
            {
                unBind?.Invoke();
            }

            _unBind.Clear();
        }

        public static void StartNew(SetupModel.MeasurementType type)
        {
            _isActiveSession = true;
            _isApplyingSession = true;

            SetupModel.Instance.Type = type;

            // Flange layouts start with 8 horizontal points, all other types with 2; every type
            // starts with 2 vertical.
            var defaultHorizontalLength = type == SetupModel.MeasurementType.Flange ? 8 : 2;
            const int defaultVerticalLength = 2;

            // Fresh zeroed arrays, sized the same as those CopyDimensions and CopyDiameters write.
            SetupModel.Instance.ApplyLayout(
                defaultHorizontalLength,
                defaultVerticalLength,
                new float[SetupModel.MAX_LENGTH - 1],
                new float[SetupModel.MAX_LENGTH - 1],
                new float[SetupModel.MAX_LENGTH]
            );

            MeasurementModel.Instance.ClearMeasurements(defaultHorizontalLength, defaultVerticalLength);
            ResultModel.Instance.Clear();
            ToleranceModel.Instance.SetTolerance(new Tolerance());

            _isApplyingSession = false;
            // Writes the new session at once, replacing any saved one, and through the version
            // bump cancels any pending debounced save.
            SaveCurrent();
        }

        public static bool Continue()
        {
            // When nothing is saved, returns false without touching any model.
            if (!TryLoad(out var dto)) return false;

            _isActiveSession = true;
            _isApplyingSession = true;

            SetupModel.Instance.Type = dto.measurementType;

            // Lengths are clamped to the current limits, read after Type has been restored; a
            // saved value out of range is pulled to the nearest bound.
            var horizontalLength = Mathf.Clamp(dto.horizontalLength, SetupModel.Instance.MinHorizontalLength, SetupModel.Instance.MaxHorizontalLength);
            var verticalLength = Mathf.Clamp(dto.verticalLength, SetupModel.MIN_LENGTH, SetupModel.MAX_LENGTH);

            global::Models.Settings.Instance.UnitType = dto.unitType;
            // A blank name falls back to "default", and Excellent is forced non-negative, so -0.3
            // loads as 0.3.
            ToleranceModel.Instance.SetTolerance(new Tolerance
            {
                Name = string.IsNullOrEmpty(dto.toleranceName) ? "default" : dto.toleranceName,
                Excellent = Mathf.Abs(dto.toleranceExcellent)
            });

            SetupModel.Instance.ApplyLayout(
                horizontalLength,
                verticalLength,
                dto.horizontalDimensions,
                dto.verticalDimensions,
                dto.measurementCircleDiameters
            );

            // The measurement grid is rebuilt to the clamped size; results are cleared, not
            // restored.
            MeasurementModel.Instance.ApplyMeasurements(CreateMeasurementValues(dto, horizontalLength, verticalLength), horizontalLength, verticalLength);
            ResultModel.Instance.Clear();

            _isApplyingSession = false;
            // Saves straight back, so the stored snapshot matches the clamped values and carries a
            // new date.
            SaveCurrent();

            return true;
        }

        public static void SaveCurrent()
        {
            // A direct write already captures the current state, so the bump cancels any pending
            // debounced save.
            _saveRequestVersion++;
            SaveSystem.Initialize();
            SaveSystem.Save(CreateDto(), SaveFileName);
        }

        private static void RequestSave()
        {
            if (!_isActiveSession || _isApplyingSession) return;

            // Each request takes a new version, so only the last one in a burst saves. Example:
            // changes at 0 ms and 1000 ms get versions n and n+1; the first wakes at 1500 ms,
            // finds a mismatch and skips; the second saves at 2500 ms.
            SaveAfterDelay(++_saveRequestVersion).Forget();
        }

        private static async UniTaskVoid SaveAfterDelay(int requestVersion)
        {
            await UniTask.Delay(SaveDebounceMs, ignoreTimeScale: true);

            if (requestVersion == _saveRequestVersion)
            {
                SaveIfActive();
            }
        }

        private static void SaveIfActive()
        {
            // Checked again here because the flags can change during the debounce delay, and point
            // events also call this.
            if (!_isActiveSession || _isApplyingSession) return;

            SaveCurrent();
        }

        private static bool TryLoad(out GeometrySessionDto dto)
        {
            SaveSystem.Initialize();

            var result = SaveSystem.Load<GeometrySessionDto>(SaveFileName);
            if (!result.TryPick(out dto))
            {
                return false;
            }

            // Also false when the loaded object is null or its hasSession flag is false.
            return dto is { hasSession: true };
        }

        private static GeometrySessionDto CreateDto()
        {
            var setup = SetupModel.Instance;

            return new GeometrySessionDto
            {
                hasSession = true,
                lastSessionDate = DateTime.Now.ToString("O"),
                unitType = global::Models.Settings.Instance.UnitType,
                measurementType = setup.Type,
                horizontalLength = setup.HorizontalLength,
                verticalLength = setup.VerticalLength,
                horizontalDimensions = CopyDimensions(setup.HorizontalDimensions),
                verticalDimensions = CopyDimensions(setup.VerticalDimensions),
                measurementCircleDiameters = CopyDiameters(setup.MeasurementCircleDiameters),
                measurements = CreateMeasurementRows(setup.HorizontalLength, setup.VerticalLength),
                toleranceName = ToleranceModel.Instance.Current?.Name ?? "default",
                toleranceExcellent = ToleranceModel.Instance.Current?.Excellent ?? new Tolerance().Excellent
            };
        }

        /// <summary>
        /// Always returns an array of MAX_LENGTH - 1 entries, truncated or zero-padded; null input
        /// gives all zeros.
        /// </summary>
        private static float[] CopyDimensions(float[] values)
        {
            var copy = new float[SetupModel.MAX_LENGTH - 1];
            if (values == null) return copy;

            Array.Copy(values, copy, Mathf.Min(values.Length, copy.Length));
            return copy;
        }

        private static float[] CopyDiameters(float[] values)
        {
            var copy = new float[SetupModel.MAX_LENGTH];
            if (values == null) return copy;

            Array.Copy(values, copy, Mathf.Min(values.Length, copy.Length));
            return copy;
        }

        /// <summary>
        /// Rows are capped by both verticalLength and the stored grid, and columns likewise. Each
        /// float? becomes a hasValue flag plus a value, with 0 for empty cells.
        /// </summary>
        private static GeometryMeasurementRowDto[] CreateMeasurementRows(int horizontalLength, int verticalLength)
        {
            var points = MeasurementModel.Instance.MeasurementPoints;
            var rowCount = Mathf.Clamp(verticalLength, 0, points.Length);
            var rows = new GeometryMeasurementRowDto[rowCount];

            for (var v = 0; v < rowCount; v++)
            {
                var columnCount = Mathf.Clamp(horizontalLength, 0, points[v].Length);
                rows[v] = new GeometryMeasurementRowDto
                {
                    values = new GeometryMeasurementValueDto[columnCount]
                };

                for (var h = 0; h < columnCount; h++)
                {
                    var value = points[v][h];
                    rows[v].values[h] = new GeometryMeasurementValueDto
                    {
                        hasValue = value.HasValue,
                        value = value ?? 0f
                    };
                }
            }

            return rows;
        }

        /// <summary>
        /// Rebuilds a grid of exactly verticalLength by horizontalLength. Missing or null rows,
        /// short rows and cells whose hasValue is false stay null, and saved data beyond the grid
        /// is ignored.
        /// </summary>
        private static float?[,] CreateMeasurementValues(GeometrySessionDto dto, int horizontalLength, int verticalLength)
        {
            var values = new float?[verticalLength, horizontalLength];
            if (dto.measurements == null) return values;

            var rowCount = Mathf.Min(verticalLength, dto.measurements.Length);
            for (var v = 0; v < rowCount; v++)
            {
                var row = dto.measurements[v]?.values;
                if (row == null) continue;

                var columnCount = Mathf.Min(horizontalLength, row.Length);
                for (var h = 0; h < columnCount; h++)
                {
                    if (!row[h].hasValue) continue;

                    values[v, h] = row[h].value;
                }
            }

            return values;
        }

        /// <summary>
        /// Ignores the event payload: every measured point saves at once, without debounce, and so
        /// also cancels any pending debounced save.
        /// </summary>
        private static void HandlePointMeasured((int x, int y, float? value) _)
        {
            SaveIfActive();
        }
    }

    /// <summary>
    /// Serialized snapshot of one session; the field initializers give the values a new instance
    /// starts with.
    /// </summary>
    [Serializable]
    public class GeometrySessionDto
    {
        public bool hasSession;
        public string lastSessionDate = "";
        public Libraries.TelmeZaAlgorithms.Units unitType;
        public SetupModel.MeasurementType measurementType;
        public int horizontalLength = 2;
        public int verticalLength = 2;
        public float[] horizontalDimensions = Array.Empty<float>();
        public float[] verticalDimensions = Array.Empty<float>();
        public float[] measurementCircleDiameters = Array.Empty<float>();
        public GeometryMeasurementRowDto[] measurements = Array.Empty<GeometryMeasurementRowDto>();
        public string toleranceName = "default";
        public float toleranceExcellent = 0.5f;
    }

    [Serializable]
    public class GeometryMeasurementRowDto
    {
        public GeometryMeasurementValueDto[] values = Array.Empty<GeometryMeasurementValueDto>();
    }

    /// <summary>
    /// One grid cell; value means something only when hasValue is true.
    /// </summary>
    [Serializable]
    public class GeometryMeasurementValueDto
    {
        public bool hasValue;
        public float value;
    }
}
