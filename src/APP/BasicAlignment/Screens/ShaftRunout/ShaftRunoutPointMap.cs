namespace APP.BasicAlignment.Screens.ShaftRunout
{
    using System;
    using UnityEngine.UIElements;

    /// <summary>
    /// One point per runout position; a click reports the point's index, and the state marks the
    /// selected point and the measured ones.
    /// </summary>
    public sealed class ShaftRunoutPointMap : VisualElement
    {
        private readonly Button[] _points = new Button[(int)ShaftRunoutField.Count];

        public event Action<int> PointSelected;

        public ShaftRunoutPointMap()
        {
            AddToClassList(USSClasses.Root);

            for (int i = 0; i < _points.Length; i++)
            {
                // Copied so each click handler reports its own index.
                int index = i;
                var point = new Button(() => PointSelected?.Invoke(index))
                {
                    name = ((ShaftRunoutField)i).ToString()
                };
                point.AddToClassList(USSClasses.Point);
                _points[i] = point;
                Add(point);
            }
        }

        public void SetState(int selected, bool[] measured)
        {
            for (int i = 0; i < _points.Length; i++)
            {
                _points[i].EnableInClassList(USSClasses.PointSelected, i == selected);
                _points[i].EnableInClassList(USSClasses.PointMeasured, measured[i]);
            }
        }

        public static class USSClasses
        {
            public const string Root = "shaft-runout-point-map";
            public const string Point = "shaft-runout-point-map__point";
            public const string PointSelected = "shaft-runout-point-map__point--selected";
            public const string PointMeasured = "shaft-runout-point-map__point--measured";
        }
    }
}
