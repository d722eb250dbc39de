/*
 * Shows the dimension tabs while the dimensions screen is entered and keeps them matched to the
 * active field. A tab click maps its index to a field and sets that field on the screen. The
 * screen's field-change event maps the field back to an index to restyle the tabs. The tabs
 * element is created in Initialize but is only attached to the root on enter.
 */
using APP.BasicAlignment.Screens;
using Cysharp.Threading.Tasks;
using Models;
using UI.Widgets;
using UnityEngine;
using UnityEngine.UIElements;

public class DimensionFieldTabsController : UIController
{
    [SerializeField] private DimensionsScreen _dimensionsState = null;
    [SerializeField] private UIDocument ui = null;
    private VisualElement _root;
    private DimensionFieldTabs _dimensionFieldTabs;
    /// <summary>
    /// Last visibility state; it is checked after the fade-out, so re-entering during the fade
    /// keeps the tabs attached.
    /// </summary>
    private bool _isEntered;

    public static DimensionFieldTabsController Instance { get; private set; }

    public override void Initialize()
    {
        Instance = this;

        _dimensionsState.IsEntered += HandleVisibility;
        _dimensionsState.ActiveFieldChanged += HandleTabChange;
        _root = ui.rootVisualElement;

        CreateUI();
    }

    public void CreateUI()
    {
        var dimensions = MeasurementSetup.Instance.Dimensions.GetDimensions();
        // Reuses the element unless none exists or the dimension count changed; a new element is
        // not attached until the next enter.
        if (_dimensionFieldTabs == null || _dimensionFieldTabs.Tabs.Length != dimensions.Length)
        {
            _dimensionFieldTabs = new(dimensions, SwitchTab);
        }
    }

    private void SwitchTab(int index)
    {
        var field = MeasurementSetup.Instance.Dimensions.GetFieldAtIndex(index);
        _dimensionsState.SetActiveField(field);
    }

    private void HandleTabChange(DimensionsFields field)
    {
        int activeTab = MeasurementSetup.Instance.Dimensions.GetFieldIndex(field);
        _dimensionFieldTabs.UpdateTabs(MeasurementSetup.Instance.Dimensions.GetDimensions(), activeTab);
    }

    private void HandleVisibility(bool isEntered)
    {
        _isEntered = isEntered;
        if (isEntered)
        {
            _root.Add(_dimensionFieldTabs);
            // Styles are refreshed from the current values on each enter, before the fade-in
            // starts.
            _dimensionFieldTabs.UpdateTabs(MeasurementSetup.Instance.Dimensions.GetDimensions(), MeasurementSetup.Instance.Dimensions.GetFieldIndex(_dimensionsState.ActiveFieldName));
            _dimensionFieldTabs.FadeIn();
        }
        else
        {
            // Removal waits for the fade-out delay and is skipped if the screen was entered again
            // in the meantime.
            _dimensionFieldTabs.FadeOut().ContinueWith(() => { if (!_isEntered) _dimensionFieldTabs.RemoveFromHierarchy(); });
        }
    }
}
