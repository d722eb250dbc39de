/*
 * Measures runout at six fixed positions. A session is opened at one position and collects samples
 * while tracking their running minimum and maximum. On stop, it stores maximum minus minimum as
 * that position's result, along with a reduced set of graph points. Results are persisted as a
 * list of six values plus a bitmask showing which positions hold a value; graph data is not
 * persisted.
 */
using System;
using System.Collections.Generic;
using Libraries;

namespace Models
{
    /// <summary>
    /// One plotted sample: its index in the original sample sequence and its value.
    /// </summary>
    public readonly struct ShaftRunoutGraphPoint
    {
        public int SampleIndex { get; }
        public float Value { get; }

        public ShaftRunoutGraphPoint(int sampleIndex, float value)
        {
            SampleIndex = sampleIndex;
            Value = value;
        }
    }

    public sealed class ShaftRunoutGraphData
    {
        public IReadOnlyList<ShaftRunoutGraphPoint> Points { get; }
        public int SourcePointsCount { get; }
        public float Minimum { get; }
        public float Maximum { get; }
        public float Center { get; }

        public ShaftRunoutGraphData(
            IReadOnlyList<ShaftRunoutGraphPoint> points,
            int sourcePointsCount,
            float minimum,
            float maximum
        )
        {
            Points = points;
            SourcePointsCount = sourcePointsCount;
            Minimum = minimum;
            Maximum = maximum;
            // Midpoint of the range; minimum 2 and maximum 6 give 4.
            Center = minimum + (maximum - minimum) / 2f;
        }
    }

    public sealed class ShaftRunout
    {
        public const int POSITIONS_COUNT = 6;
        public const int MAX_GRAPH_POINTS_COUNT = 10;

        /// <summary>
        /// Samples of the open session only; emptied whenever the session ends.
        /// </summary>
        private readonly List<float> _currentMeasurements = new();
        private readonly ShaftRunoutGraphData[] _graphData = new ShaftRunoutGraphData[POSITIONS_COUNT];

        /// <summary>
        /// Null marks a position with no result; a value is the max-minus-min spread of that
        /// position's last completed session.
        /// </summary>
        public float?[] Positions { get; } = new float?[POSITIONS_COUNT];
        public int? CurrentPosition { get; private set; }
        public IReadOnlyList<float> CurrentMeasurements => _currentMeasurements;
        public IReadOnlyList<ShaftRunoutGraphData> GraphData => _graphData;
        public float? Minimum { get; private set; }
        public float? Maximum { get; private set; }

        public event Action<float> OnMeasurementAdded;
        public event Action OnResultChanged;

        /// <summary>
        /// Throws for positions outside 0..5. Ends any open session without keeping it and discards
        /// this position's stored result and graph, so the position stays empty until
        /// StopMeasurement succeeds.
        /// </summary>
        public void StartMeasurement(int position)
        {
            if (position < 0 || position >= POSITIONS_COUNT)
                throw new ArgumentOutOfRangeException(nameof(position));

            ClearCurrentMeasurement();

            bool hasAnyResult = Positions[position].HasValue || _graphData[position] != null;
            Positions[position] = null;
            _graphData[position] = null;
            CurrentPosition = position;

            // Raised only when something was actually removed.
            if (hasAnyResult)
                OnResultChanged?.Invoke();
        }

        /// <summary>
        /// Returns false and ignores the value when no session is open.
        /// </summary>
        public bool AddMeasurement(float value)
        {
            if (!CurrentPosition.HasValue)
                return false;

            _currentMeasurements.Add(value);
            Minimum = Minimum.HasValue ? Math.Min(Minimum.Value, value) : value;
            Maximum = Maximum.HasValue ? Math.Max(Maximum.Value, value) : value;
            OnMeasurementAdded?.Invoke(value);

            return true;
        }

        /// <summary>
        /// Returns false and stores nothing when no sample was added; the session is closed either
        /// way. Example: samples 3, 1 and 5 store 4.
        /// </summary>
        public bool StopMeasurement()
        {
            if (!CurrentPosition.HasValue)
                return false;

            int position = CurrentPosition.Value;
            bool hasResult = Minimum.HasValue && Maximum.HasValue;

            if (hasResult)
            {
                _graphData[position] = CreateGraphData(
                    _currentMeasurements,
                    Minimum.Value,
                    Maximum.Value
                );
                Positions[position] = Maximum.Value - Minimum.Value;
            }

            ClearCurrentMeasurement();

            if (hasResult)
                OnResultChanged?.Invoke();

            return hasResult;
        }

        /// <summary>
        /// StartMeasurement already emptied the position, so after a cancel it has no result; no
        /// event is raised.
        /// </summary>
        public void CancelMeasurement()
        {
            ClearCurrentMeasurement();
        }

        /// <summary>
        /// Raises no event, so listeners and saving are not triggered.
        /// </summary>
        public void Reset()
        {
            Array.Clear(Positions, 0, Positions.Length);
            Array.Clear(_graphData, 0, _graphData.Length);
            ClearCurrentMeasurement();
        }

        /// <summary>
        /// Restores only positions whose bit is set in the mask; list entries beyond six are
        /// ignored and graph data stays empty. Example: mask 5 (binary 101) restores positions 0
        /// and 2.
        /// </summary>
        public void ApplyPersistentData(IReadOnlyList<float> positions, int measuredPositionsMask)
        {
            Reset();

            if (positions == null)
                return;

            int count = Math.Min(positions.Count, POSITIONS_COUNT);
            for (int i = 0; i < count; i++)
            {
                if ((measuredPositionsMask & (1 << i)) == 0)
                    continue;

                Positions[i] = positions[i];
            }
        }

        /// <summary>
        /// Writes 0 for empty positions; the mask from ToMeasuredPositionsMask tells an empty slot
        /// apart from a real zero.
        /// </summary>
        public List<float> ToPersistentData()
        {
            List<float> result = new(POSITIONS_COUNT);
            for (int i = 0; i < POSITIONS_COUNT; i++)
                result.Add(Positions[i] ?? 0f);

            return result;
        }

        /// <summary>
        /// Bit i is set when position i holds a value.
        /// </summary>
        public int ToMeasuredPositionsMask()
        {
            int result = 0;
            for (int i = 0; i < POSITIONS_COUNT; i++)
            {
                if (Positions[i].HasValue)
                    result |= 1 << i;
            }

            return result;
        }

        /// <summary>
        /// Series of up to ten samples are copied as-is. Longer series are cut into five segments,
        /// and each segment contributes its lowest and highest sample in their original order, so
        /// at most ten points keep the visible peaks. Example: 23 samples give segment bounds 0, 4,
        /// 9, 13, 18 and 23 through integer division.
        /// </summary>
        private static ShaftRunoutGraphData CreateGraphData(
            IReadOnlyList<float> measurements,
            float minimum,
            float maximum
        )
        {
            int sourcePointsCount = measurements.Count;
            List<ShaftRunoutGraphPoint> points = new(
                Math.Min(sourcePointsCount, MAX_GRAPH_POINTS_COUNT)
            );

            if (sourcePointsCount <= MAX_GRAPH_POINTS_COUNT)
            {
                for (int sampleIndex = 0; sampleIndex < sourcePointsCount; sampleIndex++)
                    points.Add(new ShaftRunoutGraphPoint(sampleIndex, measurements[sampleIndex]));

                return new ShaftRunoutGraphData(points, sourcePointsCount, minimum, maximum);
            }

            const int segmentsCount = MAX_GRAPH_POINTS_COUNT / 2;
            for (int segment = 0; segment < segmentsCount; segment++)
            {
                int segmentStart = segment * sourcePointsCount / segmentsCount;
                int segmentEnd = (segment + 1) * sourcePointsCount / segmentsCount;
                int minIndex = segmentStart;
                int maxIndex = segmentStart;

                for (int sampleIndex = segmentStart + 1; sampleIndex < segmentEnd; sampleIndex++)
                {
                    // Strict less-than keeps the first occurrence of the minimum, while
                    // greater-or-equal moves to the last occurrence of the maximum.
                    if (measurements[sampleIndex] < measurements[minIndex])
                        minIndex = sampleIndex;

                    if (measurements[sampleIndex] >= measurements[maxIndex])
                        maxIndex = sampleIndex;
                }

                // Adds one point when both extremes are the same sample.
                if (minIndex == maxIndex)
                {
                    points.Add(new ShaftRunoutGraphPoint(minIndex, measurements[minIndex]));
                    continue;
                }

                // Adding the lower index first keeps the points in sample order.
                int firstIndex = Math.Min(minIndex, maxIndex);
                int secondIndex = Math.Max(minIndex, maxIndex);
                points.Add(new ShaftRunoutGraphPoint(firstIndex, measurements[firstIndex]));
                points.Add(new ShaftRunoutGraphPoint(secondIndex, measurements[secondIndex]));
            }

            return new ShaftRunoutGraphData(points, sourcePointsCount, minimum, maximum);
        }

        /// <summary>
        /// Ends the session, leaving no current position, no samples and no running extremes.
        /// </summary>
        private void ClearCurrentMeasurement()
        {
            CurrentPosition = null;
            _currentMeasurements.Clear();
            Minimum = null;
            Maximum = null;
        }
    }
}
