namespace APP.BasicAlignment.Screens.ShaftRunout
{
    using System;
    using System.Globalization;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// The shaft runout overlay: a main view with one value per position, placed over the stand's
    /// anchors, and the field view of the selected position. One of the two is shown at a time.
    /// </summary>
    public sealed class ShaftRunoutUI : VisualElement
    {
        private const string StyleResource = "ShaftRunoutUI";
        private const string EmptyValue = "---";

        private readonly VisualElement _main;
        private readonly Button[] _values = new Button[(int)ShaftRunoutField.Count];

        /// <summary>
        /// Raised with the position whose value was clicked in the main view.
        /// </summary>
        public event Action<ShaftRunoutField> FieldSelected;

        public ShaftRunoutFieldUI Field { get; }

        public ShaftRunoutUI()
        {
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSClasses.Root);
            pickingMode = PickingMode.Ignore;

            _main = new VisualElement { pickingMode = PickingMode.Ignore };
            _main.AddToClassList(USSClasses.Main);
            for (int i = 0; i < _values.Length; i++)
            {
                // Copied so each click handler reports its own position.
                var field = (ShaftRunoutField)i;
                var value = new Button(() => FieldSelected?.Invoke(field))
                {
                    name = field.ToString(),
                    text = EmptyValue
                };
                value.AddToClassList(USSClasses.Value);
                // Placed absolutely, at the anchor positions given later.
                value.style.position = Position.Absolute;
                _values[i] = value;
                _main.Add(value);
            }
            Add(_main);

            Field = new ShaftRunoutFieldUI();
            Add(Field);

            Hide();
        }

        /// <summary>
        /// With animate the main view carries the animated class, so the stylesheet fades it in.
        /// </summary>
        public void ShowMain(bool animate)
        {
            EnableInClassList(USSClasses.Animated, animate);
            Field.style.display = DisplayStyle.None;
            _main.style.display = DisplayStyle.Flex;
        }

        public void ShowField()
        {
            _main.style.display = DisplayStyle.None;
            Field.style.display = DisplayStyle.Flex;
        }

        public void Hide()
        {
            _main.style.display = DisplayStyle.None;
            Field.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// One entry per position; a position without a result shows the empty marker.
        /// </summary>
        public void SetValues(float?[] values)
        {
            for (int i = 0; i < _values.Length; i++)
            {
                _values[i].text = values[i].HasValue
                    ? values[i].Value.ToString("0.000", CultureInfo.InvariantCulture)
                    : EmptyValue;
            }
        }

        /// <summary>
        /// Positions are screen pixels with the origin at the bottom left, as the camera gives
        /// them, one per position; the element must be attached to a panel.
        /// </summary>
        public void SetAnchorScreenPositions(Vector2[] positions)
        {
            for (int i = 0; i < _values.Length; i++)
            {
                // Screen coordinates start at the bottom, panel coordinates at the top.
                Vector2 screenPosition = positions[i];
                screenPosition.y = Screen.height - screenPosition.y;
                Vector2 local = _main.WorldToLocal(RuntimePanelUtils.ScreenToPanel(panel, screenPosition));
                _values[i].style.left = local.x;
                _values[i].style.top = local.y;
            }
        }

        public static class USSClasses
        {
            public const string Root = "shaft-runout";
            public const string Animated = "shaft-runout--animated";
            public const string Main = "shaft-runout__main";
            public const string Value = "shaft-runout__value";
        }
    }
}
