/*
 * Shows one axis of an alignment result as two stacked ResultFields, optionally under a header
 * made of an icon and a title. The coupling type decides which two field types are shown, through
 * GetFieldTypes, and the axis decides the title text and the icon. ChangeAxis and
 * ChangeCouplingType update an existing element in place instead of rebuilding it.
 */
using System;
using Libraries;
using Libraries.UIToolkit;
using Models;
using UnityEngine;
using UnityEngine.UIElements;

namespace Screens.Results.UI
{
    public class ResultValues : VisualElement
    {
        public Label Title { get; private set; }
        /// <summary>
        /// With disableHeader true, Title and Icon stay null and ChangeAxis later does nothing.
        /// </summary>
        public ResultValues(float topValue, Models.EvaluationValueResultMeasurement topStatus,
            float bottomValue, Models.EvaluationValueResultMeasurement bottomStatus, bool iconMobileDisabled = true, CouplingType type = CouplingType.SpacerShaft
            , Axis axis = Axis.Vertical, bool hasThermalGrowth = false, bool disableHeader = false)
        {
            AddToClassList(USSResultValues);
            if (!disableHeader)
            {
                var top = new VisualElement();
                top.AddToClassList(USSTop);
                // The icon is built unless the layout is mobile and iconMobileDisabled is true;
                // with the default true, mobile shows no icon.
                if (!ResponsiveBreakpoints.Instance.IsMobile || !iconMobileDisabled)
                {
                    Icon = new Image();
                    Icon.tintColor = new Color(0.85f, 0.85f, 0.85f, 1);
                    Icon.style.width = 40;
                    Icon.style.height = 40;
                    Icon.style.flexShrink = 0;
                    top.Add(Icon);
                }


                Title = new Label();
                Title.AddToClassList(USSTitle);
                top.Add(Title);

                Add(top);
            }

            // Called after Title exists, so the header text and icon are set from the initial
            // axis.
            ChangeAxis(axis);
            var (topType, bottomType) = GetFieldTypes(type);
            FieldTop = new ResultField(topStatus, topValue, topType, hasThermalGrowth);
            FieldBottom = new ResultField(bottomStatus, bottomValue, bottomType, hasThermalGrowth);
            // Fixed 44-pixel gap between the two fields.
            FieldBottom.style.marginTop = 44;
            Add(FieldTop);
            Add(FieldBottom);
        }

        public void ChangeAxis(Axis axis)
        {
            // Without a header there is nothing to relabel.
            if (Title == null)
                return;

            Title.text = axis == Axis.Horizontal
                ? I18n.Current.result.HorizontalLbl
                : I18n.Current.result.VerticalLbl;

            if (Icon != null)
            {
                // The texture is loaded from Resources by name on every call.
                Icon.image = axis == Axis.Horizontal
                    ? Resources.Load<Texture2D>("change-position-horizontal")
                    : Resources.Load<Texture2D>("change-position-vertical");
            }
        }

        public void ChangeCouplingType(CouplingType newType)
        {
            var (fieldTypeTop, fieldTypeBottom) = GetFieldTypes(newType);
            FieldTop?.ChangeType(fieldTypeTop);
            FieldBottom?.ChangeType(fieldTypeBottom);
        }

        public ResultField FieldTop { get; set; }
        public ResultField FieldBottom { get; private set; }
        public Image Icon { get; private set; }
        

        /// <summary>
        /// Standard gives Offset over Fissure and SpacerShaft gives SpacerShaft over
        /// ReverseSpacerShaft; any other value falls back to the Standard pair.
        /// </summary>
        private (ResultField.Type fieldTypeTop, ResultField.Type fieldTypeBottom) GetFieldTypes(CouplingType type)
        {
            switch (type)
            {
                case CouplingType.Standard: return (ResultField.Type.Offset, ResultField.Type.Fissure);
                case CouplingType.SpacerShaft: return (ResultField.Type.SpacerShaft, ResultField.Type.ReverseSpacerShaft);
            }
            return (ResultField.Type.Offset, ResultField.Type.Fissure);
        }

        public enum Axis {
            Horizontal,
            Vertical,
        }

        private const string USSResultValues = "result-values";
        private const string USSTop = "result-values__top";
        private const string USSTitle = "result-values__title";
    }
}
