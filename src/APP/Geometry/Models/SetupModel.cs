/*
 * Holds the measurement setup as UniMob atoms, covering the grid lengths, the gap dimensions
 * between points and the circle diameters, in either Plane or Flange mode. In Flange mode the grid
 * lengths are reused: HorizontalLength becomes points per circle and VerticalLength becomes circle
 * count. Setters clamp lengths to limits that depend on the current Type, so Type must be set
 * before lengths are applied. Dimension writes always store a fresh array so the atom sees a new
 * value. A static Instance is published in Initialize and cleared in OnDestroy.
 */
using System.Linq;
using Models;
using UniMob;

namespace APP.Geometry.Models
{
    public class SetupModel : UniMobModelMB
    {
        /// <summary>
        /// Grid length bounds: the dimension buffers hold MAX_LENGTH - 1 gaps (20 points have 19
        /// gaps between them), and the diameter buffer holds MAX_LENGTH circles.
        /// </summary>
        public static readonly int MAX_LENGTH = 20;
        public static readonly int MIN_LENGTH = 1;

        /// <summary>
        /// Used through MinHorizontalLength and MaxHorizontalLength only while Type is Flange.
        /// </summary>
        public const int MAX_FLANGE_POINTS_PER_CIRCLE = 180;
        public const int MIN_FLANGE_POINTS_PER_CIRCLE = 3;
        
        public enum MeasurementType
        {
            Plane,
            Flange,
        }

        [Atom]
        public MeasurementType Type { get; set; }

        [Atom]
        public int HorizontalLength { get; set; } = 2;

        [Atom]
        public int VerticalLength { get; set; } = 2;

        /// <summary>
        /// Only the first HorizontalLength - 1 entries are read as active; later slots keep
        /// whatever was stored before.
        /// </summary>
        [Atom]
        public float[] HorizontalDimensions { get; set; } = new float[MAX_LENGTH - 1];

        [Atom]
        public float[] VerticalDimensions { get; set; } = new float[MAX_LENGTH - 1];

        /// <summary>
        /// One diameter per circle; only the first MeasurementCircleCount entries are checked.
        /// </summary>
        [Atom]
        public float[] MeasurementCircleDiameters { get; set; } = new float[MAX_LENGTH];

        [Atom]
        public int PointsPerCircle => HorizontalLength;
        [Atom]
        public int MeasurementCircleCount => VerticalLength;
        /// <summary>
        /// Float division, so 8 points give 45 degrees, and a length of zero would give infinity
        /// rather than throw.
        /// </summary>
        [Atom]
        public float AngleStepDegrees => 360f / PointsPerCircle;

        [Atom]
        public bool IsStraightnessMode => Type == MeasurementType.Plane && (VerticalLength == MIN_LENGTH || HorizontalLength == MIN_LENGTH);
        
        public static SetupModel Instance { get; set; }
    
        /// <summary>
        /// These limits are read when a length is set; changing Type later does not re-clamp a
        /// length that is already stored.
        /// </summary>
        public int MinHorizontalLength => Type == MeasurementType.Flange ? MIN_FLANGE_POINTS_PER_CIRCLE : MIN_LENGTH;
        public int MaxHorizontalLength => Type == MeasurementType.Flange ? MAX_FLANGE_POINTS_PER_CIRCLE : MAX_LENGTH;

        [Atom]
        public bool IsDimensionsFilled
        {
            get
            {
                // Flange needs every active circle to have a positive diameter; zero or negative
                // counts as unfilled.
                if (Type == MeasurementType.Flange)
                {
                    for (int i = 0; i < MeasurementCircleCount; i++)
                    {
                        if (MeasurementCircleDiameters[i] <= 0.0f)
                            return false;
                    }

                    return true;
                }

                // Plane checks length - 1 gaps per axis, so a 3 x 1 grid checks two horizontal
                // gaps and no vertical ones.
                for (int i = 0; i < HorizontalLength - 1; i++)
                {
                    if (HorizontalDimensions[i] <= 0.0f)
                        return false;
                }

                for (int i = 0; i < VerticalLength - 1; i++)
                {
                    if (VerticalDimensions[i] <= 0.0f)
                        return false;
                }

                return true;
            }
        }
        
                
        public override void Initialize()
        {
            Instance = this;
        }

        protected override void OnDestroy()
        {
            // Cleared before base teardown so nothing reaches this instance through Instance
            // during or after destruction.
            Instance = null;            
            base.OnDestroy();
        }

        public void SetDimensionValue(DimensionField.AxisType axisType, int id, float value)
        {
            // In Flange mode only the horizontal axis carries data, and id is the circle index;
            // ids outside the buffer are ignored silently.
            if (Type == MeasurementType.Flange)
            {
                if (axisType != DimensionField.AxisType.Horizontal)
                    return;

                if (id < 0 || id >= MeasurementCircleDiameters.Length)
                    return;

                MeasurementCircleDiameters[id] = value;
                // Writing in place keeps the same array reference; assigning a copy hands the atom
                // a new value so dependents like IsDimensionsFilled can see the change.
                MeasurementCircleDiameters = MeasurementCircleDiameters.ToArray();
                return;
            }

            if (axisType == DimensionField.AxisType.Horizontal)
            {
                if (id < 0 || id >= HorizontalDimensions.Length)
                    return;

                HorizontalDimensions[id] = value;
                HorizontalDimensions = HorizontalDimensions.ToArray();
                return;
            }

            if (id < 0 || id >= VerticalDimensions.Length)
                return;

            VerticalDimensions[id] = value;
            VerticalDimensions = VerticalDimensions.ToArray();
        }

        /// <summary>
        /// Replaces both gap buffers with fresh copies and clamps the lengths against the current
        /// Type's limits. Diameters are left untouched.
        /// </summary>
        public void ApplyLayout(int horizontalLength, int verticalLength,
            System.Collections.Generic.IReadOnlyList<float> horizontalDimensions,
            System.Collections.Generic.IReadOnlyList<float> verticalDimensions)
        {
            HorizontalDimensions = CreateDimensionsBuffer(horizontalDimensions);
            VerticalDimensions = CreateDimensionsBuffer(verticalDimensions);
            HorizontalLength = UnityEngine.Mathf.Clamp(horizontalLength, MinHorizontalLength, MaxHorizontalLength);
            VerticalLength = UnityEngine.Mathf.Clamp(verticalLength, MIN_LENGTH, MAX_LENGTH);
        }

        public void ApplyLayout(int horizontalLength, int verticalLength,
            System.Collections.Generic.IReadOnlyList<float> horizontalDimensions,
            System.Collections.Generic.IReadOnlyList<float> verticalDimensions,
            System.Collections.Generic.IReadOnlyList<float> measurementCircleDiameters)
        {
            // Diameters are set first, then the shared overload applies gaps and lengths.
            MeasurementCircleDiameters = CreateDiameterBuffer(measurementCircleDiameters);
            ApplyLayout(horizontalLength, verticalLength, horizontalDimensions, verticalDimensions);
        }

        public void SetHorizontalLength(int value)
        {
            HorizontalLength = UnityEngine.Mathf.Clamp(value, MinHorizontalLength, MaxHorizontalLength);
        }

        public void SetVerticalLength(int value)
        {
            VerticalLength = UnityEngine.Mathf.Clamp(value, MIN_LENGTH, MAX_LENGTH);
        }

        /// <summary>
        /// Returns 0 for a negative id, an id past the buffer, or the vertical axis in Flange mode,
        /// which matches the unfilled convention. Bounds are checked against the buffer size rather
        /// than the active count, so ids beyond the active range return stored values.
        /// </summary>
        public float GetDimensionValue(DimensionField.AxisType axisType, int id)
        {
            if (id < 0)
                return 0f;

            if (Type == MeasurementType.Flange)
            {
                if (axisType != DimensionField.AxisType.Horizontal || id >= MeasurementCircleDiameters.Length)
                    return 0f;

                return MeasurementCircleDiameters[id];
            }

            if (axisType == DimensionField.AxisType.Horizontal)
            {
                if (id >= HorizontalDimensions.Length)
                    return 0f;

                return HorizontalDimensions[id];
            }

            if (id >= VerticalDimensions.Length)
                return 0f;

            return VerticalDimensions[id];
        }

        public int GetDimensionCount(DimensionField.AxisType axisType)
        {
            if (Type == MeasurementType.Flange)
            {
                if (axisType != DimensionField.AxisType.Horizontal)
                    return 0;

                return MeasurementCircleCount;
            }

            // Gaps are one fewer than points, floored at 0, so a single-point axis has no
            // dimensions.
            int count = axisType == DimensionField.AxisType.Horizontal ? HorizontalLength - 1 : VerticalLength - 1;

            return count >= 0 ? count : 0;
        }

        /// <summary>
        /// Finds the first empty slot, checking horizontal before vertical. If every slot is
        /// filled, it falls back to the first slot of an axis that has any, and returns id -1 when
        /// neither axis has slots. Flange slots count as empty at zero or below, while plane slots
        /// count as empty only at exactly zero.
        /// </summary>
        public (DimensionField.AxisType axisType, int id) GetUnFilledDimension()
        {
            int horizontalCount = GetDimensionCount(DimensionField.AxisType.Horizontal);
            int verticalCount = GetDimensionCount(DimensionField.AxisType.Vertical);

            if (Type == MeasurementType.Flange)
            {
                for (int i = 0; i < horizontalCount; i++)
                {
                    if (MeasurementCircleDiameters[i] <= 0.0f)
                        return (DimensionField.AxisType.Horizontal, i);
                }

                return horizontalCount > 0 ? (DimensionField.AxisType.Horizontal, 0) : (DimensionField.AxisType.Horizontal, -1);
            }

            for (int i = 0; i < horizontalCount; i++)
            {
                if (HorizontalDimensions[i] == 0f)
                    return (DimensionField.AxisType.Horizontal, i);
            }

            for (int i = 0; i < verticalCount; i++)
            {
                if (VerticalDimensions[i] == 0f)
                    return (DimensionField.AxisType.Vertical, i);
            }

            if (horizontalCount > 0)
                return (DimensionField.AxisType.Horizontal, 0);

            if (verticalCount > 0)
                return (DimensionField.AxisType.Vertical, 0);

            return (DimensionField.AxisType.Horizontal, -1);
        }

        static float[] CreateDimensionsBuffer(System.Collections.Generic.IReadOnlyList<float> values)
        {
            // Always a new 19-slot array: null yields all zeros, extra values are dropped, and
            // negatives become 0, so [3, -1] gives [3, 0, 0, ...].
            var buffer = new float[MAX_LENGTH - 1];

            if (values == null)
                return buffer;

            int count = UnityEngine.Mathf.Min(values.Count, buffer.Length);
            for (int i = 0; i < count; i++)
                buffer[i] = UnityEngine.Mathf.Max(0f, values[i]);

            return buffer;
        }

        static float[] CreateDiameterBuffer(System.Collections.Generic.IReadOnlyList<float> values)
        {
            // Same as the gap buffer but with MAX_LENGTH slots, one per circle.
            var buffer = new float[MAX_LENGTH];

            if (values == null)
                return buffer;

            int count = UnityEngine.Mathf.Min(values.Count, buffer.Length);
            for (int i = 0; i < count; i++)
                buffer[i] = UnityEngine.Mathf.Max(0f, values[i]);

            return buffer;
        }
    }
}
