/*
 * A world-space marker for one foot that fades its field sprite, icon and value text in and out.
 * When active, it tweens the field into a set pose, fades in a border, raises its virtual camera's
 * priority and, once the tween ends, starts a looping bolting indicator on the stand. When
 * inactive, it tweens back to the pose captured in Awake. Its foot index comes from the first
 * character of the GameObject name, and SetValue writes the foot's reading as text.
 */
using System.Globalization;
using Cinemachine;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Views.MeasuringStandView;

namespace APP.BasicAlignment.Screens.SoftFoot.Views
{
    public class FeetCorrection : MonoBehaviour
    {
        [SerializeField]
        private Transform _field;
        [SerializeField]
        private SpriteRenderer _fieldSprite;
        [SerializeField]
        private SpriteRenderer _icon;
        [SerializeField]
        private TextMeshPro _value;
        [SerializeField]
        private string _emptyValue = "???";
        /// <summary>
        /// Captured in Awake; numeric values are drawn one point smaller than this size, and the
        /// empty placeholder at this size.
        /// </summary>
        private float _defaultFontSize;
        [SerializeField]
        private SpriteRenderer _border;

        [SerializeField]
        private float _duratioAppearance = .5f;

        [SerializeField]
        private Vector3 _rotationActive;
        [SerializeField]
        private Vector3 _positionActive;

        [SerializeField]
        private CinemachineVirtualCamera _cam;
        
        private Vector3 _fieldRotationDefault;
        private Vector3 _fieldPositionDefault;

        /// <summary>
        /// Kept so SetActive can stop an unfinished transition before starting the opposite one.
        /// </summary>
        private Sequence _sequenceAnimation;
        
        public int Index { get; private set; }
        public bool IsActive { get; private set; }
        

        private void Awake()
        {
            // The index is the first character of the name, so a name such as "2 Foot" gives 2; a
            // non-digit first character makes int.Parse throw FormatException.
            Index = int.Parse(gameObject.name[0].ToString());

            _fieldRotationDefault = _field.localEulerAngles;
            _fieldPositionDefault = _field.localPosition;

            _defaultFontSize = _value.fontSize;
            
            // All three alphas start at zero, so the marker stays invisible until Show.
            _fieldSprite.color = new Color(_fieldSprite.color.r, _fieldSprite.color.g, _fieldSprite.color.b, 0);
            _icon.color = new Color(_icon.color.r, _icon.color.g, _icon.color.b, 0);
            _value.color = new Color(_value.color.r, _value.color.g, _value.color.b, 0);
        }
        
        /// <summary>
        /// Each tween starts from a fixed alpha, so calling Show snaps the elements to transparent
        /// before fading them in; the sequence is returned for the caller to chain or await.
        /// </summary>
        public Sequence Show()
        {
            return Sequence.Create()
                           .Group(Tween.Alpha(_fieldSprite, 0, 1, _duratioAppearance))
                           .Group(Tween.Alpha(_icon, 0, 1, _duratioAppearance))
                           .Group(Tween.Alpha(_value, 0, 1, _duratioAppearance));
        }

        public Sequence Hide()
        {
            // An active marker also hides its foot's unbolting indicator on the stand.
            if (IsActive) { MeasuringStandView.Instance.FeetsControl.HideUnbolting(Index, true); }
            
            return Sequence.Create()
                           .Group(Tween.Alpha(_fieldSprite, 1, 0, _duratioAppearance))
                           .Group(Tween.Alpha(_icon, 1, 0, _duratioAppearance))
                           .Group(Tween.Alpha(_value, 1, 0, _duratioAppearance));
        }

        public void SetActive(bool isActive)
        {
            // Stops a running transition so the two sequences do not fight over the same
            // transform.
            if (_sequenceAnimation.isAlive) { _sequenceAnimation.Stop(); }

            if (isActive)
            {
                // The sequence lasts as long as its longest group, the 2 s border fade, so
                // OnComplete starts the bolting loop about 2 s after activation.
                _sequenceAnimation = Sequence.Create()
                                             .Group(Tween.LocalRotation(_field, _rotationActive, 1.1f))
                                             .Group(Tween.LocalPosition(_field, _positionActive, 1.1f))
                                             .Group(Tween.Alpha(_border, .8f, 2))
                                             .OnComplete(() => MeasuringStandView.Instance.FeetsControl.ShowLoopingBolting(Index));

                // The higher priority lets this foot's virtual camera take over; 0 hands control
                // back.
                _cam.Priority = 2;
            }
            else
            {
                _sequenceAnimation = Sequence.Create()
                                             .Group(Tween.LocalRotation(_field, _fieldRotationDefault, 1.1f))
                                             .Group(Tween.LocalPosition(_field, _fieldPositionDefault, 1.1f))
                                             .Group(Tween.Alpha(_border, 0, 1.1f));
                
                MeasuringStandView.Instance.FeetsControl.HideLoopingBolting(Index);
                _cam.Priority = 0;
            }

            IsActive = isActive;
        }

        public void SetValue(float? value)
        {
            // Formats with two decimals using invariant culture, so 0.1234 becomes "0.12"; null
            // shows _emptyValue.
            string textValue = value.HasValue == false ? _emptyValue : value.Value.ToString("F2", CultureInfo.InvariantCulture);
            // When the text is unchanged, nothing else is touched, including the font size.
            if (_value.text == textValue) { return; }

            _value.fontSize = value.HasValue == false ? _defaultFontSize : _defaultFontSize - 1;
            _value.text = textValue;
        }
    }
}
