/*
 * Animates the stand's machines from their rest poses into poses that show a measured
 * misalignment, and back again. Initialize records each transform's local pose once as its rest
 * pose. ShowDisplacement (after an optional delay) and ShowLiveDisplacement both set up the
 * reference lines for a plane and color them by the evaluation. Both then call Move, which builds
 * one PrimeTween sequence from each rest pose plus the scaled offset and tilt. HideDisplacement
 * hides the lines and tweens everything back to rest. Every move or hide stops the running
 * sequence before starting a new one, so the calls may interrupt each other at any time.
 */
using System;
using Cysharp.Threading.Tasks;
using Libraries.TelmeZaAlgorithms;
using Models;
using PrimeTween;
using Results;
using UnityEngine;
using Value = Models.EvaluationValueResultMeasurement;

namespace Views.MeasuringStandView
{
    public partial class MeasuringStandView
    {
        /// <summary>
        /// Moves the machines on the stand by the machine view result (factors scaled to the
        /// tolerance, so 1 is the acceptable limit): the offset shifts a machine, the angularity
        /// tilts it. The shaft runs along local X; vertical moves go along Y and tilt about Z,
        /// horizontal moves go along Z and turn about Y.
        /// </summary>
        [Serializable]
        public class Displacement
        {
            /// <summary>
            /// Chooses which line set is shown, which pair of result fields Move reads and which
            /// axes Displace moves along.
            /// </summary>
            public enum Position
            {
                Vertical,
                Horizontal
            }

            [SerializeField]
            private Transform _machineM;

            [SerializeField]
            private Transform _machineS;

            [SerializeField]
            private Transform _spacerShaft;

            [SerializeField]
            private GameObject _verticalLines;

            [SerializeField]
            private GameObject _horizontalLines;

            /// <summary>
            /// Marks on the locked feet, shown with the displacement in base-bound mode.
            /// </summary>
            [SerializeField]
            private GameObject _baseBound;

            /// <summary>
            /// Supplies the line color for an evaluation; without it, ColorLines leaves the colors
            /// as they are.
            /// </summary>
            [SerializeField]
            private ResultsViewConfig _viewConfig;

            /// <summary>
            /// Shift in local units and tilt in degrees for a factor of 1.
            /// </summary>
            [SerializeField]
            private float _limitOffset = 0.02f;

            [SerializeField]
            private float _limitAngle = 3f;

            /// <summary>
            /// Replaced on every Initialize call, even a repeated one; while it is null,
            /// ShowDisplacement leaves the motor transparency unchanged.
            /// </summary>
            private MeasuringStandView _owner;
            private bool _isInitialized;
            /// <summary>
            /// Captured on the first Initialize and never updated, so every displacement is
            /// measured from the scene poses at that moment.
            /// </summary>
            private Pose _restM;
            private Pose _restS;
            private Pose _restSpacerShaft;
            /// <summary>
            /// Kept from the last ShowDisplacement; ShowLiveDisplacement reuses it, so it tilts the
            /// spacer shaft only if the last full show asked for that.
            /// </summary>
            private bool _isSpacerShaft;

            /// <summary>
            /// Raised by every show and hide, so a show still waiting out its delay gives way to
            /// a later call.
            /// </summary>
            private int _version;

            /// <summary>
            /// The single running sequence; it is stopped before it is replaced, so two sequences
            /// never drive the same transforms.
            /// </summary>
            private Sequence _sequence;

            public Position CurrentPosition { get; private set; } = Position.Vertical;

            /// <summary>
            /// The poses the machines have in the scene are where they rest.
            /// </summary>
            internal void Initialize(MeasuringStandView owner)
            {
                _owner = owner;
                // Repeated calls only refresh the owner. Move and HideDisplacement call this again
                // so that rest poses exist even if nothing called it before.
                if (_isInitialized)
                {
                    return;
                }

                _isInitialized = true;
                _restM = GetPose(_machineM);
                _restS = GetPose(_machineS);
                _restSpacerShaft = GetPose(_spacerShaft);
            }

            /// <summary>
            /// Completes once the machines have reached their displaced poses.
            /// </summary>
            public async UniTask ShowDisplacement(Value evaluation, (MeasurementResult M, MeasurementResult S) deviations,
                float delay, Position position, bool isTransparent, bool isSpacerShaft, bool showBaseBound)
            {
                // Taking the version before the delay lets the check below notice a later call.
                // For example, a hide 0.3 s into a 1 s delay raises _version, and this show then
                // returns without moving.
                int version = ++_version;
                if (delay > 0)
                {
                    await UniTask.Delay(TimeSpan.FromSeconds(delay));
                    if (version != _version)
                    {
                        return;
                    }
                }

                _isSpacerShaft = isSpacerShaft;
                if (_owner)
                {
                    _owner.SetTransparentMotor(isTransparent);
                }

                SetActive(_baseBound, showBaseBound);
                // Applied immediately, so the lines match the current turned-around setting before
                // the machines start moving.
                ChangePositionLines(position, IsTurnedAround(), true);
                ColorLines(evaluation);

                Sequence sequence = Move(deviations, 1f);
                // A later show or hide stops this sequence, which also ends the wait, so the task
                // completes early instead of waiting for a finish that never comes.
                await UniTask.WaitUntil(() => !sequence.isAlive);
            }

            public Sequence ShowLiveDisplacement(Value evaluation, (MeasurementResult M, MeasurementResult S) deviations,
                float duration, Position position)
            {
                // Cancels any delayed ShowDisplacement still waiting; this call has no delay of
                // its own.
                _version++;
                // Lines are changed only when the plane changes, so repeated live updates in the
                // same plane leave the line visibility and scale alone.
                if (position != CurrentPosition)
                {
                    ChangePositionLines(position, IsTurnedAround(), true);
                }

                ColorLines(evaluation);
                return Move(deviations, duration);
            }

            public void HideDisplacement()
            {
                // Cancels pending delayed shows before anything is hidden.
                _version++;
                Initialize(_owner);
                StopMoving();

                SetActive(_verticalLines, false);
                SetActive(_horizontalLines, false);
                SetActive(_baseBound, false);

                // A new sequence is needed because MoveTo groups its tweens into _sequence. The
                // spacer shaft also returns to rest, whether or not it was tilted.
                _sequence = Sequence.Create();
                MoveTo(_machineM, _restM, 0.5f);
                MoveTo(_machineS, _restS, 0.5f);
                MoveTo(_spacerShaft, _restSpacerShaft, 0.5f);
            }

            /// <summary>
            /// Shows the reference lines of the given plane. When turned around the lines are
            /// mirrored along the shaft; without immediately the mirroring is animated.
            /// </summary>
            public void ChangePositionLines(Position position, bool isTurnedAround, bool immediately)
            {
                CurrentPosition = position;
                GameObject lines = position == Position.Vertical ? _verticalLines : _horizontalLines;
                SetActive(_verticalLines, position == Position.Vertical);
                SetActive(_horizontalLines, position == Position.Horizontal);
                if (!lines)
                {
                    return;
                }

                Transform linesTransform = lines.transform;
                Vector3 scale = linesTransform.localScale;
                // Only the sign of X changes and its size is kept: a scale of 1.5 or -1.5 becomes
                // -1.5 when turned around and 1.5 otherwise.
                float scaleX = isTurnedAround ? -Math.Abs(scale.x) : Math.Abs(scale.x);
                if (immediately)
                {
                    linesTransform.localScale = new Vector3(scaleX, scale.y, scale.z);
                }
                else
                {
                    // Tweens X from its current value, so a mirroring passes through zero width
                    // halfway; Y and Z stay at the values read at call time.
                    Tween.Custom(scale.x, scaleX, 0.5f,
                        value => linesTransform.localScale = new Vector3(value, scale.y, scale.z));
                }
            }

            private Sequence Move((MeasurementResult M, MeasurementResult S) deviations, float duration)
            {
                Initialize(_owner);
                StopMoving();

                bool isVertical = CurrentPosition == Position.Vertical;
                MeasurementResult m = deviations.M;
                MeasurementResult s = deviations.S;

                _sequence = Sequence.Create();
                // Each machine reads its own result for the current plane; in vertical, M gets
                // VerticalOffset and VerticalFissure.
                MoveTo(_machineM, Displace(_restM, isVertical ? m.VerticalOffset : m.HorizontalOffset,
                    isVertical ? m.VerticalFissure : m.HorizontalFissure), duration);
                MoveTo(_machineS, Displace(_restS, isVertical ? s.VerticalOffset : s.HorizontalOffset,
                    isVertical ? s.VerticalFissure : s.HorizontalFissure), duration);

                // The spacer shaft only tilts, like its drawing in the results.
                if (_isSpacerShaft)
                {
                    // An offset of zero keeps the spacer shaft at its rest position; only M's
                    // spacer-shaft angularity is used.
                    MoveTo(_spacerShaft, Displace(_restSpacerShaft, 0,
                        isVertical ? m.VerticalFissureSpacerShaft : m.HorizontalFissureSpacerShaft), duration);
                }

                return _sequence;
            }

            /// <summary>
            /// With the default limits, a vertical offset of 0.5 and an angularity of -1 give a
            /// shift of 0.01 along Y and a tilt of -3 degrees about Z. In horizontal, the same
            /// numbers go to Z and Y.
            /// </summary>
            private Pose Displace(Pose rest, double offset, double fissure)
            {
                bool isVertical = CurrentPosition == Position.Vertical;
                float shift = (float)offset * _limitOffset;
                float tilt = (float)fissure * _limitAngle;
                return new Pose(
                    rest.Position + (isVertical ? new Vector3(0, shift, 0) : new Vector3(0, 0, shift)),
                    rest.Rotation + (isVertical ? new Vector3(0, 0, tilt) : new Vector3(0, tilt, 0)));
            }

            private void MoveTo(Transform target, Pose pose, float duration)
            {
                if (!target)
                {
                    return;
                }

                // Grouping runs both tweens of every transform side by side, so all parts move
                // together over the same duration.
                _sequence.Group(Tween.LocalPosition(target, pose.Position, duration))
                    .Group(Tween.LocalRotation(target, pose.Rotation, duration));
            }

            private void StopMoving()
            {
                if (_sequence.isAlive)
                {
                    _sequence.Stop();
                }
            }

            private void ColorLines(Value evaluation)
            {
                if (!_viewConfig)
                {
                    return;
                }

                Color color = _viewConfig.GetColor(evaluation);
                foreach (GameObject lines in new[] { _verticalLines, _horizontalLines })
                {
                    if (!lines)
                    {
                        continue;
                    }

                    // Passing true includes inactive children, so the hidden plane's lines are
                    // already colored when that plane is switched on.
                    foreach (SpriteRenderer line in lines.GetComponentsInChildren<SpriteRenderer>(true))
                    {
                        line.color = color;
                    }
                }
            }

            private static bool IsTurnedAround()
            {
                // Without a ViewSettings instance, the stand counts as not turned around.
                return ViewSettings.Instance && ViewSettings.Instance.IsTurnedAround;
            }

            private static Pose GetPose(Transform target)
            {
                // A missing transform gives a zero pose, which is never applied because MoveTo
                // skips missing targets.
                return target ? new Pose(target.localPosition, target.localEulerAngles) : default;
            }

            private static void SetActive(GameObject obj, bool isActive)
            {
                if (obj)
                {
                    obj.SetActive(isActive);
                }
            }

            /// <summary>
            /// Rotation holds local Euler angles in degrees, so Displace adds a tilt to one angle
            /// instead of composing rotations.
            /// </summary>
            private readonly struct Pose
            {
                public readonly Vector3 Position;
                public readonly Vector3 Rotation;

                public Pose(Vector3 position, Vector3 rotation)
                {
                    Position = position;
                    Rotation = rotation;
                }
            }
        }
    }
}
