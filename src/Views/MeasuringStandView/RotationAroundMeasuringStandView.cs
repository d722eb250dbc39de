/*
 * Switches the measuring stand view between its normal and turned-around orientation. Awake
 * records the scene's poses and camera limits as the normal-orientation set, and serialized fields
 * ending in Arounded hold the turned-around set; TurnAround picks one set by its flag. Most of the
 * switch runs as one sequence of parallel tweens. These rotate the anchor, change the orbital
 * camera's heading and limits, mirror the views and dimension fields by negating their x scale,
 * and fade labels through FieldTransition so they are transparent during most of the flip. The
 * measurement anchor and live-alignment cameras are then snapped over the next two frames, and the
 * displacement lines are redrawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cinemachine;
using Cysharp.Threading.Tasks;
using Models;
using static Models.ViewSettings;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Views.MeasuringStandView
{
    public class RotationAroundMeasuringStandView : RotationAround
    {
        [Header("Setup")]
        [SerializeField]
        private RectTransform _labelHeadS;

        [SerializeField]
        private float _labelHeadSRotationArounded;

        /// <summary>
        /// Normal-orientation label rotation, captured in Awake; TurnAround uses
        /// _labelHeadSRotationArounded instead when turned.
        /// </summary>
        private float _labelHeadSRotation;

        [SerializeField]
        private Transform _anchorCenterPoint;
        
        [SerializeField]
        private float _rotationAnchorPointArounded;
        
        [SerializeField]
        private float _translateAnchorPointArounded;

        private float _translateAnchorPoint;

        [SerializeField]
        private CinemachineVirtualCamera _cam;

        private CinemachineOrbitalTransposer _orbitalTransposer;

        [SerializeField]
        private float _mAxisMinValueArounded;

        [SerializeField]
        private float _mAxisMaxValueArounded;

        private float _mAxisMinValue;
        private float _mAxisMaxValue;

        [SerializeField]
        private Transform _aField;

        [SerializeField]
        private Transform _bField;

        [SerializeField]
        private Transform _cField;

        [SerializeField]
        private Transform _dField;

        [SerializeField]
        private Transform _eField;

        [SerializeField]
        private Transform _rpmField;

        [SerializeField]
        private Transform _smartControlField;

        [SerializeField]
        private Transform _couplingField;

        private FieldTransition _cFieldTransition;
        private FieldTransition _dFieldTransition;
        private FieldTransition _eFieldTransition;

        /// <summary>
        /// Fields whose x scale TurnAround mirrors. OnEnable adds or removes _eField depending on
        /// whether it is active.
        /// </summary>
        private Transform[] _dimensionFields;

        /// <summary>
        /// Absolute x scale of each field, recorded the first time the field is turned. Later turns
        /// then target the original size even if an earlier turn was stopped mid-flip at a shrunken
        /// scale.
        /// </summary>
        private readonly Dictionary<Transform, float> _dimensionFieldScales = new Dictionary<Transform, float>();

        [SerializeField]
        private Transform _views;

        [SerializeField]
        private float _viewsTranslateArounded;

        private float _viewsTranslate;

        /// <summary>
        /// Animation of the current turn. It is stopped and replaced on each TurnAround call.
        /// </summary>
        private Sequence _sequenceSetup;

        [Header("Measurement")]
        [SerializeField]
        private Transform _anchorCenterPointMeasurement;
        
        [SerializeField]
        private Vector3 _rotationMeasurementArounded;
        
        [SerializeField]
        private Vector3 _positionMeasurementArounded;

        private Vector3 _rotationMeasurement;
        private Vector3 _positionMeasurement;

        [Header("Live Alignment")]
        [SerializeField]
        private CinemachineVirtualCamera _horizontalCam;

        [SerializeField]
        private CinemachineVirtualCamera _verticalCam;
        
        [SerializeField]
        private Transform _horizontalCamAnchor;

        [SerializeField]
        private Transform _verticalCamAnchor;
        
        [SerializeField]
        private Vector3 _horizontalCamPositionArounded;

        [SerializeField]
        private Vector3 _verticalCamPositionArounded;
        
        [SerializeField]
        private Vector3 _horizontalCamAnchorPositionArounded;

        [SerializeField]
        private Vector3 _verticalCamAnchorPositionArounded;

        private Vector3 _horizontalCamPosition;
        private Vector3 _verticalCamPosition;
        private Vector3 _horizontalCamAnchorPosition;
        private Vector3 _verticalCamAnchorPosition;

        /// <summary>
        /// Unity runs Awake before the first OnEnable, so _dimensionFields already exists here.
        /// </summary>
        private void OnEnable()
        {
            if (_eField && _eField.gameObject.activeSelf)
            {
                // Sets _eField's x sign to the current orientation at once, because an inactive
                // _eField is left out of TurnAround's mirroring.
                _eField.localScale = new Vector3(ViewSettings.Instance.IsTurnedAround
                    ? -Math.Abs(_eField.localScale.x)
                    : Math.Abs(_eField.localScale.x), _eField.localScale.y, _eField.localScale.z);

                _eFieldTransition = new FieldTransition(_eField);
                // The Contains check keeps the field listed only once across repeated enables.
                if (!_dimensionFields.Contains(_eField))
                {
                    _dimensionFields = _dimensionFields.Concat(new[] { _eField }).ToArray();
                }
            }
            else
            {
                _eFieldTransition = null;
                // An inactive or missing _eField is dropped, so TurnAround neither scales nor
                // fades it.
                _dimensionFields = _dimensionFields.Where(field => field != _eField).ToArray();
            }
        }

        /// <summary>
        /// Values captured here serve as the normal-orientation targets that TurnAround restores
        /// when isTurnedAround is false.
        /// </summary>
        private void Awake()
        {
            _labelHeadSRotation = _labelHeadS.localEulerAngles.y;

            _orbitalTransposer = _cam.GetCinemachineComponent<CinemachineOrbitalTransposer>();
            _translateAnchorPoint = _anchorCenterPoint.localPosition.z;
            _mAxisMinValue = _orbitalTransposer.m_XAxis.m_MinValue;
            _mAxisMaxValue = _orbitalTransposer.m_XAxis.m_MaxValue;

            _viewsTranslate = _views.localPosition.x;

            // All eight fields start in the mirroring list; OnEnable may then remove _eField.
            _dimensionFields = new[] { _aField, _bField, _cField, _dField, _eField, _rpmField, _smartControlField, _couplingField };
            _cFieldTransition = new FieldTransition(_cField);
            _dFieldTransition = new FieldTransition(_dField);

            _rotationMeasurement = _anchorCenterPointMeasurement.localEulerAngles;
            _positionMeasurement = _anchorCenterPointMeasurement.localPosition;

            _horizontalCamPosition = _horizontalCam.transform.localPosition;
            _horizontalCamAnchorPosition = _horizontalCamAnchor.localPosition;
            _verticalCamPosition = _verticalCam.transform.localPosition;
            _verticalCamAnchorPosition = _verticalCamAnchor.localPosition;
        }

        public override async UniTask TurnAround(bool isTurnedAround)
        {
            // Stopping leaves tweened values where they are, and the new tweens start from those
            // current values.
            if (_sequenceSetup.isAlive)
            {
                _sequenceSetup.Stop();
            }

            _sequenceSetup = Sequence.Create();

            MeasuringStandView measuringStandView = MeasuringStandView.Instance;

            // Target rotation about the y axis: -90 degrees normally, -270 degrees when turned,
            // half a turn apart.
            Vector3 endRotation = isTurnedAround ? Vector3.up * -270 : Vector3.up * -90;
            
            float mAxisMinValue = isTurnedAround ? _mAxisMinValueArounded : _mAxisMinValue;
            float mAxisMaxValue = isTurnedAround ? _mAxisMaxValueArounded : _mAxisMaxValue;

            float viewsTranslate = isTurnedAround ? _viewsTranslateArounded : _viewsTranslate;

            float duration = 1f;

            // Every part is added with Group, so all start together and the sequence lasts as long
            // as its longest member, the 1.3 s field fades. The orbital heading goes to the turned
            // maximum or the normal minimum while the axis limits tween to the chosen pair.
            _sequenceSetup.Group(Tween.Rotation(_anchorCenterPoint, endRotation, 1f))
                .Group(Tween.LocalPosition(_anchorCenterPoint,
                    new Vector3(_anchorCenterPoint.localPosition.x, _anchorCenterPoint.localPosition.y,
                        isTurnedAround ? _translateAnchorPointArounded : _translateAnchorPoint), 0.2f))
                .Group(Tween.Custom(_orbitalTransposer.m_XAxis.Value, isTurnedAround ? _mAxisMaxValueArounded : _mAxisMinValue,
                    duration,
                    value => { _orbitalTransposer.m_XAxis.Value = value; }))
                .Group(Tween.Custom(_orbitalTransposer.m_XAxis.m_MinValue, mAxisMinValue, duration,
                    value => { _orbitalTransposer.m_XAxis.m_MinValue = value; }))
                .Group(Tween.Custom(_orbitalTransposer.m_XAxis.m_MaxValue, mAxisMaxValue, duration,
                    value => { _orbitalTransposer.m_XAxis.m_MaxValue = value; }))
                .Group(Tween.Custom(_views.localScale.x, isTurnedAround ? -1 : 1, duration,
                    value => { _views.localScale = new Vector3(value, _views.localScale.y, _views.localScale.z); }))
                .Group(Tween.Custom(_views.localPosition.x, viewsTranslate, duration,
                    value => { _views.localPosition = new Vector3(value, _views.localPosition.y, _views.localPosition.z); }))
                .Group(_cFieldTransition.Transition())
                .Group(_dFieldTransition.Transition());

            // _eField is faded only when OnEnable found it active.
            if (_eFieldTransition != null)
            {
                _sequenceSetup.Group(_eFieldTransition.Transition());
            }

            foreach (Transform field in _dimensionFields)
            {
                // Example: a field with scale.x of -0.8 on its first visit stores 0.8, then tweens
                // to -0.8 when turned or to 0.8 when not.
                if (!_dimensionFieldScales.TryGetValue(field, out float magnitude))
                {
                    magnitude = Math.Abs(field.localScale.x);
                    _dimensionFieldScales[field] = magnitude;
                }

                _sequenceSetup.Group(Tween.Custom(field.localScale.x,
                    isTurnedAround ? -magnitude : magnitude, duration,
                    value => { field.localScale = new Vector3(value, field.localScale.y, field.localScale.z); }));
            }

            // The label rotation is applied instantly, not tweened.
            _labelHeadS.localEulerAngles = new Vector3(0, isTurnedAround ? _labelHeadSRotationArounded : _labelHeadSRotation, 0);

            // The method waits only two frames for the steps below and then returns, without
            // waiting for the sequence. Callers that await it therefore resume while the animation
            // is still running.
            await UniTask.NextFrame();
            
            // The measurement anchor snaps to its pose one frame after the sequence starts.
            _anchorCenterPointMeasurement.localEulerAngles = isTurnedAround ? _rotationMeasurementArounded : _rotationMeasurement;
            _anchorCenterPointMeasurement.localPosition = isTurnedAround ? _positionMeasurementArounded : _positionMeasurement;

            await UniTask.NextFrame();
            
            // A Dutch angle of 180 rolls the horizontal camera upside down when turned. All
            // live-alignment positions snap without tweening.
            _horizontalCam.m_Lens.Dutch = isTurnedAround ? 180 : 0; 
            _horizontalCam.transform.localPosition = isTurnedAround ? _horizontalCamPositionArounded : _horizontalCamPosition;
            _horizontalCamAnchor.localPosition = isTurnedAround ? _horizontalCamAnchorPositionArounded : _horizontalCamAnchorPosition;
            _verticalCam.transform.localPosition = isTurnedAround ? _verticalCamPositionArounded : _verticalCamPosition;
            _verticalCamAnchor.localPosition = isTurnedAround ? _verticalCamAnchorPositionArounded : _verticalCamAnchorPosition;

            // Redraws the displacement lines for the current position in the new orientation.
            measuringStandView.DisplacementControl.ChangePositionLines(measuringStandView.DisplacementControl.CurrentPosition, isTurnedAround, true);
        }

        /// <summary>
        /// Fades a field's sprite and text out and back in. TurnAround uses it to keep a field
        /// hidden while it is mirrored.
        /// </summary>
        public class FieldTransition
        {
            private SpriteRenderer _field;
            private TextMeshPro _text;
            private TextMeshPro _additionalText;

            public FieldTransition(Transform field, TextMeshPro additionalText = null)
            {
                // GetComponentInChildren also checks the field itself. The text is read from the
                // field's first child.
                _field = field.GetComponentInChildren<SpriteRenderer>();
                _text = field.GetChild(0).GetComponent<TextMeshPro>();
                _additionalText = additionalText;
            }

            public Sequence Transition()
            {
                Sequence sequence = Sequence.Create();
                // Fades from the current alpha to 0 in 0.2 s, holds for 0.8 s, then fades from 0
                // to 1 in 0.3 s. The hold covers most of the one-second flip in TurnAround, which
                // groups the returned sequence into its own.
                sequence.Chain(Tween.Custom(_field.color.a, 0, 0.2f, SetAlpha))
                    .ChainDelay(0.8f)
                    .Chain(Tween.Custom(0, 1f, 0.3f, SetAlpha));

                return sequence;
            }

            /// <summary>
            /// Keeps each colour's RGB and replaces only alpha, applying the same value to the
            /// sprite, the text and the optional extra text.
            /// </summary>
            private void SetAlpha(float alpha)
            {
                _field.color = new Color(_field.color.r, _field.color.g, _field.color.b, alpha);
                _text.color = new Color(_text.color.r, _text.color.g, _text.color.b, alpha);

                if (_additionalText != null)
                {
                    _additionalText.color = new Color(_additionalText.color.r, _additionalText.color.g,
                        _additionalText.color.b, alpha);
                }
            }
        }
    }
}
