/*
 * Shows a measured offset or fissure value as text, together with a status class, a unit label and
 * a pair of icons. The right icon of the pair is rotated or shifted to depict the measurement.
 * InitializeUI builds the children once. After that, SetValue updates the text, the status class
 * and the icon pose, and ChangeType swaps the type-dependent classes and unit text.
 * SetDisplacement derives the icon pose from the current type, status and value sign, so it must
 * run after _type, _status and _value are up to date. An optional extra icon and class mark a
 * value that includes thermal growth.
 */
using System;
using Models;
using UnityEngine;
using UnityEngine.UIElements;

namespace Screens.Results.UI
{
    /// <summary>
    /// Обёртка Label поверх VisualElement с возможностью отображения 
    /// значения прилегания/смещения/сцентрованости
    /// 
    /// ! Используйте Element.style.scale(new Scale(Vector2(-1, 1))), чтобы 
    /// инвертировать элемент 
    /// </summary>
    public class ResultField : Label
    {
        /// <summary>
        /// Offset uses the offset units and a vertical shift of the icon. Every other member uses
        /// the fissure units and a rotation of the icon.
        /// </summary>
        public enum Type
        {
            Offset,
            Fissure,
            SpacerShaft,
            ReverseSpacerShaft
        }


        private const string USSFieldBase = "results-correction-field";
        private const string USSField = "results-field";
        private const string USSFieldReverse = "results-field--reverse";
        private const string USSFieldBackgroundIcon = "results-field__background-icon";
        private const string USSFieldIcon = "results-field__icon";
        private const string USSFieldThermalGrowthIcon = "result-field__growth-icon";
        private const string USSFieldTextWithUnit = "results-field__text--with-unit";

        private const string USSFieldUnitText = "results-field__unit-text";
        private const string USSFieldUnitTextRightCorner = "results-field__unit-text-right-corner";
        private const string USSFieldUnitTextLeftCorner = "results-field__unit-text-left-corner";

        private const string USSStatusExcellent = "results-field--excellent";
        private const string USSStatusAcceptable = "results-field--acceptable";
        private const string USSStatusBad = "results-field--bad";

        /// <summary>
        /// Added only when hasThermalGrowth is passed to the constructor; nothing removes it later.
        /// </summary>
        private const string USSThermalGrowthApplied = "results-field--growth";

        private Type _type;

        private VisualElement _rightIcon;
        private VisualElement _leftIcon;
        private VisualElement _backgroundIcon;
        private VisualElement _unit;
        private Label _unitText;

        /// <summary>
        /// Formatted text from the last accepted SetValue call. Together with _status it decides
        /// whether an update is needed.
        /// </summary>
        private string _valueStr;
        /// <summary>
        /// Sign source for SetDisplacement. It holds the value after inversion.
        /// </summary>
        private float _value;
        private EvaluationValueResultMeasurement _status;

        public ResultField(
            EvaluationValueResultMeasurement status,
            float value,
            Type type,
            bool hasThermalGrowth = false
        )
        {
            _type = type;
            InitializeUI(status, value, hasThermalGrowth);
        }

        /// <summary>
        /// Adds the status class directly and then calls SetValue. SetStatus compares against the
        /// field's default _status, so on first use it may remove a class for that default value
        /// and add the given one again.
        /// </summary>
        private void InitializeUI(EvaluationValueResultMeasurement status, float value, bool hasThermalGrowth = false)
        {
            AddToClassList(USSField);
            AddToClassList(USSFieldBase);
            AddToClassList(GetClassStatus(status));
            // Both this and ApplyIconTypeClasses depend on _type, which the constructor sets
            // before calling InitializeUI.
            ApplyTypeSpecificClasses();

            // Икноки
            _backgroundIcon = new VisualElement();
            _backgroundIcon.AddToClassList(USSFieldBackgroundIcon);

            _leftIcon = new VisualElement();
            _leftIcon.AddToClassList(USSFieldIcon);

            _rightIcon = new VisualElement();
            _rightIcon.AddToClassList(USSFieldIcon);
            _rightIcon.AddToClassList("results-field__icon--right");

            // Специфичные после создания
            ApplyIconTypeClasses();

            _backgroundIcon.Add(_leftIcon);
            _backgroundIcon.Add(_rightIcon);

            // Задать прежде следующих вычислений методов
            var valueStr = Settings.Instance.PrintWithPrecision(value);
            text = valueStr;

            // _valueStr is still null here, so the early return in SetValue cannot fire and the
            // icon pose is always computed once.
            SetValue(status, value);

            // Creates _unitText, which ChangeType later rewrites. The unit element is added after
            // the text is set and before the icons.
            CreateUnitElement();

            if (hasThermalGrowth)
            {
                AddToClassList(USSThermalGrowthApplied);

                var thermalGrowthIconElm = new VisualElement();
                thermalGrowthIconElm.AddToClassList(USSFieldThermalGrowthIcon);

                Add(thermalGrowthIconElm);
            }

            // The background icon is added last, after the unit element and the optional growth
            // icon.
            Add(_backgroundIcon);
        }


        /// <summary>
        /// Places the unit label between two corner elements inside one container. It also marks
        /// this label with the with-unit class so the text can make room for it.
        /// </summary>
        private void CreateUnitElement()
        {
            // Единицы измерения
            _unit = new VisualElement();
            // The unit string is chosen by type: Offset gets the general units and all other types
            // get the fissure units for the configured unit type.
            _unitText = new Label(
                _type == Type.Offset
                    ? MeasurementSetup.Instance.FormatUnits()
                    : MeasurementSetup.Instance.FormatFissureUnits(Settings.Instance.UnitType)
            );
            _unit.AddToClassList(USSFieldUnitText);
            VisualElement leftCorner = new VisualElement();
            leftCorner.AddToClassList(USSFieldUnitTextLeftCorner);
            VisualElement rightCorner = new VisualElement();
            rightCorner.AddToClassList(USSFieldUnitTextRightCorner);

            _unit.Add(leftCorner);
            _unit.Add(_unitText);
            _unit.Add(rightCorner);
            Add(_unit);

            AddToClassList(USSFieldTextWithUnit);
        }


        public void ChangeType(Type newType)
        {
            // Classes and the unit text change only when the type really changes;
            // SetDisplacement then applies the offset or fissure pose for the new type.
            if (_type == newType)
                return;

            // Обновить что можно
            RemoveTypeSpecificClasses();
            RemoveIconTypeClasses();

            _type = newType;

            // Инициализировать заного что можно
            ApplyTypeSpecificClasses();
            ApplyIconTypeClasses();
            // Same unit choice as CreateUnitElement. It rewrites the existing label instead of
            // building a new one.
            _unitText.text = _type == Type.Offset
                ? MeasurementSetup.Instance.FormatUnits()
                : MeasurementSetup.Instance.FormatFissureUnits(Settings.Instance.UnitType);

            // Обновить смещение фона если есть
            SetDisplacement();
        }

        /// <summary>
        /// Only SpacerShaft gets the reverse class; ReverseSpacerShaft does not.
        /// </summary>
        private void ApplyTypeSpecificClasses()
        {
            if (_type == Type.SpacerShaft)
                AddToClassList(USSFieldReverse);
        }

        private void RemoveTypeSpecificClasses()
        {
            RemoveFromClassList(USSFieldReverse);
        }

        /// <summary>
        /// SpacerShaft marks the right icon and ReverseSpacerShaft marks the left one. Offset and
        /// Fissure mark neither.
        /// </summary>
        private void ApplyIconTypeClasses()
        {
            if (_type == Type.SpacerShaft)
                _rightIcon.AddToClassList("results-field__icon--spacer-shaft");

            if (_type == Type.ReverseSpacerShaft)
                _leftIcon.AddToClassList("results-field__icon--spacer-shaft");
        }

        /// <summary>
        /// Clears both icons whatever the old type was, so ChangeType can reapply the classes from
        /// a known state.
        /// </summary>
        private void RemoveIconTypeClasses()
        {
            _rightIcon.RemoveFromClassList("results-field__icon--spacer-shaft");
            _leftIcon.RemoveFromClassList("results-field__icon--spacer-shaft");
        }

        /// <summary>
        /// Inverts first, then formats with the precision from Settings. A change smaller than that
        /// precision with the same status is dropped here, so _value and the icon pose keep their
        /// previous values.
        /// </summary>
        public void SetValue(EvaluationValueResultMeasurement status, float value, bool inverted = false)
        {
            if (inverted)
                value *= -1;

            var valueStr = Settings.Instance.PrintWithPrecision(value);

            // An unchanged formatted value with an unchanged status changes nothing.
            if (_valueStr == valueStr && _status == status)
                return;

            text = valueStr;
            _valueStr = valueStr;
            _value = value;

            // Status is applied before SetDisplacement, which reads _status.
            SetStatus(status);
            SetDisplacement();
        }

        /// <summary>
        /// Swaps the old status class for the new one and records the status. An equal status
        /// leaves the classes unchanged.
        /// </summary>
        private void SetStatus(EvaluationValueResultMeasurement status)
        {
            if (_status == status)
                return;

            RemoveFromClassList(GetClassStatus(_status));
            AddToClassList(GetClassStatus(status));
            _status = status;
        }

        /// <summary>
        /// For Offset the icon shifts vertically by 3.5 px when Acceptable or 5.5 px when Bad, and
        /// it moves up when the value is positive. For example, 0.12 with Bad gives Translate(0,
        /// -5.5). Other types rotate the icon by -8° or -15° and shift it right by 2 or 3 px, with
        /// the rotation sign flipped for negative values. For example, -0.3 with Acceptable gives
        /// Rotate(8) and Translate(2, 0). Excellent and unknown statuses reset the pose to zero.
        /// </summary>
        private void SetDisplacement()
        {
            (Rotate, Translate) movement = _type == Type.Offset
                ? (
                    new Rotate(0),
                    _status switch
                    {
                        EvaluationValueResultMeasurement.Excellent => new Translate(0, 0),
                        EvaluationValueResultMeasurement.Acceptable => new Translate(0, 3.5f * (_value > 0 ? -1 : 1)),
                        EvaluationValueResultMeasurement.Bad => new Translate(0, 5.5f * (_value > 0 ? -1 : 1)),
                        _ => new Translate(0, 0),
                    }
                )
                : _status switch
                {
                    EvaluationValueResultMeasurement.Excellent => (new Rotate(0), new Translate(0, 0)),
                    EvaluationValueResultMeasurement.Acceptable => (
                        new Rotate(-8 * (_value < 0 ? -1 : 1)),
                        new Translate(2, 0)
                    ),
                    EvaluationValueResultMeasurement.Bad => (
                        new Rotate(-15 * (_value < 0 ? -1 : 1)),
                        new Translate(3, 0)
                    ),
                    _ => (new Rotate(0), new Translate(0, 0)),
                };

            // When both style values already match, nothing is assigned and the style stays
            // untouched.
            if (_rightIcon.style.rotate == movement.Item1 && _rightIcon.style.translate == movement.Item2)
                return;

            _rightIcon.style.rotate = movement.Item1;
            _rightIcon.style.translate = movement.Item2;
        }

        /// <summary>
        /// Maps a status to its USS class. Any unlisted value falls back to the excellent class.
        /// </summary>
        private string GetClassStatus(EvaluationValueResultMeasurement status)
        {
            return status switch
            {
                EvaluationValueResultMeasurement.Excellent => USSStatusExcellent,
                EvaluationValueResultMeasurement.Acceptable => USSStatusAcceptable,
                EvaluationValueResultMeasurement.Bad => USSStatusBad,
                _ => USSStatusExcellent
            };
        }
    }
}
