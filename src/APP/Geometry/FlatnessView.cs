/*
 * Builds and drives a 3D view of measurement points on a platform. The points form either a
 * rectangular grid with dimension fields along two edges, or concentric circles on a procedurally
 * meshed flange, depending on SetupModel.Instance.Type. Initialize must run first: it caches the
 * platform's original scale, bounds, mesh and colliders, fills the object pools, subscribes to
 * MeasurementModel.OnPointMeasured and builds the first layout. Every rebuild returns all pooled
 * objects through Clear and spawns them again. Pointer press, drag and release are turned into
 * clicks that open a dimension field or pick a point, and the nested Point class combines several
 * highlight flags and a selection opacity into sprite, text and height-indicator colors.
 */
using APP.Geometry.Models;
using APP.Geometry.Screens;
using APP.Geometry.Screens.Dimensions;
using APP.Geometry.Screens.Measurement;
using Cysharp.Threading.Tasks;
using GO;
using System;
using System.Collections.Generic;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace APP.Geometry
{
    /// <summary>
    /// Receives pointer down, drag and release through the event system. A release counts as a
    /// click only if the pointer stayed within CLICK_THRESHOLD screen units of where it was
    /// pressed.
    /// </summary>
    public class FlatnessView : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
    {
        /// <summary>
        /// Compared as a squared distance in OnDrag: moving more than 10 units (sqrMagnitude above
        /// 100) cancels the press, so a drag is never taken as a click.
        /// </summary>
        private const float CLICK_THRESHOLD = 10f;
        /// <summary>
        /// Turns the larger world extent of a point marker into the centre-to-centre spacing used
        /// on the flange; a marker 0.1 wide gives a spacing of 0.135.
        /// </summary>
        private const float FLANGE_POINT_SPACING_MULTIPLIER = 1.35f;

        /// <summary>
        /// Assigned in Initialize and set back to null in OnDestroy, so it is null before
        /// initialization and after destruction.
        /// </summary>
        public static FlatnessView Instance { get; private set; }
        public Transform PlatformTransform => _platformTransform;
        public MeshRenderer PlatformRenderer => _platformRenderer;
        public Transform PointPrefab => _pointPrefab;
        /// <summary>
        /// Indexed [v][h]. The whole array is replaced on every rebuild, so a reference held across
        /// SetSize or RefreshLayout points at Point wrappers whose transforms have gone back to the
        /// pool.
        /// </summary>
        public Point[][] PointsGrid => _pointsGrid;
        /// <summary>
        /// Replaced on every rebuild: it holds HorizontalSize - 1 fields for a plane, is empty for
        /// a flange, and is null before the first rebuild.
        /// </summary>
        public DimensionField[] HorizontalDimensionFields { get; private set; }
        public DimensionField[] VerticalDimensionFields { get; private set; }

        /// <summary>
        /// Must be called once before any other public member. It captures the platform's original
        /// state before RebuildLayout rescales it, because every later scale is computed from these
        /// originals.
        /// </summary>
        public void Initialize()
        {
            Instance = this;
            // Because every rebuild multiplies these stored values rather than the current
            // localScale, repeated rebuilds do not compound the scale.
            _originalPlatformScale = _platformTransform.localScale;
            _originalPlatformBounds = _platformRenderer.bounds;
            _originalPlatformPosition = _platformTransform.localPosition;
            _platformMeshFilter = _platformTransform.GetComponent<MeshFilter>();
            _originalPlatformMesh = _platformMeshFilter.sharedMesh;
            _platformBoxCollider = _platformTransform.GetComponent<BoxCollider>();
            // Added once and left disabled. ConfigurePlatformForFlange switches it on with the
            // procedural mesh, and ConfigurePlatformForPlane switches back to the BoxCollider.
            _platformMeshCollider = _platformTransform.gameObject.AddComponent<MeshCollider>();
            _platformMeshCollider.enabled = false;
            // Computed once from the prefab's sprite and lossyScale, so changes to the prefab
            // after this call do not affect flange spacing.
            _flangePointSpacing = CalculateFlangePointSpacing();

            // The point pool is prefilled with SetupModel.MAX_LENGTH *
            // SetupModel.MAX_FLANGE_POINTS_PER_CIRCLE markers. Each plane edge gap later takes one
            // dimension field and two dimension points from the other two pools.
            _pointsPool = new PrefilledObjectPool<Transform>(_pointPrefab, _pointsContainer, SetupModel.MAX_LENGTH * SetupModel.MAX_FLANGE_POINTS_PER_CIRCLE);
            _dimensionFieldPool = new PrefilledObjectPool<DimensionField>(_dimensionFieldPrefab, _dimensionFieldsContainer, 1000);
            _dimensionPointPool = new PrefilledObjectPool<Transform>(_dimensionPointPrefab, _dimensionPointsContainer, 1000);

            // Child 1 of the prefab is the height indicator, the same child index Point.Create
            // reads. Its shared material becomes the opaque material passed to every point, with
            // GPU instancing switched on for it.
            _heightIndicatorOpaqueMaterial = _pointPrefab.GetChild(1).GetComponent<MeshRenderer>().sharedMaterial;
            if (_heightIndicatorOpaqueMaterial != null)
            {
                _heightIndicatorOpaqueMaterial.enableInstancing = true;
            }
            // Built from the opaque material and swapped in by Point whenever a point's indicator
            // colour ends up with alpha below 0.999. It is null when the opaque material is null,
            // and OnDestroy destroys it.
            _heightIndicatorTransparentMaterial = Point.CreateTransparentHeightIndicatorMaterial(_heightIndicatorOpaqueMaterial);

            // Reading Renderer.material gives this renderer its own material instance; it is kept
            // so SetTransparent(false) can put it back.
            _platformDefaultMaterial = _platformRenderer.material;
            // The serialized reference is replaced by a runtime copy, and SetTransparent assigns
            // that copy.
            _transparentPlatformMaterial = new Material(_transparentPlatformMaterial);

            MeasurementModel measurementModel = MeasurementModel.Instance;
            // Every subscription made here has a matching removal in _unBinds, which OnDestroy
            // runs.
            measurementModel.OnPointMeasured += OnPointMeasured;
            _unBinds = new List<Action>()
            {
                () => measurementModel.OnPointMeasured -= OnPointMeasured
            };

            // The first build uses the serialized HorizontalSize and VerticalSize, which default
            // to 2. RefreshLayout is what pulls the sizes from SetupModel.
            RebuildLayout();
        }

        /// <summary>
        /// Each axis is updated only when the new value is positive and different, and the layout
        /// is rebuilt once if either axis changed. With a 3x4 grid, SetSize(5, 0) sets the
        /// horizontal size to 5, keeps the vertical size at 4 and rebuilds.
        /// </summary>
        public void SetSize(int horizontal, int vertical)
        {
            bool changed = false;

            if (HorizontalSize != horizontal && horizontal > 0)
            {
                HorizontalSize = horizontal;
                changed = true;
            }

            if (VerticalSize != vertical && vertical > 0)
            {
                VerticalSize = vertical;
                changed = true;
            }

            if (changed)
            {
                RebuildLayout();
            }
        }

        /// <summary>
        /// Copies both lengths from SetupModel without the positivity check SetSize applies, and
        /// always rebuilds, even when nothing changed.
        /// </summary>
        public void RefreshLayout()
        {
            HorizontalSize = SetupModel.Instance.HorizontalLength;
            VerticalSize = SetupModel.Instance.VerticalLength;
            RebuildLayout();
        }

        /// <summary>
        /// Rewrites every field's text from SetupModel using the invariant culture, so the decimal
        /// separator is '.' regardless of system locale. Null entries are skipped, and a flange
        /// layout has empty arrays, so nothing happens there.
        /// </summary>
        public void RefreshDimensionValues()
        {
            if (HorizontalDimensionFields != null)
            {
                for (int i = 0; i < HorizontalDimensionFields.Length; i++)
                {
                    HorizontalDimensionFields[i]?.SetValue(SetupModel.Instance.GetDimensionValue(DimensionField.AxisType.Horizontal, i).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            if (VerticalDimensionFields != null)
            {
                for (int i = 0; i < VerticalDimensionFields.Length; i++)
                {
                    VerticalDimensionFields[i]?.SetValue(SetupModel.Instance.GetDimensionValue(DimensionField.AxisType.Vertical, i).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        private void RebuildLayout()
        {
            // Runs before either branch so that markers and fields left by the previous layout,
            // plane or flange, all go back to their pools.
            Clear();

            if (SetupModel.Instance.Type == SetupModel.MeasurementType.Flange)
            {
                RebuildFlangeLayout();
                return;
            }

            RebuildRectangularLayout();
        }

        /// <summary>
        /// Order matters here: platform mesh and colliders are set first, then the platform is
        /// scaled, and only then are the bounds read. Those bounds decide where points go, so
        /// reading them before scaling would place the grid on the old size.
        /// </summary>
        private void RebuildRectangularLayout()
        {
            ConfigurePlatformForPlane();

            // The camera distance is recalculated only when CalculateAndScalePlatform reports that
            // localScale actually changed.
            if (CalculateAndScalePlatform())
            {
                _camera.RecalculateDistance();
            }

            _platformRenderer.enabled = false;
            _platformRenderer.enabled = true;

            // Use final platform bounds (after scale) so grid covers visible platform.
            Bounds platformBounds = _platformRenderer.bounds;
            // Usable area is the scaled bounds minus padding on each side. With bounds 1.0 x 0.8
            // and padding 0.037 it is 0.926 x 0.726, so three columns give stepX = 0.926 / 2 =
            // 0.463.
            Vector2 platformSize = new Vector2(platformBounds.size.x - _padding * 2f, platformBounds.size.z - _padding * 2f);
            // A single column or row gets step 0 and is centred on the platform, which avoids
            // dividing by zero.
            float stepX = HorizontalSize > 1 ? platformSize.x / (HorizontalSize - 1) : 0f;
            float stepZ = VerticalSize > 1 ? platformSize.y / (VerticalSize - 1) : 0f;
            _gridStep = new Vector2(stepX, stepZ);
            // The y coordinate puts every point _pointSurfaceOffset above the top face of the
            // platform.
            _gridStartPos = new Vector3(HorizontalSize > 1 ? platformBounds.center.x - platformSize.x * 0.5f : platformBounds.center.x,
                                       platformBounds.max.y + _pointSurfaceOffset,
                                       VerticalSize > 1 ? platformBounds.center.z - platformSize.y * 0.5f : platformBounds.center.z);

            var stepLocal = _gridStep;
            var startWorld = _gridStartPos;

            _pointsGrid = new Point[VerticalSize][];
            for (int v = 0; v < VerticalSize; v++)
            {
                _pointsGrid[v] = new Point[HorizontalSize];
                for (int h = 0; h < HorizontalSize; h++)
                {
                    var pos = new Vector3(startWorld.x + h * stepLocal.x, startWorld.y, startWorld.z + v * stepLocal.y);
                    // Columns are mirrored: spatial column h, counted along increasing world x, is
                    // stored at index HorizontalSize - 1 - h, so index 0 lies at the largest x.
                    // With width 4, h = 0 maps to index 3. TryHandleGridPointClick applies the
                    // same mirror.
                    var indexes = (HorizontalSize - 1 - h, v);
                    // Each point starts from the value already held in
                    // MeasurementModel.MeasurementPoints at the same [v][index], so previously
                    // measured points appear filled straight away.
                    var point = Point.Create(_pointsPool.Get(), pos, indexes, MeasurementModel.Instance.MeasurementPoints[indexes.v][indexes.Item1], _heightIndicatorOpaqueMaterial, _heightIndicatorTransparentMaterial);
                    _spawnedPoints.Add(point.Transform);
                    _pointsGrid[indexes.v][indexes.Item1] = point;
                }
            }

            // One field per gap between neighbouring indices along row 0, so a single column
            // yields an empty array.
            HorizontalDimensionFields = new DimensionField[HorizontalSize - 1];
            for (int i = 0; i < HorizontalDimensionFields.Length; i++)
            {
                var field = _dimensionFieldPool.Get();
                var pos1 = _dimensionPointPool.Get();
                var pos2 = _dimensionPointPool.Get();
                // Field i spans indices i and i+1 of row 0. Because of the mirror, index i+1 sits
                // at the smaller x. The anchors are nudged 0.0176 up and 0.07 toward -z, and the
                // label sits halfway between the two points in x, 0.1 up and 0.16 toward -z.
                var dim2pos = _pointsGrid[0][i + 1].Transform;
                var dim1pos = _pointsGrid[0][i].Transform;
                pos1.position = dim2pos.position + new Vector3(0, 0.0176f, -0.07f);
                pos2.position = dim1pos.position + new Vector3(0, 0.0176f, -0.07f);
                field.Initialize(i, DimensionField.AxisType.Horizontal, pos1, pos2, dim2pos.transform.position + new Vector3((dim1pos.transform.position.x - dim2pos.transform.position.x) / 2, 0.1f, -0.16f));
                field.SetValue(SetupModel.Instance.GetDimensionValue(DimensionField.AxisType.Horizontal, i).ToString(System.Globalization.CultureInfo.InvariantCulture));
                HorizontalDimensionFields[i] = field;
                _spawnedDimensionFields.Add(field);
                _spawnedDimensionPoints.Add(pos1);
                _spawnedDimensionPoints.Add(pos2);
            }

            // Vertical fields run along index column 0, which is the largest-x edge, and their
            // offsets point toward +x instead of -z.
            VerticalDimensionFields = new DimensionField[VerticalSize - 1];
            for (int i = 0; i < VerticalDimensionFields.Length; i++)
            {
                var field = _dimensionFieldPool.Get();
                var pos1 = _dimensionPointPool.Get();
                var pos2 = _dimensionPointPool.Get();
                var dim2pos = _pointsGrid[i][0].Transform;
                var dim1pos = _pointsGrid[i + 1][0].Transform;

                pos1.position = dim2pos.position + new Vector3(0.07f, 0.0176f, 0);
                pos2.position = dim1pos.position + new Vector3(0.07f, 0.0176f, 0);
                field.Initialize(i, DimensionField.AxisType.Vertical, pos1, pos2, dim2pos.transform.position + new Vector3(0.16f, 0.1f, (dim1pos.transform.position.z - dim2pos.transform.position.z) / 2));
                field.SetValue(SetupModel.Instance.GetDimensionValue(DimensionField.AxisType.Vertical, i).ToString(System.Globalization.CultureInfo.InvariantCulture));
                VerticalDimensionFields[i] = field;
                _spawnedDimensionFields.Add(field);
                _spawnedDimensionPoints.Add(pos1);
                _spawnedDimensionPoints.Add(pos2);
            }

            // Connector lines are drawn for all fields of this layout in one call, after every
            // field has been positioned.
            _dimensionFieldsLineRenderer.Draw(_spawnedDimensionFields.ToArray());
            RefreshDimensionValues();
            // Base-point highlights are shown only while the Result screen is active. Otherwise an
            // empty list is applied, which also resets the flags on the newly created points.
            SetBasePointHighlights(ScreenManager.Instance.IsActive(ScreenType.Result)
                ? ResultModel.Instance.BasePointIndices
                : Array.Empty<int>());
        }

        /// <summary>
        /// Sizes the flange around its measurement circles. With platform scale 1, one circle, 8
        /// points per circle and spacing 0.135: the minimum radius is 0.135 / (2·sin(π/8)) = 0.176,
        /// clearance is 0.1755 and the base radius is max(0.176, 0.35) = 0.35. The flange outer
        /// radius becomes max(0.5, 0.5255) = 0.5255, the scale factor 1.051, the normalized inner
        /// radius 0.166, and circle 0 lies at 0.35 / 1.051 = 0.333 local.
        /// </summary>
        private void RebuildFlangeLayout()
        {
            SetupModel setup = SetupModel.Instance;
            float platformScale = Mathf.Max(Mathf.Abs(_originalPlatformScale.x), Mathf.Abs(_originalPlatformScale.z));
            // The chord between neighbouring points on a circle of radius r with n points is
            // 2r·sin(π/n). Solving for r gives the smallest radius that keeps them
            // _flangePointSpacing apart; near-zero sines fall back to 0.
            float horizontalSin = Mathf.Sin(Mathf.PI / setup.PointsPerCircle);
            float minOuterRadiusForCircleDistance = horizontalSin > 0.000001f ? _flangePointSpacing / (2f * horizontalSin) : 0f;
            float markerClearance = _flangePointSpacing * 1.3f;
            float outerMeasurementCircleRadius = setup.MeasurementCircleCount == 1
                ? Mathf.Max(minOuterRadiusForCircleDistance, 0.35f * platformScale)
                : Mathf.Max(minOuterRadiusForCircleDistance, 0.2f * platformScale + markerClearance);
            float measurementCirclesRadius = outerMeasurementCircleRadius
                + (setup.MeasurementCircleCount - 1) * _flangePointSpacing
                + markerClearance;
            // The flange is never smaller than half the platform scale. Any extra room
            // (outsideTravel) is split, and half of it pushes circle 0 outward.
            float flangeOuterRadius = Mathf.Max(0.5f * platformScale, measurementCirclesRadius);
            float outsideTravel = flangeOuterRadius - measurementCirclesRadius;
            float innerModelRadius = outerMeasurementCircleRadius + outsideTravel * 0.5f;
            float innerCylinderRadius = Mathf.Max(0f, outerMeasurementCircleRadius - markerClearance);
            float scaleRadiusFactor = flangeOuterRadius / 0.5f;
            Vector3 previousPlatformScale = _platformTransform.localScale;
            // The mesh is built with outer radius 0.5, so scaling x and z by flangeOuterRadius /
            // 0.5 makes it span flangeOuterRadius. Only the sign of the original x and z scale is
            // kept, not its magnitude.
            _platformTransform.localScale = new Vector3(Mathf.Sign(_originalPlatformScale.x) * scaleRadiusFactor,
                                                       previousPlatformScale.y,
                                                       Mathf.Sign(_originalPlatformScale.z) * scaleRadiusFactor);
            float innerNormalizedRadius = innerCylinderRadius / scaleRadiusFactor;

            // The mesh and its vertex array are created once and reshaped in place on later
            // rebuilds. OnDestroy destroys the mesh.
            if (_flangeMesh == null)
            {
                _flangeMesh = FlangeGeometry.CreateMesh(out _flangeMeshVertices,
                                                       "Procedural Flange",
                                                       innerNormalizedRadius,
                                                       0.5f);
            }
            else
            {
                FlangeGeometry.UpdateMesh(_flangeMesh,
                                         _flangeMeshVertices,
                                         innerNormalizedRadius,
                                         0.5f);
            }

            // Runs after the mesh update so the MeshCollider receives the new geometry.
            ConfigurePlatformForFlange();

            if (previousPlatformScale != _platformTransform.localScale)
            {
                _camera.RecalculateDistance();
            }

            _platformRenderer.enabled = false;
            _platformRenderer.enabled = true;

            // Radii are divided by the scale factor because GetVisualPosition works in the
            // platform's local space. Row v of the grid is circle v, and circle i lies i·spacing
            // further out than circle 0.
            float[] circleRadii = new float[setup.MeasurementCircleCount];
            for (int i = 0; i < circleRadii.Length; i++)
            {
                circleRadii[i] = (innerModelRadius + i * _flangePointSpacing) / scaleRadiusFactor;
            }

            float visualRingRadius = 0.5f;
            _pointsGrid = new Point[VerticalSize][];
            for (int v = 0; v < VerticalSize; v++)
            {
                _pointsGrid[v] = new Point[HorizontalSize];
                for (int h = 0; h < HorizontalSize; h++)
                {
                    // The local ring position is moved into world space, then lifted along the
                    // platform's up vector by the same surface offset the plane layout uses.
                    Vector3 localRingPoint = FlangeGeometry.GetVisualPosition(circleRadii[v], h, HorizontalSize, visualRingRadius);
                    Vector3 worldPosition = _platformTransform.TransformPoint(localRingPoint);
                    worldPosition += _platformTransform.up * _pointSurfaceOffset;
                    // Unlike the plane layout, indices here are not mirrored: the point at ring
                    // slot h of circle v is stored at [v][h].
                    var point = Point.Create(_pointsPool.Get(), worldPosition, (h, v), MeasurementModel.Instance.MeasurementPoints[v][h], _heightIndicatorOpaqueMaterial, _heightIndicatorTransparentMaterial);
                    _spawnedPoints.Add(point.Transform);
                    _pointsGrid[v][h] = point;
                }
            }

            // A flange has no dimension fields. Empty arrays keep GetDimensionFields,
            // GetDimensionField and RefreshDimensionValues working without null checks failing.
            HorizontalDimensionFields = Array.Empty<DimensionField>();
            VerticalDimensionFields = Array.Empty<DimensionField>();
            _dimensionFieldsLineRenderer.Clear();
            SetBasePointHighlights(ScreenManager.Instance.IsActive(ScreenType.Result)
                ? ResultModel.Instance.BasePointIndices
                : Array.Empty<int>());
        }

        /// <summary>
        /// Restores the original mesh and box collider and shows the shadow platform; the mesh
        /// collider's mesh is released.
        /// </summary>
        private void ConfigurePlatformForPlane()
        {
            _platformMeshFilter.sharedMesh = _originalPlatformMesh;
            _platformBoxCollider.enabled = true;
            _platformMeshCollider.enabled = false;
            _platformMeshCollider.sharedMesh = null;
            _shadowPlatform.SetActive(true);
        }

        private void ConfigurePlatformForFlange()
        {
            _platformMeshFilter.sharedMesh = _flangeMesh;
            _platformBoxCollider.enabled = false;
            // Clearing sharedMesh before assigning the same mesh instance makes the collider
            // rebuild from the updated vertices instead of keeping the earlier collision shape.
            _platformMeshCollider.sharedMesh = null;
            _platformMeshCollider.sharedMesh = _flangeMesh;
            _platformMeshCollider.enabled = true;
            _shadowPlatform.SetActive(false);
        }

        /// <summary>
        /// Spacing is the larger world-space side of the marker sprite multiplied by 1.35. A sprite
        /// of 0.08 x 0.1 at scale 1 gives 0.135. Without a SpriteRenderer on the prefab,
        /// _minMarginPoints is used instead.
        /// </summary>
        private float CalculateFlangePointSpacing()
        {
            SpriteRenderer spriteRenderer = _pointPrefab.GetComponent<SpriteRenderer>();
            if (spriteRenderer == null)
            {
                return _minMarginPoints;
            }

            Vector3 size = spriteRenderer.localBounds.size;
            Vector3 scale = _pointPrefab.lossyScale;
            float pointWidth = size.x * Mathf.Abs(scale.x);
            float pointHeight = size.y * Mathf.Abs(scale.y);
            return Mathf.Max(pointWidth, pointHeight) * FLANGE_POINT_SPACING_MULTIPLIER;
        }

        public void SetActiveOrbitCamera(bool isActive) => _camera.enabled = isActive;

        /// <summary>
        /// Also drops any press in progress, so a release arriving after the state changes does not
        /// fire a click.
        /// </summary>
        public void SetClickEnabled(bool isEnabled)
        {
            _isClickEnabled = isEnabled;
            _pressed = false;
            _pressPos = Vector2.zero;
        }

        /// <summary>
        /// Scales each axis independently from the original scale. If the minimum total spacing
        /// does not fit, the axis grows; if the maximum total spacing fits, it shrinks to that but
        /// not below half; otherwise it stays at 1. With original width 1.0 and padding 0.037: two
        /// columns give (0.76 + 0.074) / 1.0 = 0.834, three keep 1, and six give (1.0 + 0.074) /
        /// 1.0 = 1.074. Returns true only when localScale actually changes.
        /// </summary>
        private bool CalculateAndScalePlatform()
        {
            Vector2 originalSize = new Vector2(_originalPlatformBounds.size.x, _originalPlatformBounds.size.z);
            Vector2 availableSize = new Vector2(originalSize.x - _padding * 2, originalSize.y - _padding * 2);
            Vector2 minMarginValues = new Vector2((HorizontalSize - 1) * _minMarginPoints, (VerticalSize - 1) * _minMarginPoints);
            Vector2 maxMarginValues = new Vector2((HorizontalSize - 1) * _maxMarginPoints, (VerticalSize - 1) * _maxMarginPoints);
            Vector2 scaleFactors = Vector2.one; // base is 1

            if (minMarginValues.x > availableSize.x)
            {
                scaleFactors.x = (minMarginValues.x + _padding * 2) / originalSize.x;
            }
            else if (maxMarginValues.x > 0 && maxMarginValues.x < availableSize.x)
            {
                float targetScaleX = (maxMarginValues.x + _padding * 2) / originalSize.x;
                scaleFactors.x = Mathf.Max(targetScaleX, 0.5f);
            }

            if (minMarginValues.y > availableSize.y)
            {
                scaleFactors.y = (minMarginValues.y + _padding * 2) / originalSize.y;
            }
            else if (maxMarginValues.y > 0 && maxMarginValues.y < availableSize.y)
            {
                float targetScaleY = (maxMarginValues.y + _padding * 2) / originalSize.y;
                scaleFactors.y = Mathf.Max(targetScaleY, 0.5f);
            }

            Vector3 scale = new Vector3(_originalPlatformScale.x * scaleFactors.x, _originalPlatformScale.y, _originalPlatformScale.z * scaleFactors.y);
            if (scale != _platformTransform.localScale)
            {
                _platformTransform.localScale = scale;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Dimension fields, their connector lines and anchor points are shown only when requested
        /// and the measurement type is Plane.
        /// </summary>
        public void SetActiveDimensionFields(bool isActive)
        {
            bool shouldShowDimensionFields = isActive && SetupModel.Instance.Type == SetupModel.MeasurementType.Plane;
            _dimensionFieldsContainer.gameObject.SetActive(shouldShowDimensionFields);
            _dimensionFieldsLineContainer.gameObject.SetActive(shouldShowDimensionFields);
            _dimensionPointsContainer.gameObject.SetActive(shouldShowDimensionFields);
        }

        /// <summary>
        /// Always clears the previous circle first. A non-flange type, a missing grid or an
        /// out-of-range index therefore just removes the highlight. Otherwise it draws a closed
        /// loop through the circle's points, 0.006 above them, marks each point highlighted, and
        /// remembers the index for clearing later.
        /// </summary>
        public void SetFlangeDimensionHighlight(int circleIndex)
        {
            ClearFlangeDimensionHighlight();
            if (SetupModel.Instance.Type != SetupModel.MeasurementType.Flange
                || _pointsGrid == null
                || circleIndex < 0
                || circleIndex >= _pointsGrid.Length)
            {
                return;
            }

            EnsureFlangeDimensionHighlight();
            // If no shader could be found, the line renderer stays null and the points are not
            // highlighted either.
            if (_flangeDimensionHighlight == null)
            {
                return;
            }

            Point[] circlePoints = _pointsGrid[circleIndex];
            _flangeDimensionHighlight.positionCount = circlePoints.Length;
            for (int i = 0; i < circlePoints.Length; i++)
            {
                _flangeDimensionHighlight.SetPosition(i, circlePoints[i].Position + Vector3.up * 0.006f);
                circlePoints[i].SetMeasurementPointHighlighted(true);
            }

            _highlightedFlangeCircle = circleIndex;
            _flangeDimensionHighlight.gameObject.SetActive(true);
        }

        /// <summary>
        /// Creates the line renderer at most once, the first time it is needed, and tries the two
        /// shaders in order. Its width is 6% of the point spacing with a floor of 0.008, so spacing
        /// 0.135 gives 0.0081. It uses the same colour as the current-point highlight and starts
        /// inactive.
        /// </summary>
        private void EnsureFlangeDimensionHighlight()
        {
            if (_flangeDimensionHighlight != null)
            {
                return;
            }

            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                return;
            }

            GameObject go = new GameObject("Flange Dimension Highlight");
            go.transform.SetParent(transform, false);
            _flangeDimensionHighlight = go.AddComponent<LineRenderer>();
            _flangeDimensionHighlightMaterial = new Material(shader);
            _flangeDimensionHighlight.material = _flangeDimensionHighlightMaterial;
            _flangeDimensionHighlight.useWorldSpace = true;
            _flangeDimensionHighlight.loop = true;
            _flangeDimensionHighlight.widthMultiplier = Mathf.Max(_flangePointSpacing * 0.06f, 0.008f);
            _flangeDimensionHighlight.numCornerVertices = 2;
            _flangeDimensionHighlight.numCapVertices = 2;
            _flangeDimensionHighlight.startColor = new Color(0.3254902f, 0.33333334f, 0.93333334f, 1f);
            _flangeDimensionHighlight.endColor = _flangeDimensionHighlight.startColor;
            _flangeDimensionHighlight.sortingLayerName = "Line";
            _flangeDimensionHighlight.sortingOrder = 10;
            go.SetActive(false);
        }

        /// <summary>
        /// Unhighlights the recorded circle only if its index still fits the current grid, then
        /// resets the index to -1 and hides the line. Clear calls this before returning markers to
        /// the pool, while _pointsGrid still holds the old points.
        /// </summary>
        private void ClearFlangeDimensionHighlight()
        {
            if (_pointsGrid != null
                && _highlightedFlangeCircle >= 0
                && _highlightedFlangeCircle < _pointsGrid.Length)
            {
                foreach (Point point in _pointsGrid[_highlightedFlangeCircle])
                {
                    point?.SetMeasurementPointHighlighted(false);
                }
            }

            _highlightedFlangeCircle = -1;
            if (_flangeDimensionHighlight != null)
            {
                _flangeDimensionHighlight.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Transparent mode swaps the material and hides the shadow at once, then tweens the
        /// platform flat (Y scale 0.0118, local Y 0.0518) over 0.2 s. Going back tweens to the
        /// original Y scale and position over 0.15 s, and restores the material and shadow only
        /// after the tweens finish. The shadow returns only for Plane. X and Z scale from the
        /// layout are left untouched.
        /// </summary>
        public void SetTransparent(bool isTransparent)
        {
            if (isTransparent)
            {
                _platformRenderer.material = _transparentPlatformMaterial;
                _shadowPlatform.SetActive(false);

                Sequence.Create()
                        .Group(Tween.ScaleY(_platformTransform, 0.0118f, 0.2f))
                        .Group(Tween.LocalPositionY(_platformTransform, 0.0518f, 0.2f));
            }
            else
            {
                Sequence.Create()
                        .Group(Tween.ScaleY(_platformTransform, _originalPlatformScale.y, 0.15f))
                        .Group(Tween.LocalPositionY(_platformTransform, _originalPlatformPosition.y, 0.15f))
                        .ChainCallback(() => _platformRenderer.material = _platformDefaultMaterial)
                        .ChainCallback(() => _shadowPlatform.SetActive(SetupModel.Instance.Type == SetupModel.MeasurementType.Plane));
            }
        }

        /// <summary>
        /// Returns every spawned object to its pool, skipping entries that are already destroyed,
        /// then empties the tracking lists. _pointsGrid keeps the old Point wrappers until the next
        /// rebuild replaces it. The base-point lookup is cleared because its linear indices depend
        /// on the grid width.
        /// </summary>
        private void Clear()
        {
            ClearFlangeDimensionHighlight();
            _dimensionFieldsLineRenderer?.Clear();
            _basePointHighlightLookup.Clear();
            foreach (Transform t in _spawnedPoints)
            {
                if (t != null)
                {
                    _pointsPool.Return(t);
                }
            }
            foreach (Transform t in _spawnedDimensionPoints)
            {
                if (t != null)
                {
                    _dimensionPointPool.Return(t);
                }
            }
            foreach (DimensionField df in _spawnedDimensionFields)
            {
                if (df != null)
                {
                    _dimensionFieldPool.Return(df);
                }
            }
            _spawnedPoints.Clear();
            _spawnedDimensionPoints.Clear();
            _spawnedDimensionFields.Clear();
        }

        /// <summary>
        /// Looks the point up by (h, v); an index outside the current grid yields null and the
        /// update is ignored. The fill change is animated.
        /// </summary>
        private void OnPointMeasured((int hIndex, int vIndex, float? value) pointData)
        {
            Point point = GetPointData((pointData.hIndex, pointData.vIndex));
            point?.SetValue(pointData.value, animate: true);
        }

        public void OnPointerDown(PointerEventData data)
        {
            // Presses are ignored while clicks are disabled or a screen transition is running, so
            // no click can follow from them.
            if (!_isClickEnabled || ScreenManager.Instance.IsTransitioning) return;
            _pressed = true;
            _pressPos = data.position;
        }

        public void OnDrag(PointerEventData data)
        {
            if (!_pressed) return;
            if ((data.position - _pressPos).sqrMagnitude > CLICK_THRESHOLD * CLICK_THRESHOLD)
                _pressed = false;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!_pressed) return;
            _pressed = false;
            // A dimension field under the pointer takes precedence; only if none was hit is the
            // release treated as a grid point click.
            if (TryHandleDimensionFieldClick(eventData)) return;
            TryHandleGridPointClick(eventData);
        }

        private bool TryHandleDimensionFieldClick(PointerEventData eventData)
        {
            // Uses the object hit by the current pointer raycast. If it carries a DimensionField,
            // that field is activated on the Dimensions screen.
            if (eventData.pointerCurrentRaycast.gameObject &&
                eventData.pointerCurrentRaycast.gameObject.TryGetComponent(out DimensionField field))
            {
                ScreenManager.Instance.GetScreen<DimensionsScreen>(ScreenType.Dimensions).ActivateField(field);
                return true;
            }
            return false;
        }

        private bool TryHandleGridPointClick(PointerEventData eventData)
        {
            // Point clicks are ignored until SetupModel reports all dimensions filled.
            if (!SetupModel.Instance.IsDimensionsFilled) return false;

            var hitPosition = eventData.pointerCurrentRaycast.worldPosition;
            if (SetupModel.Instance.Type == SetupModel.MeasurementType.Flange)
            {
                return TryActivateNearestFlangePoint(hitPosition);
            }

            // Inverts the plane grid placement by rounding to the nearest step, clamping, then
            // mirroring. With start x -0.463, step 0.463 and three columns, a hit at x 0.3 gives
            // round(1.648) = 2, which maps to index 0. Because of the clamp, a hit anywhere on the
            // platform selects the nearest edge point.
            int h = HorizontalSize > 1
                ? Mathf.RoundToInt((hitPosition.x - _gridStartPos.x) / _gridStep.x)
                : 0;
            int v = VerticalSize > 1
                ? Mathf.RoundToInt((hitPosition.z - _gridStartPos.z) / _gridStep.y)
                : 0;
            h = Mathf.Clamp(h, 0, HorizontalSize - 1);
            v = Mathf.Clamp(v, 0, VerticalSize - 1);
            int horizontalIndex = HorizontalSize - 1 - h;
            int verticalIndex = v;

            // On the Result screen a click either picks a base point or sets the current point,
            // depending on the selection mode. On any other screen it activates the point on the
            // Measurement screen.
            if (ScreenManager.Instance.IsActive(ScreenType.Result))
            {
                ResultModel resultModel = ResultModel.Instance;
                if (resultModel.IsBasePointSelectionMode)
                {
                    resultModel.SelectBasePoint((horizontalIndex, verticalIndex));
                }
                else
                {
                    MeasurementModel.Instance.SetCurrentPoint((horizontalIndex, verticalIndex));
                }
            }
            else
            {
                ScreenManager.Instance.GetScreen<MeasurementScreen>(ScreenType.Measurement).ActivateMeasurementPoint((horizontalIndex, verticalIndex));
            }
            return true;
        }

        /// <summary>
        /// Picks the point closest to the hit in the XZ plane, ignoring height, and keeps the first
        /// one found when distances tie. It returns false only when the grid has no points.
        /// </summary>
        private bool TryActivateNearestFlangePoint(Vector3 hitPosition)
        {
            int closestHorizontalIndex = -1;
            int closestVerticalIndex = -1;
            float closestDistanceSqr = float.PositiveInfinity;

            for (int v = 0; v < VerticalSize; v++)
            {
                for (int h = 0; h < HorizontalSize; h++)
                {
                    Vector3 point = _pointsGrid[v][h].Position;
                    Vector3 delta = point - hitPosition;
                    float distanceSqr = delta.x * delta.x + delta.z * delta.z;
                    if (distanceSqr < closestDistanceSqr)
                    {
                        closestDistanceSqr = distanceSqr;
                        closestHorizontalIndex = h;
                        closestVerticalIndex = v;
                    }
                }
            }

            if (closestHorizontalIndex < 0)
            {
                return false;
            }

            ActivatePoint((closestHorizontalIndex, closestVerticalIndex));
            return true;
        }

        /// <summary>
        /// Same screen routing as the plane branch of TryHandleGridPointClick, applied to flange
        /// indices.
        /// </summary>
        private static void ActivatePoint((int horizontalIndex, int verticalIndex) pointIndex)
        {
            if (ScreenManager.Instance.IsActive(ScreenType.Result))
            {
                ResultModel resultModel = ResultModel.Instance;
                if (resultModel.IsBasePointSelectionMode)
                {
                    resultModel.SelectBasePoint(pointIndex);
                }
                else
                {
                    MeasurementModel.Instance.SetCurrentPoint(pointIndex);
                }
            }
            else
            {
                ScreenManager.Instance.GetScreen<MeasurementScreen>(ScreenType.Measurement).ActivateMeasurementPoint(pointIndex);
            }
        }

        /// <summary>
        /// The index must be inside the grid: GetPointData returns null otherwise, and reading
        /// Position then throws.
        /// </summary>
        public Vector3 GetPointPosition((int h, int v) index) => GetPointData(index).Position;
        
        /// <summary>
        /// Checks against HorizontalSize and VerticalSize and returns null outside them. For a
        /// plane, h is the mirrored column index, not the spatial column.
        /// </summary>
        public Point GetPointData((int h, int v) index)
        {
            if (index.h < 0 || index.h >= HorizontalSize || index.v < 0 || index.v >= VerticalSize)
                return null;
            return _pointsGrid[index.v][index.h];
        }

        /// <summary>
        /// Returns null for a negative index, for an index past the array for its axis, and when
        /// the array is null.
        /// </summary>
        public DimensionField GetDimensionField((DimensionField.AxisType type, int index) fieldInfo)
        {
            if (fieldInfo.index < 0)
            {
                return null;
            }

            if (fieldInfo.type == DimensionField.AxisType.Horizontal
                && HorizontalDimensionFields != null
                && fieldInfo.index < HorizontalDimensionFields.Length)
            {
                return HorizontalDimensionFields[fieldInfo.index];
            }

            if (fieldInfo.type == DimensionField.AxisType.Vertical
                && VerticalDimensionFields != null
                && fieldInfo.index < VerticalDimensionFields.Length)
            {
                return VerticalDimensionFields[fieldInfo.index];
            }

            return null;
        }

        /// <summary>
        /// Never returns null; before any layout has been built it gives an empty array.
        /// </summary>
        public DimensionField[] GetDimensionFields(DimensionField.AxisType axisType)
        {
            return axisType == DimensionField.AxisType.Horizontal
                ? HorizontalDimensionFields ?? Array.Empty<DimensionField>()
                : VerticalDimensionFields ?? Array.Empty<DimensionField>();
        }

        /// <summary>
        /// Stores the linear indices v * HorizontalSize + h and marks matching points; with width
        /// 4, (h 2, v 1) is 6. The lookup is kept even when there is no grid yet, and
        /// SetBasePointSelectionPreview reads it later.
        /// </summary>
        public void SetBasePointHighlights(IReadOnlyList<int> basePointIndices)
        {
            _basePointHighlightLookup.Clear();
            if (basePointIndices != null)
            {
                for (int i = 0; i < basePointIndices.Count; i++)
                {
                    _basePointHighlightLookup.Add(basePointIndices[i]);
                }
            }

            if (_pointsGrid == null)
            {
                return;
            }

            for (int v = 0; v < VerticalSize; v++)
            {
                for (int h = 0; h < HorizontalSize; h++)
                {
                    int gridPointIndex = v * HorizontalSize + h;
                    bool isBasePoint = _basePointHighlightLookup.Contains(gridPointIndex);
                    _pointsGrid[v][h].SetBasePointHighlighted(isBasePoint);
                }
            }
        }

        /// <summary>
        /// Sets per-point opacity and highlight for a base-point selection stage. During
        /// SelectNewBasePoints, candidates are fully opaque and highlighted, and other points get
        /// 0.85 if measured or 0.2 if not. During SelectBasePointsToReplace, candidates are
        /// highlighted at 0.8, replace targets at 1, non-base points fade to 0.2, and base points
        /// get 0.85 if measured or 0.2 if not. Any other stage leaves opacity 1 with no highlight.
        /// </summary>
        public void SetBasePointSelectionPreview(
            BasePointSelectionStage stage,
            IReadOnlyList<int> selectedBasePointCandidateIndices,
            IReadOnlyList<int> selectedBasePointIndicesToReplace)
        {
            if (_pointsGrid == null)
            {
                return;
            }

            HashSet<int> activeBasePointIndices = new HashSet<int>();
            if (selectedBasePointCandidateIndices != null)
            {
                for (int i = 0; i < selectedBasePointCandidateIndices.Count; i++)
                {
                    activeBasePointIndices.Add(selectedBasePointCandidateIndices[i]);
                }
            }

            HashSet<int> replaceHoverBasePointIndices = new HashSet<int>();
            if (selectedBasePointIndicesToReplace != null)
            {
                for (int i = 0; i < selectedBasePointIndicesToReplace.Count; i++)
                {
                    replaceHoverBasePointIndices.Add(selectedBasePointIndicesToReplace[i]);
                }
            }

            for (int v = 0; v < VerticalSize; v++)
            {
                for (int h = 0; h < HorizontalSize; h++)
                {
                    int gridPointIndex = v * HorizontalSize + h;
                    bool isBasePoint = _basePointHighlightLookup.Contains(gridPointIndex);
                    bool isActiveBasePoint = activeBasePointIndices.Contains(gridPointIndex);
                    bool isReplaceHoverBasePoint = replaceHoverBasePointIndices.Contains(gridPointIndex);
                    // Reads MeasurementModel at the same [v][h] as the grid, so the model's arrays
                    // must be at least as large as the grid.
                    bool hasMeasurementData = MeasurementModel.Instance.MeasurementPoints[v][h].HasValue;
                    float opacity = 1f;
                    bool highlighted = false;

                    switch (stage)
                    {
                        case BasePointSelectionStage.SelectNewBasePoints:
                            if (isActiveBasePoint)
                            {
                                opacity = 1f;
                                highlighted = true;
                            }
                            else
                            {
                                opacity = hasMeasurementData ? 0.85f : 0.2f;
                            }
                            break;
                        case BasePointSelectionStage.SelectBasePointsToReplace:
                            if (isActiveBasePoint)
                            {
                                opacity = 0.8f;
                                highlighted = true;
                            }
                            else if (isReplaceHoverBasePoint)
                            {
                                opacity = 1f;
                                highlighted = true;
                            }
                            else if (!isBasePoint)
                            {
                                opacity = 0.2f;
                            }
                            else
                            {
                                opacity = hasMeasurementData ? 0.85f : 0.2f;
                            }
                            break;
                    }

                    _pointsGrid[v][h].SetSelectionOpacity(opacity);
                    _pointsGrid[v][h].SetBasePointSelectionHighlighted(highlighted);
                    // Points without measurement data are disabled in every stage except None.
                    _pointsGrid[v][h].SetBasePointSelectionDisabled(stage != BasePointSelectionStage.None && !hasMeasurementData);
                }
            }
        }

        /// <summary>
        /// Returns pooled objects, destroys the mesh and the two materials this view created at
        /// runtime, and runs every unsubscribe action.
        /// </summary>
        void OnDestroy()
        {
            Instance = null;
            Clear();
            if (_flangeMesh != null)
            {
                Destroy(_flangeMesh);
            }
            if (_flangeDimensionHighlightMaterial != null)
            {
                Destroy(_flangeDimensionHighlightMaterial);
            }
            if (_heightIndicatorTransparentMaterial != null)
            {
                Destroy(_heightIndicatorTransparentMaterial);
            }
            _unBinds.ForEach((unbind) => { if (unbind != null) unbind();});
            _unBinds.Clear();
        }

        /// <summary>
        /// Serialized with a default of 2; these sizes are used by the first build in Initialize.
        /// </summary>
        [field: SerializeField] public int HorizontalSize { private set; get; } = 2;
        [field: SerializeField] public int VerticalSize { private set; get; } = 2;

        [Header("Flatness Visual Settings")]
        [SerializeField] private float _padding = 0.037f;
        /// <summary>
        /// Minimum and maximum spacing per gap between neighbouring points;
        /// CalculateAndScalePlatform grows or shrinks the platform to stay between them.
        /// </summary>
        [SerializeField] private float _minMarginPoints = 0.2f;
        [SerializeField] private float _maxMarginPoints = 0.76f;
        /// <summary>
        /// Height of the markers above the platform surface in both layouts.
        /// </summary>
        [SerializeField] private float _pointSurfaceOffset = 0.003f;

        private bool _isClickEnabled = true;

        /// <summary>
        /// The screen position of the press, plus a flag that is set on press and cleared by a drag
        /// past the threshold or by release.
        /// </summary>
        private Vector2 _pressPos;
        private bool _pressed;

        [SerializeField] private Transform _platformTransform;
        [SerializeField] private MeshRenderer _platformRenderer;
        [SerializeField] private Material _transparentPlatformMaterial;
        [SerializeField] private GameObject _shadowPlatform;
        [SerializeField] private OrbitCamera _camera;

        [SerializeField] private DimensionField _dimensionFieldPrefab;
        [SerializeField] private Transform _dimensionFieldsContainer;
        [SerializeField] private Transform _dimensionPointsContainer;
        private PrefilledObjectPool<DimensionField> _dimensionFieldPool;
        private PrefilledObjectPool<Transform> _dimensionPointPool;

        [SerializeField] private Transform _dimensionPointPrefab;
        [SerializeField] private Transform _pointPrefab;
        [SerializeField] private Transform _pointsContainer;
        private PrefilledObjectPool<Transform> _pointsPool;
        
        [Header("Drawing lines from the field to size/length points")]
        [SerializeField] private Transform _dimensionFieldsLineContainer;
        [SerializeField] private Modules.DimensionField.DimensionFieldLinesRenderer _dimensionFieldsLineRenderer;

        private Material _platformDefaultMaterial;
        private Material _heightIndicatorOpaqueMaterial;
        private Material _heightIndicatorTransparentMaterial;

        private Point[][] _pointsGrid;
        private List<Transform> _spawnedPoints = new();
        private List<Transform> _spawnedDimensionPoints = new();
        private List<DimensionField> _spawnedDimensionFields = new();
        /// <summary>
        /// Holds linear indices v * HorizontalSize + h of the current base points.
        /// </summary>
        private readonly HashSet<int> _basePointHighlightLookup = new();

        /// <summary>
        /// Set only by the plane layout; TryHandleGridPointClick uses these to turn a hit position
        /// back into grid indices.
        /// </summary>
        private Vector3 _gridStartPos;
        private Vector2 _gridStep;

        private Vector3 _originalPlatformScale;
        private Vector3 _originalPlatformPosition;
        private Bounds _originalPlatformBounds;
        private MeshFilter _platformMeshFilter;
        private Mesh _originalPlatformMesh;
        private BoxCollider _platformBoxCollider;
        private MeshCollider _platformMeshCollider;
        private Mesh _flangeMesh;
        private Vector3[] _flangeMeshVertices;
        private float _flangePointSpacing;
        private LineRenderer _flangeDimensionHighlight;
        private Material _flangeDimensionHighlightMaterial;
        /// <summary>
        /// -1 means no circle is highlighted.
        /// </summary>
        private int _highlightedFlangeCircle = -1;

        /// <summary>
        /// Actions that undo the subscriptions made in Initialize.
        /// </summary>
        private List<Action> _unBinds = new();

        /// <summary>
        /// Wraps one pooled marker transform and its child renderers. All the flags below feed
        /// ApplyVisualState, which recomputes every colour from scratch each time one of them
        /// changes.
        /// </summary>
        public class Point
        {
            private static readonly int BASE_COLOR_PROP = Shader.PropertyToID("_BaseColor");
            private static readonly int COLOR_PROP = Shader.PropertyToID("_Color");
            private const string HEIGHT_INDICATOR_TRANSPARENT_KEYWORD = "_VERTICAL_DARKEN_TRANSPARENT";
            private const float UNMEASURED_RESULT_OPACITY = 0.2f;
            private static readonly int SRC_BLEND_PROP = Shader.PropertyToID("_SrcBlend");
            private static readonly int DST_BLEND_PROP = Shader.PropertyToID("_DstBlend");
            private static readonly int ZWRITE_PROP = Shader.PropertyToID("_ZWrite");
            private static readonly int SURFACE_PROP = Shader.PropertyToID("_Surface");
            /// <summary>
            /// One property block shared by every point; it is cleared before each use, so no
            /// colour carries over from another point.
            /// </summary>
            private static readonly MaterialPropertyBlock HEIGHT_INDICATOR_PROPERTIES = new();
            
            private static readonly Color FILLED_COLOR_TEXT = new Color(0.38431373f, 0.44705883f, 0.5568628f, 1f);
            private static readonly Color UNFILLED_COLOR_TEXT = new Color(1f, 1f, 1f, 0.8f);
            private static readonly Color CURRENT_POINT_COLOR = new Color(0.3254902f, 0.33333334f, 0.93333334f, 1f);
            private static readonly Color CURRENT_NON_BASE_POINT_COLOR = Color.white;
            private static readonly Color MEASUREMENT_POINT_BACKGROUND_COLOR = Color.white;
            private static readonly Color MEASUREMENT_POINT_TEXT_COLOR = Color.white;
            public static readonly Color UNMEASURED_RESULT_COLOR = Color.white;
            public static readonly Color BASE_POINT_COLOR = new Color(0.8784314f, 0.89411765f, 0.91764706f, 1f);
            /// <summary>
            /// Target local scale of the fill sprite when the point has a value; an empty point
            /// scales it to zero.
            /// </summary>
            private static readonly Vector3 FILLED_SCALE = new Vector3(1.1969938f, 1.3039248f, 1f);

            public static Color HEIGHT_MAP_COLOR = new Color(0, 0, 0, 0.55f);

            private readonly Color _defaultBackgroundColor;
            private readonly Color _defaultFilledColor;
            private readonly Material _heightIndicatorOpaqueMaterial;
            private readonly Material _heightIndicatorTransparentMaterial;
            private Color _heightIndicatorColor;
            private bool _isBasePointHighlighted;
            private bool _isBasePointSelectionHighlighted;
            private bool _isBasePointSelectionDisabled;
            private bool _isCurrentPointHighlighted;
            private bool _isMeasurementPointHighlighted;
            private bool _isHeightMapMode;
            private bool _isResultMissing;
            private float _selectionOpacity = 1f;

            public Transform Transform { get; }
            public SpriteRenderer Background { get; }
            public GameObject Filled { get; set; }
            public SpriteRenderer FilledSprite { get; set; }
            public GameObject BaseCircle { get; set; }
            public SpriteRenderer BaseCircleSprite { get; set; }
            public TextMeshPro Tmp { get; }
            public Transform TmpTransform { get; }
            public Transform HeightIndicator { get; }
            public MeshRenderer HeightIndicatorRenderer { get; }
            public Vector3 Position { get; private set; }
            public float StoredScaleY { get; set; }
            public float StoredPosZ { get; set; }
            public float? Value { get; private set; }
            public bool IsFilled => Value != null;
            public bool IsBasePointHighlighted => _isBasePointHighlighted;

            /// <summary>
            /// GetPointName uses v to pick a letter and h + 1 as the number, so (h 2, v 1) becomes
            /// "B3". Only 26 rows have a letter.
            /// </summary>
            private static readonly string[] ROW_NAMES = new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };

            public Point(Transform transform, SpriteRenderer background, TextMeshPro tmp, Transform heightIndicator, MeshRenderer heightIndicatorRenderer, Material heightIndicatorOpaqueMaterial, Material heightIndicatorTransparentMaterial, GameObject filled, SpriteRenderer filledSprite, GameObject baseCircle, SpriteRenderer baseCircleSprite, float? value)
            {
                Transform = transform;
                Background = background;
                Tmp = tmp;
                TmpTransform = tmp.transform;
                HeightIndicator = heightIndicator;
                HeightIndicatorRenderer = heightIndicatorRenderer;
                _heightIndicatorOpaqueMaterial = heightIndicatorOpaqueMaterial;
                _heightIndicatorTransparentMaterial = heightIndicatorTransparentMaterial;
                Filled = filled;
                FilledSprite = filledSprite;
                BaseCircle = baseCircle;
                BaseCircleSprite = baseCircleSprite;
                // The default colours are read from the sprites at construction, and later states
                // fall back to them.
                _defaultBackgroundColor = background.color;
                _defaultFilledColor = filledSprite.color;
                // The starting indicator colour is the material's _BaseColor, otherwise its
                // _Color, otherwise white.
                _heightIndicatorColor = GetHeightIndicatorColor(heightIndicatorOpaqueMaterial);

                Position = transform.position;

                // Sets the initial fill state without animation, so the marker appears at once in
                // its correct state.
                SetValue(value);
            }

            public void SetValue(float? value, bool animate = false)
            {
                Value = value;
                SetFilled(IsFilled, animate);
            }

            public void SetHeightMapMode(bool enabled)
            {
                _isHeightMapMode = enabled;
                ApplyVisualState();
            }

            public void SetBasePointHighlighted(bool highlighted)
            {
                _isBasePointHighlighted = highlighted;
                ApplyVisualState();
            }

            public void SetCurrentPointHighlighted(bool highlighted)
            {
                _isCurrentPointHighlighted = highlighted;
                ApplyVisualState();
            }

            public void SetBasePointSelectionHighlighted(bool highlighted)
            {
                _isBasePointSelectionHighlighted = highlighted;
                ApplyVisualState();
            }

            public void SetBasePointSelectionDisabled(bool disabled)
            {
                _isBasePointSelectionDisabled = disabled;
                ApplyVisualState();
            }

            public void SetResultMissing(bool missing)
            {
                _isResultMissing = missing;
                ApplyVisualState();
            }

            public void SetMeasurementPointHighlighted(bool highlighted)
            {
                _isMeasurementPointHighlighted = highlighted;
                ApplyVisualState();
            }

            public void SetSelectionOpacity(float opacity)
            {
                _selectionOpacity = Mathf.Clamp01(opacity);
                ApplyVisualState();
            }

            public void SetHeightIndicatorColor(Color color)
            {
                _heightIndicatorColor = color;
                ApplyVisualState();
            }

            /// <summary>
            /// A null filled falls back to IsFilled. When animating, the fill object is activated
            /// before growing so it stays visible. When emptying, it is deactivated only after
            /// shrinking to zero, and the visual state is applied again on completion.
            /// </summary>
            public void SetFilled(bool? filled = null, bool? animate = true)
            {
                var isFilled = filled ?? IsFilled;
                var targetScale = isFilled ? FILLED_SCALE : Vector3.zero;

                if (isFilled)
                {
                    Filled.SetActive(true);
                }

                if (animate.Value)
                {
                    Tween.Scale(Filled.transform, targetScale, 0.2f, Ease.OutCubic)
                         .OnComplete(Filled, go =>
                         {
                             if (!isFilled) go.SetActive(false);
                             ApplyVisualState();
                         });
                }
                else
                {
                    Filled.transform.localScale = targetScale;
                    Filled.SetActive(isFilled);
                }
                
                ApplyVisualState();
            }

            /// <summary>
            /// Base points always get BASE_POINT_COLOR; any other point keeps the caller's colour.
            /// </summary>
            public Color GetResultColor(Color defaultColor)
            {
                if (!_isBasePointHighlighted)
                {
                    return defaultColor;
                }
                return BASE_POINT_COLOR;
            }

            /// <summary>
            /// Background, fill and base-circle colours are set first for every case. The branches
            /// below then choose text colour and base-circle visibility in priority order: disabled
            /// or missing result, then current point, then empty highlighted point, then non-base
            /// selection, then height map, then default. The background expression reduces to
            /// showing the background exactly when the point has no value.
            /// </summary>
            private void ApplyVisualState()
            {
                bool isHighlightedMeasuredPoint = _isMeasurementPointHighlighted && IsFilled;
                bool keepBasePointVisualState = _isBasePointHighlighted;

                Background.color = ApplySelectionOpacity(_isMeasurementPointHighlighted && !IsFilled
                    ? MEASUREMENT_POINT_BACKGROUND_COLOR
                    : _defaultBackgroundColor);
                Background.enabled = !isHighlightedMeasuredPoint && (!IsFilled || _isMeasurementPointHighlighted);
                FilledSprite.color = ApplySelectionOpacity(isHighlightedMeasuredPoint ? Color.white : _defaultFilledColor);
                BaseCircleSprite.color = ApplySelectionOpacity(_isCurrentPointHighlighted || (_isBasePointSelectionHighlighted && _isBasePointHighlighted)
                    ? CURRENT_POINT_COLOR
                    : FILLED_COLOR_TEXT);

                // A disabled point keeps full-alpha white, while a missing result in height-map
                // mode is reduced to 20% alpha. Selection opacity is multiplied on top: with
                // opacity 0.85, a missing result ends at 1 × 0.2 × 0.85 = 0.17 alpha.
                if (_isBasePointSelectionDisabled || (_isHeightMapMode && _isResultMissing))
                {
                    Color missingPointColor = UNMEASURED_RESULT_COLOR;
                    if (!_isBasePointSelectionDisabled)
                    {
                        missingPointColor.a *= UNMEASURED_RESULT_OPACITY;
                    }

                    missingPointColor = ApplySelectionOpacity(missingPointColor);
                    Background.color = missingPointColor;
                    Background.enabled = true;
                    FilledSprite.color = missingPointColor;

                    Color missingTextColor = CURRENT_NON_BASE_POINT_COLOR;
                    if (!_isBasePointSelectionDisabled)
                    {
                        missingTextColor.a *= UNMEASURED_RESULT_OPACITY;
                    }

                    Tmp.color = ApplySelectionOpacity(missingTextColor);
                    BaseCircle.SetActive(false);
                    ApplyHeightIndicatorVisualState();
                    return;
                }

                // Current point highlight takes priority
                if (_isCurrentPointHighlighted)
                {
                    Tmp.color = ApplySelectionOpacity(_isBasePointHighlighted
                        ? CURRENT_POINT_COLOR
                        : CURRENT_NON_BASE_POINT_COLOR);
                    // Base points keep their base circle visible even while they are the current
                    // point.
                    BaseCircle.SetActive(keepBasePointVisualState);
                    ApplyHeightIndicatorVisualState();
                    return;
                }

                // Measurement point highlight (empty point found)
                if (_isMeasurementPointHighlighted && !IsFilled)
                {
                    Tmp.color = ApplySelectionOpacity(MEASUREMENT_POINT_TEXT_COLOR);
                    BaseCircle.SetActive(keepBasePointVisualState);
                    ApplyHeightIndicatorVisualState();
                    return;
                }

                if (_isBasePointSelectionHighlighted && !_isBasePointHighlighted)
                {
                    Tmp.color = ApplySelectionOpacity(CURRENT_NON_BASE_POINT_COLOR);
                    BaseCircle.SetActive(false);
                    ApplyHeightIndicatorVisualState();
                    return;
                }

                if (_isHeightMapMode)
                {
                    Tmp.color = ApplySelectionOpacity(HEIGHT_MAP_COLOR);
                    BaseCircle.SetActive(keepBasePointVisualState);
                    ApplyHeightIndicatorVisualState();
                    return;
                }

                Tmp.color = ApplySelectionOpacity(IsFilled ? FILLED_COLOR_TEXT : UNFILLED_COLOR_TEXT);
                BaseCircle.SetActive(false);
                ApplyHeightIndicatorVisualState();
            }

            /// <summary>
            /// Relies on the prefab's child order: child 0 holds the text with the base circle as
            /// its first child, child 1 is the height indicator, and child 2 is the fill sprite.
            /// The object and its label are both renamed with GetPointName.
            /// </summary>
            public static Point Create(Transform go, Vector3 position, (int h, int v) indexes, float? value, Material heightIndicatorOpaqueMaterial, Material heightIndicatorTransparentMaterial)
            {
                string pointName = GetPointName(indexes);
                SpriteRenderer background = go.GetComponent<SpriteRenderer>();
                Transform measurementChild = go.GetChild(0);
                TextMeshPro tmp = measurementChild.GetComponent<TextMeshPro>();
                Transform heightIndicator = go.GetChild(1);
                GameObject filled = go.GetChild(2).gameObject;
                SpriteRenderer filledSprite = filled.GetComponent<SpriteRenderer>();
                GameObject baseCircle = measurementChild.GetChild(0).gameObject;
                SpriteRenderer baseCircleSprite = baseCircle.GetComponent<SpriteRenderer>();
                MeshRenderer heightIndicatorRenderer = heightIndicator.GetComponent<MeshRenderer>();

                go.position = position;
                go.name = pointName;
                tmp.text = pointName;
                return new Point(go, background, tmp, heightIndicator, heightIndicatorRenderer, heightIndicatorOpaqueMaterial, heightIndicatorTransparentMaterial, filled, filledSprite, baseCircle, baseCircleSprite, value);
            }

            public static string GetPointName((int h, int v) idx)
            {
                return ROW_NAMES[idx.v] + (idx.h + 1);
            }

            /// <summary>
            /// The indicator is switched to the transparent material once its final alpha falls
            /// below 0.999. Its colour is set through a property block, so the shared materials
            /// themselves are not changed.
            /// </summary>
            private void ApplyHeightIndicatorVisualState()
            {
                if (HeightIndicatorRenderer == null)
                {
                    return;
                }

                Color indicatorColor = ApplySelectionOpacity(_heightIndicatorColor);
                SetHeightIndicatorSurfaceType(indicatorColor.a < 0.999f);
                HEIGHT_INDICATOR_PROPERTIES.Clear();
                HEIGHT_INDICATOR_PROPERTIES.SetColor(BASE_COLOR_PROP, indicatorColor);
                HeightIndicatorRenderer.SetPropertyBlock(HEIGHT_INDICATOR_PROPERTIES);
            }

            /// <summary>
            /// Multiplies alpha by the opacity set in SetSelectionOpacity, which is clamped to
            /// 0..1.
            /// </summary>
            private Color ApplySelectionOpacity(Color color)
            {
                color.a *= _selectionOpacity;
                return color;
            }

            private static Color GetHeightIndicatorColor(Material material)
            {
                if (material == null)
                {
                    return Color.white;
                }

                if (material.HasProperty(BASE_COLOR_PROP))
                {
                    return material.GetColor(BASE_COLOR_PROP);
                }

                if (material.HasProperty(COLOR_PROP))
                {
                    return material.GetColor(COLOR_PROP);
                }

                return Color.white;
            }

            /// <summary>
            /// Swaps materials only when the target differs from the current one; a null target
            /// leaves the current material in place.
            /// </summary>
            private void SetHeightIndicatorSurfaceType(bool isTransparent)
            {
                Material targetMaterial = isTransparent
                    ? _heightIndicatorTransparentMaterial
                    : _heightIndicatorOpaqueMaterial;
                if (targetMaterial != null
                    && HeightIndicatorRenderer.sharedMaterial != targetMaterial)
                {
                    HeightIndicatorRenderer.sharedMaterial = targetMaterial;
                }
            }

            /// <summary>
            /// Returns a new material the caller owns, or null for a null input. The copy moves to
            /// the transparent render queue, uses source-alpha blending, writes no depth, and
            /// enables the transparent height-indicator keyword.
            /// </summary>
            public static Material CreateTransparentHeightIndicatorMaterial(Material opaqueMaterial)
            {
                if (opaqueMaterial == null)
                {
                    return null;
                }

                Material transparentMaterial = new Material(opaqueMaterial)
                {
                    name = opaqueMaterial.name + " Transparent",
                    enableInstancing = true,
                    renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent
                };
                transparentMaterial.SetFloat(SURFACE_PROP, 1f);
                transparentMaterial.SetFloat(SRC_BLEND_PROP, (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                transparentMaterial.SetFloat(DST_BLEND_PROP, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                transparentMaterial.SetFloat(ZWRITE_PROP, 0f);
                transparentMaterial.SetOverrideTag("RenderType", "Transparent");
                transparentMaterial.EnableKeyword(HEIGHT_INDICATOR_TRANSPARENT_KEYWORD);
                return transparentMaterial;
            }

        }
    }
}
