/*
 * Draws a measuring stand as two machine pictures: the reference stand S on the left and the stand
 * M, which is moved to correct it, on the right. An intermediate spacer shaft is placed between
 * them when the coupling setting asks for one. The constructor sizes each picture to fit, can add
 * a colored evaluation line, sets the pivot points and installs a transition on rotate and
 * translate. The Apply* methods then schedule new rotate and translate values that the transition
 * animates. UpdateEvaluationLinesColor recolors whichever lines exist.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Models;

namespace Views.MeasuringStandView.UI
{
    [UxmlElement]
    public partial class MeasuringStandDisplacementUI : VisualElement
    {
        private const string StyleResource = "MeasuringStandDisplacementUI";

        private VisualElement _standS;
        private VisualElement _standM;
        private VisualElement _spacerShaft;
        private VisualElement _lineS;
        private VisualElement _lineM;

        /// <summary>
        /// Shared by every animated element: a 1 s transition on rotate and translate that starts
        /// after a 0.8 s delay.
        /// </summary>
        private (List<TimeValue> duration, List<TimeValue> delay, List<StylePropertyName> properties)
            _transitionDisplacement = (
                duration: new List<TimeValue> { new(1f) },
                delay: new List<TimeValue> { new(0.8f) },
                properties: new List<StylePropertyName>
                {
                    new("rotate"),
                    new("translate")
                }
            );

        public VisualElement StandS => _standS;
        public VisualElement StandM => _standM;
        public VisualElement SpacerShaft => _spacerShaft;


        /// <summary>
        /// Parameterless constructor needed by UxmlElement; it passes null sprites, which
        /// CreatePictureCorrection treats as an empty picture.
        /// </summary>
        public MeasuringStandDisplacementUI() : this(null, null, 0, 0, 0, false, EvaluationValueResultMeasurement.Excellent)
        {
        }

        public MeasuringStandDisplacementUI(Sprite leftPicture, Sprite rightPicture, float maxWidth, float maxHeight,
            float anchorAxis, bool isVertical, EvaluationValueResultMeasurement evaluation, bool disableLines = false)
        {
            // The style sheet is loaded from Resources by name and added to this element before
            // the children are built.
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSClasses.Container);

            var (leftContainer, leftLine) = CreatePictureCorrection(leftPicture, maxWidth, maxHeight, anchorAxis,
                isVertical, evaluation, disableLines);
            // Moves the left picture's pivot to its right edge while keeping the vertical origin
            // from CreatePictureCorrection. Each stand therefore pivots on the side that faces the
            // coupling.
            leftContainer.style.transformOrigin =
                new StyleTransformOrigin(new TransformOrigin(new Length(100f, LengthUnit.Percent),
                    leftContainer.style.transformOrigin.value.y));
            var (rightContainer, rightLine) = CreatePictureCorrection(rightPicture, maxWidth, maxHeight, anchorAxis,
                isVertical, evaluation, disableLines);

            Add(leftContainer);

            // The null-conditional means a missing Settings instance skips the shaft. The shaft is
            // only built when the coupling type is SpacerShaft.
            if (Settings.Instance?.CouplingType == CouplingType.SpacerShaft)
            {
                // The sprite is picked by orientation, and the shaft takes its height from the
                // right picture so both line up.
                _spacerShaft = CreateSpacerShaft(
                    isVertical
                        ? MeasuringStandView.Instance.VerticalSpacerShaftSprite
                        : MeasuringStandView.Instance.HorizontalSpacerShaftSprite,
                    rightContainer.style.height,
                    isVertical);

                // The add order (left, shaft, right) sets the left-to-right layout.
                Add(_spacerShaft);
            }

            Add(rightContainer);

            ApplyTransitionDisplacement(rightContainer);
            ApplyTransitionDisplacement(leftContainer);

            // _spacerShaft stays null without a spacer-shaft coupling, and
            // ApplyDisplacementToSpacerShaft then does nothing.
            if (_spacerShaft != null)
                ApplyTransitionDisplacement(_spacerShaft);

            _standS = leftContainer;
            _standM = rightContainer;
            _lineS = leftLine;
            _lineM = rightLine;
        }

        private static class USSClasses
        {
            public const string Container = "measuring-stand-displacement";
            public const string Picture = "measuring-stand-displacement__picture";
            public const string Line = "measuring-stand-displacement__line";
        }

        /// <summary>
        /// Fits the sprite inside maxWidth × maxHeight while keeping its aspect ratio. For example,
        /// with a 400×100 texture and limits 200×100, the ratio is 4 and the width would be 400, so
        /// it is clamped to 200 and the height becomes 50. A null sprite uses a ratio of 1 and an
        /// empty image. The container's default pivot is the left edge at mid-height.
        /// </summary>
        private (VisualElement container, VisualElement line) CreatePictureCorrection(Sprite sprite, float maxWidth,
            float maxHeight, float anchorAxis, bool isVertical,
            EvaluationValueResultMeasurement evaluation, bool disableLine = false)
        {
            var verticalImageContainer = new VisualElement();
            verticalImageContainer.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(new Length(0f), new Length(50f, LengthUnit.Percent))
            );
            verticalImageContainer.AddToClassList(USSClasses.Picture);

            float aspectRatio = sprite != null ? (float)sprite.texture.width / sprite.texture.height : 1f;

            float outputHeight = maxHeight;
            float outputWidth = outputHeight * aspectRatio;

            if (outputWidth > maxWidth)
            {
                outputWidth = maxWidth;
                outputHeight = outputWidth / aspectRatio;
            }

            var image = new Image
            {
                image = sprite != null ? sprite.texture : null,
                style =
                {
                    width = outputWidth,
                    height = outputHeight
                }
            };

            verticalImageContainer.style.width = outputWidth;
            verticalImageContainer.style.height = outputHeight;
            verticalImageContainer.Add(image);

            // With lines disabled the returned line is null, which UpdateEvaluationLinesColor
            // checks for.
            if (disableLine)
                return (verticalImageContainer, null);

            var line = new VisualElement();
            line.style.backgroundColor = GetEvaluationColor(evaluation);
            line.AddToClassList(USSClasses.Line);
            verticalImageContainer.Add(line);

            // A nonzero anchorAxis places the line that many percent from the top and moves the
            // image pivot to the same height. Otherwise a vertical stand puts the line at 47%, and
            // a horizontal stand keeps the stylesheet position.
            if (anchorAxis != 0)
            {
                var topLength = new Length(anchorAxis, LengthUnit.Percent);
                line.style.top = topLength;
                image.style.transformOrigin =
                    new StyleTransformOrigin(new TransformOrigin(new Length(0f), topLength));
            }
            else if (isVertical)
            {
                line.style.top = new Length(47f, LengthUnit.Percent);
            }

            return (verticalImageContainer, line);
        }


        /// <summary>
        /// Sizes the shaft from the given height and the sprite's aspect ratio, reading the
        /// height's numeric value directly. The pivot is the left edge at 50% height for vertical
        /// stands and 60% for horizontal ones. A sprite is required here because its texture is
        /// read without a null check.
        /// </summary>
        private VisualElement CreateSpacerShaft(Sprite sprite, StyleLength height, bool isVertical)
        {
            var spacerShaft = new Image
            {
                image = sprite.texture,
                style =
                {
                    height = height,
                    width = ((float)sprite.texture.width / sprite.texture.height) * height.value.value,
                    transformOrigin = new StyleTransformOrigin(
                        new TransformOrigin(new Length(0f), new Length(isVertical ? 50 : 60, LengthUnit.Percent))
                    )
                }
            };

            return spacerShaft;
        }

        private void ApplyTransitionDisplacement(VisualElement elm)
        {
            elm.style.transitionDuration = _transitionDisplacement.duration;
            elm.style.transitionDelay = _transitionDisplacement.delay;
            elm.style.transitionProperty = _transitionDisplacement.properties;
        }

        private static readonly (Color bad, Color acceptable, Color excellent) EVALUATION_COLORS = (
            bad: new Color(0.949f, 0.176f, 0.176f, 1.0f),
            acceptable: new Color(0.949f, 0.549f, 0.263f, 1.0f),
            excellent: new Color(0f, 0.427f, 0.333f)
        );

        /// <summary>
        /// Maps an evaluation to its line color. Any unlisted value falls back to white.
        /// </summary>
        private static Color GetEvaluationColor(EvaluationValueResultMeasurement evaluation)
        {
            return evaluation switch
            {
                EvaluationValueResultMeasurement.Bad => EVALUATION_COLORS.bad,
                EvaluationValueResultMeasurement.Acceptable => EVALUATION_COLORS.acceptable,
                EvaluationValueResultMeasurement.Excellent => EVALUATION_COLORS.excellent,
                _ => Color.white,
            };
        }


        /// <summary>
        /// Either line may be null when lines were disabled, so each one is checked on its own.
        /// </summary>
        public void UpdateEvaluationLinesColor(EvaluationValueResultMeasurement evaluation)
        {
            var color = GetEvaluationColor(evaluation);

            if (_lineM != null)
                _lineM.style.backgroundColor = color;

            if (_lineS != null)
                _lineS.style.backgroundColor = color;
        }

        /// <summary>
        /// Основной метод центровки - машина, которая будет центроваться 
        /// </summary>
        public void ApplyDisplacement(float fissureFactor, float? offsetFactor, bool angleCompensation = false,
            bool isVertical = false, bool isSpacerShaft = false, float limitDistanceOffset = 7f,
            float limitAngleFissure = 5f)
        {
            // The style change is deferred by 50 ms through the element's scheduler, so it is
            // applied as a change that the installed transition can animate. When offsetFactor is
            // null only the rotation changes and the previous translate stays in place.
            if (_standM == null) return;

            schedule.Execute(() =>
            {
                _standM.style.rotate = new StyleRotate(new Rotate(CalculateRotation(fissureFactor, limitAngleFissure)));

                if (offsetFactor.HasValue)
                {
                    var dynamicOffsetA = angleCompensation
                        ? CalculateAngleCompensation(isVertical, fissureFactor, isSpacerShaft, limitDistanceOffset)
                        : 0;
                    // The horizontal shift is the angle compensation, or 0 without it. The
                    // vertical shift is the negated offsetFactor times the limit, in percent. For
                    // example, 0.5 with limit 7 gives -3.5%.
                    _standM.style.translate = new StyleTranslate(new Translate(
                        dynamicOffsetA,
                        new Length(offsetFactor.Value * limitDistanceOffset * -1 /* compensation */,
                            LengthUnit.Percent)
                    ));
                }
            }).StartingIn(50);
        }


        /// <summary>
        /// Дополнительный метод центровки - машина, которая будет выступать эталоном
        /// </summary>
        public void ApplyDisplacementToStandS(float fissureFactor, float? offsetFactor, float limitDistanceOffset = 7f,
            float limitAngleFissure = 5f)
        {
            // Same scheduling and formulas as ApplyDisplacement, but with no horizontal
            // compensation; the reference stand is only rotated and shifted vertically.
            if (_standS == null) return;

            schedule.Execute(() =>
            {
                _standS.style.rotate = new StyleRotate(new Rotate(CalculateRotation(fissureFactor, limitAngleFissure)));
                if (offsetFactor.HasValue)
                    _standS.style.translate = new StyleTranslate(new Translate(
                        0,
                        new Length(offsetFactor.Value * limitDistanceOffset * -1 /* compensation */,
                            LengthUnit.Percent)
                    ));
            }).StartingIn(50);
        }

        /// <summary>
        /// Дополнительный метод центровки - искусственная муфта
        /// </summary>
        public void ApplyDisplacementToSpacerShaft(float fissureFactor, float? offsetFactor, float limitDistanceOffset = 7f,
            float limitAngleFissure = 5f)
        {
            // Returns immediately when no spacer shaft was created.
            if (_spacerShaft == null) return;

            schedule.Execute(() =>
            {
                _spacerShaft.style.rotate =
                    new StyleRotate(new Rotate(CalculateRotation(fissureFactor, limitAngleFissure)));
                if (offsetFactor.HasValue)
                    _spacerShaft.style.translate = new StyleTranslate(new Translate(
                        0,
                        new Length(offsetFactor.Value * limitDistanceOffset * -1 /* compensation */,
                            LengthUnit.Percent)
                    ));
            }).StartingIn(50);
        }

        /// <summary>
        /// Shifts the stand sideways only when a vertical stand has a positive fissure or a
        /// horizontal stand has a negative one. The amount is |fissure| × limit / 2. For example,
        /// -0.4 on a horizontal stand with limit 7 gives 1.4. Vertical stands without a spacer
        /// shaft get one more unit added.
        /// </summary>
        private float CalculateAngleCompensation(bool isVertical, float fissureFactor, bool isSpacerShaft,
            float limitDistanceOffset)
        {
            var a = isVertical && fissureFactor > 0 || !isVertical && fissureFactor < 0
                ? MathF.Abs(fissureFactor) * (limitDistanceOffset / 2)
                : 0;

            if (isVertical && !isSpacerShaft)
                a += 1f;

            return a;
        }

        /// <summary>
        /// Maps the fissure factor to degrees with its sign reversed, and uses a smaller limit for
        /// negative factors. For example, with limit 5, a factor of 0.6 gives -3° and -0.6 gives
        /// 2.25°.
        /// </summary>
        private float CalculateRotation(float fissureFactor, float limitAngleFissure)
        {
            //0.75f since image.height < image.width 
            return fissureFactor * (fissureFactor < 0 ? limitAngleFissure * 0.75f : limitAngleFissure) * -1;
        }
    }
}
