/*
 * Provides a UI Toolkit segmented selector that builds one clickable option per string entry,
 * either as a background image loaded from Resources or as a text label, and tracks the selected
 * index. The constructor does the first build, so UXML attribute setters that arrive later trigger
 * full rebuilds through RebuildOptions. A click stores the index, raises the OnSwitchValue
 * callback and then moves the "active" class and the track; SetValue and Value only update visuals
 * and never raise the callback. The track copies the active option's resolved size and is
 * re-synced immediately, on the next scheduler tick and on every geometry change of the active
 * option.
 */
using System;
using Unity.Properties;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
    [UxmlElement]
    public partial class SwitchItems : VisualElement
    {
        /// <summary>
        /// Icons loads each entry as a Texture2D path from Resources; any other value shows the
        /// entry as Label text.
        /// </summary>
        public enum Type
        {
            Icons,
            Text
        }

        private const string StyleResource = "SwitchItems";
        private const string USSSwitchItems = "switch-items";
        private const string USSOption = "switch-items__option";
        private const string USSOptionActive = "active";
        private const string USSTrack = "switch-items__track";
        private const char IconOptionsSeparator = ',';

        private VisualElement _track;
        private VisualElement[] _listOptions;
        private VisualElement _activeOption;
        /// <summary>
        /// Selected index; before any options exist it can hold an unclamped value, which is
        /// clamped when options are rebuilt.
        /// </summary>
        private uint _value;

        private string[] _iconOptions = Array.Empty<string>();
        private string _iconOptionsCsv;
        private Type _type;
        /// <summary>
        /// Set at the end of RebuildOptions; since the constructor always rebuilds, it is true for
        /// every constructed instance, and setters use it to decide whether to rebuild.
        /// </summary>
        private bool _isBuilt;

        public event Action<uint> OnSwitchValue
        {
            add => _onSwitchValue += value;
            remove => _onSwitchValue -= value;
        }

        /// <summary>
        /// Starts as a no-op; the constructor replaces it with the passed callback, or a no-op when
        /// that callback is null.
        /// </summary>
        private event Action<uint> _onSwitchValue = _ => { };

        [UxmlAttribute("icon-options"), CreateProperty]
        public string IconOptions
        {
            get => _iconOptionsCsv;
            set
            {
                // Null is treated as empty so the comparison and the parse below both work on a
                // string.
                if (value is null)
                    value = string.Empty;

                // An identical string skips re-parsing and rebuilding.
                if (_iconOptionsCsv == value)
                    return;

                _iconOptionsCsv = value;
                // For example "a, b,c" becomes ["a","b","c"].
                _iconOptions = ParseIconOptions(value);

                if (_isBuilt)
                    RebuildOptions();
            }
        }

        [UxmlAttribute("type")]
        public Type SwitchType
        {
            get => _type;
            set
            {
                if (_type == value)
                    return;

                _type = value;

                if (_isBuilt)
                    RebuildOptions();
            }
        }

        [UxmlAttribute("value")]
        public uint Value
        {
            get => _value;
            // Goes through SetValue, so assigning Value never raises OnSwitchValue.
            set => SetValue(value);
        }

        // Construtor UXML
        public SwitchItems()
            : this(new[] { "" }, value => Debug.Log("Switch value changed to: " + value), 0, default) { }

        // Construtor programático
        public SwitchItems(
            string[] iconOptions,
            Action<uint> onSwitchValue,
            uint initialValue = 0,
            string className = null,
            Type type = Type.Icons,
            string style = StyleResource
        )
        {
            _onSwitchValue = onSwitchValue ?? (_ => { });
            _type = type;
            _value = initialValue;
            _iconOptions = iconOptions ?? Array.Empty<string>();
            // Keeps the CSV in step with the array; the parameterless constructor's single empty
            // entry gives an empty CSV while still producing one option.
            _iconOptionsCsv = string.Join(IconOptionsSeparator, _iconOptions);

            // Loads the stylesheet by resource name, "SwitchItems" unless another name is passed.
            styleSheets.Add(Resources.Load<StyleSheet>(style));
            AddToClassList(USSSwitchItems);

            if (!string.IsNullOrEmpty(className))
                AddToClassList(className);

            // First build; after this, IconOptions and SwitchType changes rebuild immediately.
            RebuildOptions();
        }

        public void SetValue(uint newValue)
        {
            // With no options there is nothing to clamp against, so the raw value is kept for the
            // next rebuild.
            if (_listOptions == null || _listOptions.Length == 0)
            {
                _value = newValue;
                return;
            }

            // For example, with 3 options SetValue(7) becomes 2.
            var clamped = ClampValue(newValue);

            if (_value == clamped)
                return;

            _value = clamped;
            UpdateActiveOption(clamped);
        }

        private void UpdateActiveOption(uint newValue)
        {
            if (_listOptions == null || _listOptions.Length == 0)
                return;

            var clamped = ClampValue(newValue);

            // Detaches the previous active option's class and geometry listener so only one option
            // drives the track.
            if (_activeOption != null)
            {
                _activeOption.RemoveFromClassList(USSOptionActive);
                _activeOption.UnregisterCallback<GeometryChangedEvent>(OnActiveOptionGeometryChanged);
            }

            // Index is clamped, so it is always within the array.
            _activeOption = _listOptions[clamped];
            _activeOption.AddToClassList(USSOptionActive);
            _activeOption.RegisterCallback<GeometryChangedEvent>(OnActiveOptionGeometryChanged);

            _value = clamped;

            // Resolved sizes can still be zero before layout; the sync skips zero sizes, and the
            // scheduled call retries once layout may have run.
            SyncTrackToActiveOption();
            schedule.Execute(SyncTrackToActiveOption);
        }

        /// <summary>
        /// Recria o layout do componente com base em:
        /// - uma quantidade de elemento de indexação (iconOptions)
        /// - o tipo do elemento indexado (Icone ou Texto)
        /// </summary>
        private void RebuildOptions()
        {
            // Unregisters before Clear so the discarded active element stops calling back into the
            // track sync.
            if (_activeOption != null)
                _activeOption.UnregisterCallback<GeometryChangedEvent>(OnActiveOptionGeometryChanged);

            // Removes every child, including the previous track, so a fresh track is created
            // below.
            Clear();

            _track = VisualElementTools.CreateElement(new VisualElement(), USSTrack);
            // The track ignores picking so clicks reach the options.
            _track.pickingMode = PickingMode.Ignore;
            Add(_track);

            _listOptions = new VisualElement[_iconOptions.Length];

            for (var i = 0; i < _iconOptions.Length; i++)
            {
                // Copies the loop counter because a for-loop variable is shared across iterations;
                // capturing i would give every handler the final count.
                var index = (uint)i;

                var item = SwitchType switch
                {
                    Type.Icons => VisualElementTools.CreateElement(
                        new VisualElement { style = { backgroundImage = Resources.Load<Texture2D>(_iconOptions[i]) } },
                        USSOption),

                    _ => VisualElementTools.CreateElement(new Label(_iconOptions[i]), USSOption),
                };

                // Clicking the already-selected option does nothing; otherwise the callback runs
                // before the visuals move to the new option.
                item.RegisterCallback<ClickEvent>(e =>
                {
                    if (_value == index)
                        return;

                    _value = index;
                    _onSwitchValue(index);
                    UpdateActiveOption(index);
                });

                _listOptions[i] = item;
                Add(item);
            }

            // Set even when there are zero options, so later setters still rebuild.
            _isBuilt = true;

            // With no options the track is hidden and no option is active; the old active listener
            // was already removed.
            if (_listOptions.Length == 0)
            {
                _activeOption = null;
                _track.style.display = DisplayStyle.None;
                return;
            }

            _track.style.display = DisplayStyle.Flex;
            // Reapplies the stored index against the new count, e.g. _value 4 with 2 options
            // becomes 1.
            UpdateActiveOption(_value);
        }

        private void OnActiveOptionGeometryChanged(GeometryChangedEvent evt)
        {
            SyncTrackToActiveOption();
        }

        /// <summary>
        /// The translate percentage is relative to the track's own width, so index 2 shifts the
        /// track by 200% of its width.
        /// </summary>
        private void SyncTrackToActiveOption()
        {
            if (_track == null || _activeOption == null)
                return;

            // Only positive sizes are copied, so an unresolved layout keeps the previous size.
            var resolvedWidth = _activeOption.resolvedStyle.width;
            if (resolvedWidth > 0f)
                _track.style.width = resolvedWidth;

            var resolvedHeight = _activeOption.resolvedStyle.height;
            if (resolvedHeight > 0f)
                _track.style.height = resolvedHeight;

            // keep visual position aligned with flexible option widths
            _track.style.translate = new Translate(
                new Length(_value * 100f, LengthUnit.Percent),
                new Length(0f)
            );
        }

        /// <summary>
        /// Splits on commas keeping empty entries and trims each, e.g. "a,,b " gives ["a","","b"];
        /// null or whitespace-only input gives no entries.
        /// </summary>
        private static string[] ParseIconOptions(string iconOptionsCsv)
        {
            if (string.IsNullOrWhiteSpace(iconOptionsCsv))
                return Array.Empty<string>();

            var value = iconOptionsCsv.Split(IconOptionsSeparator, StringSplitOptions.None);

            for (var i = 0; i < value.Length; i++)
            {
                value[i] = value[i].Trim();
            }

            return value;
        }

        /// <summary>
        /// Caps the index at the last option; returns 0 when there are no options.
        /// </summary>
        private uint ClampValue(uint value)
        {
            if (_listOptions == null || _listOptions.Length == 0)
                return 0;

            var maxIndex = (uint)(_listOptions.Length - 1);
            return value <= maxIndex ? value : maxIndex;
        }
    }
}
