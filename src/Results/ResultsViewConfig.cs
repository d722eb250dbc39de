/*
 * Asset, created from the editor's ScriptableObjects menu, that holds the colour and icon for each
 * of the three evaluation grades of a result; GetColor picks the colour by grade and throws for
 * any grade other than Excellent, Acceptable or Bad.
 */
using System;
using UnityEngine;

namespace Results
{
    [CreateAssetMenu(fileName = "ResultsViewConfig", menuName = "ScriptableObjects/Results/ResultsViewConfig", order = 1)]
    public class ResultsViewConfig : ScriptableObject
    {
        public Color GetColor(Models.EvaluationValueResultMeasurement evaluation) => evaluation switch
        {
            Models.EvaluationValueResultMeasurement.Excellent => excellentColor,
            Models.EvaluationValueResultMeasurement.Acceptable => acceptableColor,
            Models.EvaluationValueResultMeasurement.Bad => badColor,
            _ => throw new ArgumentOutOfRangeException(nameof(evaluation), evaluation, null)
        };

        public Color badColor;
        public Color acceptableColor;
        public Color excellentColor;
        public Sprite excellentIcon;
        public Sprite acceptableIcon;
        public Sprite badIcon;
    }
}
