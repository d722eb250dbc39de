// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): UIDocument, panels and focus. A
// UIDocument, while enabled, puts a root built from its UXML (visualTreeAsset) into the panel of
// its PanelSettings (documents with the same settings share a panel, ordered by sortingOrder).
// Elements under a panel's visualTree have that panel; the panel keeps which element has focus.
// Panel space equals screen space (scale 1).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        float scaledPixelsPerPoint { get; }
        VisualElement Pick(Vector2 point);
    }

    public class PanelSettings : ScriptableObject
    {
    }

    internal sealed class Panel : IPanel
    {
        private static readonly Dictionary<PanelSettings, Panel> BySettings = new Dictionary<PanelSettings, Panel>();
        private static Panel _noSettings;
        private readonly Dictionary<VisualElement, float> _documentOrder = new Dictionary<VisualElement, float>();

        private Panel()
        {
            visualTree = new VisualElement { name = "rootVisualContainer", pickingMode = PickingMode.Ignore };
            visualTree.SetPanel(this);
        }

        public VisualElement visualTree { get; }
        public VisualElement focusedElement { get; private set; }
        public float scaledPixelsPerPoint => 1f;

        public static Panel For(PanelSettings settings)
        {
            if (settings == null) return _noSettings ??= new Panel();
            if (!BySettings.TryGetValue(settings, out var panel)) BySettings[settings] = panel = new Panel();
            return panel;
        }

        /// <summary>Puts a document root among the others: a higher sorting order goes later (on top).</summary>
        public void AddDocumentRoot(VisualElement root, float sortingOrder)
        {
            _documentOrder[root] = sortingOrder;
            var index = visualTree.hierarchy.childCount;
            for (var i = 0; i < visualTree.hierarchy.childCount; i++)
            {
                if (_documentOrder.TryGetValue(visualTree.hierarchy[i], out var order) && order > sortingOrder)
                {
                    index = i;
                    break;
                }
            }
            visualTree.hierarchy.Insert(index, root);
        }

        public void RemoveDocumentRoot(VisualElement root)
        {
            _documentOrder.Remove(root);
            root.RemoveFromHierarchy();
        }

        /// <summary>Moves focus, sending FocusOutEvent to the element losing it and FocusInEvent to the one gaining it.</summary>
        public void SwitchFocus(VisualElement element)
        {
            var previous = focusedElement;
            if (previous == element) return;
            focusedElement = element;
            if (previous != null)
            {
                using var outEvt = FocusOutEvent.GetPooled();
                previous.SendEvent(outEvt);
            }
            if (element != null)
            {
                using var inEvt = FocusInEvent.GetPooled();
                element.SendEvent(inEvt);
            }
        }

        /// <summary>The topmost displayed, visible element with picking on whose world rect holds the point.</summary>
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        private static VisualElement Pick(VisualElement element, Vector2 point)
        {
            if (element.resolvedStyle.display == DisplayStyle.None) return null;
            for (var i = element.hierarchy.childCount - 1; i >= 0; i--)
            {
                var picked = Pick(element.hierarchy[i], point);
                if (picked != null) return picked;
            }
            return element.pickingMode == PickingMode.Position && element.visible && element.worldBound.Contains(point) ? element : null;
        }
    }

    public static class RuntimePanelUtils
    {
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public class UIDocument : MonoBehaviour
    {
        private TemplateContainer _root;
        private Panel _panel;
        private PanelSettings _panelSettings;
        private VisualTreeAsset _visualTreeAsset;
        private float _sortingOrder;

        /// <summary>Setting it while the document is shown moves the root to that panel.</summary>
        public PanelSettings panelSettings
        {
            get => _panelSettings;
            set
            {
                _panelSettings = value;
                Reattach();
            }
        }

        /// <summary>Setting it while the document is shown builds the root's content again from it.</summary>
        public VisualTreeAsset visualTreeAsset
        {
            get => _visualTreeAsset;
            set
            {
                _visualTreeAsset = value;
                if (_root == null) return;
                _root.Clear();
                value?.CloneTree(_root);
            }
        }

        public float sortingOrder
        {
            get => _sortingOrder;
            set
            {
                _sortingOrder = value;
                Reattach();
            }
        }

        /// <summary>Moves a shown root to the panel of the current settings, at the current sorting order.</summary>
        private void Reattach()
        {
            if (_root == null) return;
            _panel.RemoveDocumentRoot(_root);
            _panel = Panel.For(_panelSettings);
            _panel.AddDocumentRoot(_root, _sortingOrder);
        }

        /// <summary>The document's root while it is enabled (null otherwise); built at first need.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null && isActiveAndEnabled) CreateRoot();
                return _root;
            }
        }

        private void OnEnable()
        {
            if (_root == null) CreateRoot();
        }

        private void OnDisable()
        {
            if (_root == null) return;
            _panel.RemoveDocumentRoot(_root);
            _root = null;
        }

        private void CreateRoot()
        {
            _root = new TemplateContainer { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
            _visualTreeAsset?.CloneTree(_root);
            _panel = Panel.For(_panelSettings);
            _panel.AddDocumentRoot(_root, _sortingOrder);
        }
    }
}
