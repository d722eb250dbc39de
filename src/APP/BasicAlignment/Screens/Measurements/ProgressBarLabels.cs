/*
 * Two numbered captions for a progress bar: 1 for quality and 2 for points, both upper-cased from
 * the current localized measurement texts. Each caption is a container holding a number label and
 * a text label, styled through the USS class names below.
 */
using Libraries;
using UnityEngine;
using UnityEngine.UIElements;
using Libraries.Internationalization;
using System;

namespace APP.BasicAlignment.Screens.Measurements
{
    public class ProgressBarLabels : VisualElement
    {
        const string USSRoot = "progress-bar-labels";
        const string USSLabel = "progress-bar-label";
        const string USSNumber = "progress-bar-label__number";
        const string USSText = "progress-bar-label__text";

        public ProgressBarLabels()
        {
            AddToClassList(USSRoot);

            Measurement measurement = I18n.Current.measurement;

            VisualElement quality = CreateLabel(1, measurement.measurementsTable.QualityLbl.ToUpper());
            // Only the points caption gets an element name, so it can be found by name query.
            VisualElement points = CreateLabel(2, measurement.Points.ToUpper(), "ProgressBarPoints");

            Add(quality);
            Add(points);
        }

        /// <summary>
        /// Builds a container with the number label followed by the text label; the name is set
        /// only when one is given.
        /// </summary>
        VisualElement CreateLabel(int n, string text, string name = null)
        {
            var root = new VisualElement();
            root.AddToClassList(USSLabel);
            if (!string.IsNullOrEmpty(name))
            {
                root.name = name;
            }

            var number = new Label(n.ToString());
            number.AddToClassList(USSNumber);
            root.Add(number);

            var labelText = new Label(text);
            labelText.AddToClassList(USSText);
            root.Add(labelText);

            return root;
        }
    }
}
