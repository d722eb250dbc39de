/*
 * Displays four alignment result values as two blocks, vertical then horizontal, each with a
 * header row of icon plus letter and a row of a left and a right value cell. The constructor
 * builds the whole element tree once and keeps references to the four value labels and four header
 * icons. The Values setter then only rewrites label text and evaluation classes, reading the
 * coupling type and number formatting from the settings model. The left column shows offsets for
 * Standard coupling and spacer-shaft fissures otherwise, while the right column always shows
 * fissures. Icon classes are swapped through ChangeCouplingType only when the coupling type
 * differs from the one last applied.
 */
using Libraries;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.Measurements
{
    [UxmlElement]
    public partial class ResultPreview : VisualElement
    {
        const string StyleResource = "ResultPreview";
        const string USSResultPreview = "result-preview";
        const string USSCEll = "cell";
        const string USSCellLeft = "cell--left";
        const string USSCellRight = "cell--right";
        const string USSHeader = "header";
        const string USSHeaderTitle = "header__title";
        const string USSHeaderIcon = "header__icon";
        const string USSOffsetIcon = "offset-icon";
        const string USSFissureIcon = "fissure-icon";
        const string USSSpacerShaftIcon = "spacer-shaft-icon";
        const string USSReverseSpacerShaftIcon = "reverse-spacer-shaft-icon";
        /// <summary>
        /// Evaluation class names are the evaluation enum member names, built at runtime with
        /// ToString, so the setter's AddToClassList(evaluation...ToString()) and ClearFieldClasses
        /// refer to the same three classes that the stylesheet can target.
        /// </summary>
        static string BAD_CLASS = Models.EvaluationValueResultMeasurement.Bad.ToString();
        static string ACCEPTABLE_CLASS = Models.EvaluationValueResultMeasurement.Acceptable.ToString();
        static string EXCELLENT_CLASS = Models.EvaluationValueResultMeasurement.Excellent.ToString();
        const string USSValues = "values";

        Label _verticalLeft;
        Label _verticalRight;
        Label _horizontalLeft;
        Label _horizontalRight;

        VisualElement _verticalLeftIcon;
        VisualElement _verticalRightIcon;
        VisualElement _horizontalLeftIcon;
        VisualElement _horizontalRightIcon;

        /// <summary>
        /// Last coupling type applied to the icons; it starts at the enum's default value, so the
        /// first change of icons happens only once settings hold a different type.
        /// </summary>
        Models.CouplingType _couplingType;

        /// <summary>
        /// Write-only; every assignment first strips the previous evaluation classes and then
        /// either blanks the cells or refills text, classes and, when needed, icons.
        /// </summary>
        public Models.ResultMeasurement Values
        {
            set
            {
                // Done before the empty check so a rating from an earlier result never stays on a
                // cell that now shows a dash.
                ClearFieldClasses(_verticalLeft);
                ClearFieldClasses(_verticalRight);
                ClearFieldClasses(_horizontalLeft);
                ClearFieldClasses(_horizontalRight);

                // Without a value each cell shows a dash with no evaluation class, and the icons
                // keep whatever coupling type was last applied.
                if (!value.HasValue)
                {
                    _verticalLeft.text = "—";
                    _verticalRight.text = "—";
                    _horizontalLeft.text = "—";
                    _horizontalRight.text = "—";
                    return;
                }

                // An evaluation already selected in the results model takes precedence; only when
                // it is null is one computed from this value.
                var evaluation = Models.ResultsMeasurement.Instance.EvaluationSelectedResult ?? 
                    Models.ResultsCalculationUtils.EvaluateResult(value);

                var couplingType = Models.Settings.Instance.CouplingType;
                string leftVertical, rightVertical, leftHorizontal, rightHorizontal;
                // Standard puts offsets in the left column; any other coupling type puts the
                // spacer-shaft fissure there, and the right column shows the plain fissure in both
                // cases.
                if (Models.Settings.Instance.CouplingType == Models.CouplingType.Standard)
                {
                    leftVertical = Models.Settings.Instance.PrintWithPrecision(value.VerticalOffset);
                    rightVertical = Models.Settings.Instance.PrintWithPrecision(value.VerticalFissure);
                    leftHorizontal = Models.Settings.Instance.PrintWithPrecision(value.HorizontalOffset);
                    rightHorizontal = Models.Settings.Instance.PrintWithPrecision(value.HorizontalFissure);

                    // Each cell gets the class named after its own evaluation, for example
                    // VerticalOffset rated Bad adds the class Bad.
                    _verticalLeft.AddToClassList(evaluation.VerticalOffset.ToString());
                    _verticalRight.AddToClassList(evaluation.VerticalFissure.ToString());
                    _horizontalLeft.AddToClassList(evaluation.HorizontalOffset.ToString());
                    _horizontalRight.AddToClassList(evaluation.HorizontalFissure.ToString());
                }
                else
                {
                    leftVertical = Models.Settings.Instance.PrintWithPrecision(value.VerticalFissureSpacerShaft);
                    rightVertical = Models.Settings.Instance.PrintWithPrecision(value.VerticalFissure);
                    leftHorizontal = Models.Settings.Instance.PrintWithPrecision(value.HorizontalFissureSpacerShaft);
                    rightHorizontal = Models.Settings.Instance.PrintWithPrecision(value.HorizontalFissure);

                    _verticalLeft.AddToClassList(evaluation.VerticalFissureSpacerShaft.ToString());
                    _verticalRight.AddToClassList(evaluation.VerticalFissure.ToString());
                    _horizontalLeft.AddToClassList(evaluation.HorizontalFissureSpacerShaft.ToString());
                    _horizontalRight.AddToClassList(evaluation.HorizontalFissure.ToString());
                }

                // Comparing with the stored type keeps icon classes from being removed and
                // re-added on every value update.
                if (_couplingType != couplingType)
                {
                    ChangeCouplingType(couplingType);
                }
                
                _verticalLeft.text = leftVertical;
                _verticalRight.text = rightVertical;
                _horizontalLeft.text = leftHorizontal;
                _horizontalRight.text = rightHorizontal;
            }
        }     

        //--------------------------------------------------------------------------------------------------------------

        public ResultPreview() : this(null)
        {
        }

        /// <summary>
        /// className adds an optional extra class to the root; styleRes is the Resources path of
        /// the stylesheet that is loaded and attached.
        /// </summary>
        public ResultPreview(string className = null, string styleRes = StyleResource)
        {
            usageHints = UsageHints.DynamicTransform;

            // Add styles
            styleSheets.Add(Resources.Load<StyleSheet>(styleRes));

            if (className != null)
            {
                AddToClassList(className);
            }

            //-----

            var preview = VisualElementTools.CreateElement(new VisualElement(), USSResultPreview);
            // Each block holds a header row followed by a values row, and the cells in both rows
            // carry the same left or right classes so headers line up with values.
            var values = VisualElementTools.CreateElement(new VisualElement(), USSValues);

            var title = VisualElementTools.CreateElement(new VisualElement(), USSHeader);

            preview.Add(title);
            preview.Add(values);

            // The second block is the horizontal one and is the last in the element, so its bottom
            // margin is set to zero inline.
            var preview2 = VisualElementTools.CreateElement(new VisualElement()
            {
                style = { marginBottom = 0}
            }, USSResultPreview);
            var values2 = VisualElementTools.CreateElement(new VisualElement(), USSValues);

            var title2 = VisualElementTools.CreateElement(new VisualElement(), USSHeader);

            preview2.Add(title2);
            preview2.Add(values2);

            // Cells show a hyphen placeholder until Values is assigned for the first time.
            _verticalLeft = VisualElementTools.CreateElement(new Label("-"), USSCEll, USSCellLeft);
            _verticalRight = VisualElementTools.CreateElement(new Label("-"), USSCEll, USSCellRight);

            _horizontalLeft = VisualElementTools.CreateElement(new Label("-"), USSCEll, USSCellLeft);
            _horizontalRight = VisualElementTools.CreateElement(new Label("-"), USSCEll, USSCellRight);

            values.Add(_verticalLeft);
            values.Add(_verticalRight);

            values2.Add(_horizontalLeft);
            values2.Add(_horizontalRight);

            var verticalLeftHeader = VisualElementTools.CreateElement(new VisualElement(), USSCEll, USSCellLeft);
            // Headers start with the Standard icons, offset on the left and fissure on the right;
            // ChangeCouplingType later swaps these classes.
            _verticalLeftIcon = VisualElementTools.CreateElement(new VisualElement(), USSHeaderIcon, USSOffsetIcon);
            var verticalLeftLabel = VisualElementTools.CreateElement(new Label("V"), USSHeaderTitle);

            verticalLeftHeader.Add(_verticalLeftIcon);
            verticalLeftHeader.Add(verticalLeftLabel);

            var verticalRightHeader = VisualElementTools.CreateElement(new VisualElement(), USSCEll, USSCellRight);
            _verticalRightIcon = VisualElementTools.CreateElement(new VisualElement(), USSHeaderIcon, USSFissureIcon);
            var verticalRightLabel = VisualElementTools.CreateElement(new Label("V"), USSHeaderTitle);

            verticalRightHeader.Add(_verticalRightIcon);
            verticalRightHeader.Add(verticalRightLabel);

            var horizontalLeftHeader = VisualElementTools.CreateElement(new VisualElement(), USSCEll, USSCellLeft);
            _horizontalLeftIcon = VisualElementTools.CreateElement(new VisualElement(), USSHeaderIcon, USSOffsetIcon);
            var horizontalLeftLabel = VisualElementTools.CreateElement(new Label("H"), USSHeaderTitle);

            horizontalLeftHeader.Add(_horizontalLeftIcon);
            horizontalLeftHeader.Add(horizontalLeftLabel);

            var horizontalRightHeader = VisualElementTools.CreateElement(new VisualElement(), USSCEll, USSCellRight);
            _horizontalRightIcon = VisualElementTools.CreateElement(new VisualElement(), USSHeaderIcon, USSFissureIcon);
            var horizontalRightLabel = VisualElementTools.CreateElement(new Label("H"), USSHeaderTitle);

            horizontalRightHeader.Add(_horizontalRightIcon);
            horizontalRightHeader.Add(horizontalRightLabel);

            title.Add(verticalLeftHeader);
            title.Add(verticalRightHeader);

            title2.Add(horizontalLeftHeader);
            title2.Add(horizontalRightHeader);

            Add(preview);
            Add(preview2);
        }

        /// <summary>
        /// Coupling types other than SpacerShaft and Standard still update the stored type but
        /// leave the icon classes as they were.
        /// </summary>
        void ChangeCouplingType(Models.CouplingType couplingType)
        {
            // Stored before the checks so an unhandled type is still recorded and the setter will
            // not call again for the same type.
            _couplingType = couplingType;
            
            // Each branch removes the other branch's class before adding its own, so switching
            // back and forth does not leave both icon classes on one element.
            if (couplingType == Models.CouplingType.SpacerShaft)
            {
                _verticalLeftIcon.RemoveFromClassList(USSOffsetIcon);
                _verticalLeftIcon.AddToClassList(USSSpacerShaftIcon);

                _horizontalLeftIcon.RemoveFromClassList(USSOffsetIcon);
                _horizontalLeftIcon.AddToClassList(USSSpacerShaftIcon);

                _verticalRightIcon.RemoveFromClassList(USSFissureIcon);
                _verticalRightIcon.AddToClassList(USSReverseSpacerShaftIcon);

                _horizontalRightIcon.RemoveFromClassList(USSFissureIcon);
                _horizontalRightIcon.AddToClassList(USSReverseSpacerShaftIcon);
            }
            else if (couplingType == Models.CouplingType.Standard)
            {
                _verticalLeftIcon.RemoveFromClassList(USSSpacerShaftIcon);
                _verticalLeftIcon.AddToClassList(USSOffsetIcon);

                _horizontalLeftIcon.RemoveFromClassList(USSSpacerShaftIcon);
                _horizontalLeftIcon.AddToClassList(USSOffsetIcon);

                _verticalRightIcon.RemoveFromClassList(USSReverseSpacerShaftIcon);
                _verticalRightIcon.AddToClassList(USSFissureIcon);

                _horizontalRightIcon.RemoveFromClassList(USSReverseSpacerShaftIcon);
                _horizontalRightIcon.AddToClassList(USSFissureIcon);
            }
        }

        /// <summary>
        /// Strips all three evaluation classes whichever one was applied, letting the setter start
        /// each update from a neutral cell.
        /// </summary>
        static void ClearFieldClasses(Label field)
        {
            field.RemoveFromClassList(BAD_CLASS);
            field.RemoveFromClassList(ACCEPTABLE_CLASS);
            field.RemoveFromClassList(EXCELLENT_CLASS);
        }
    }
}
