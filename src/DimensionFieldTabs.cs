/*
 * A row of numbered tab buttons, one per dimension value, that reports clicks by index and marks
 * which tabs hold a non-zero value and which tab is active. The length of the array passed to the
 * constructor fixes the tab count; UpdateTabs later restyles the same buttons. FadeIn and FadeOut
 * toggle a class on the whole row, and FadeOut returns a delay the caller can await before
 * detaching the row.
 */
using System;
using APP.BasicAlignment.Screens;
using Cysharp.Threading.Tasks;
using Models;
using UnityEngine.UIElements;

[UxmlElement]
public partial class DimensionFieldTabs : CustomVisualElement
{
    private const string StyleResource = "uss/DimensionFieldTabsStyle";
    private const string USSDimensionFieldTabs = "dimension-field-tabs";
    private const string USSDimensionFieldTabsActive = "dimension-field-tabs--active";
    private const string USSDimensionFieldTabsButton = "dimension-field-tabs__button";
    private const string USSDimensionFieldTabsButtonActive = "dimension-field-tabs__button--active";
    private const string USSDimensionFieldTabsButtonFilled = "dimension-field-tabs__button--filled";

    public Button[] Tabs { get; private set; }

    /// <summary>
    /// Use this constructor when adding element through <see cref="UQueryBuilder{${T}}.Build"/> or <see cref="UIDocument"/> in the UI Builder
    /// </summary>
    public DimensionFieldTabs() : this(new double[4], (int index) => UnityEngine.Debug.LogWarning($"handler for tab switch is not installed")) { }

    public DimensionFieldTabs(
        double[] dimensions,
        System.Action<int> onSwitchTab,
        string styleRes = StyleResource
        ) : base(styleRes)
    {
        AddToClassList(USSDimensionFieldTabs);

        CreateTabs(dimensions, onSwitchTab);
    }

    private void CreateTabs(double[] dimensions, System.Action<int> onSwitchTab)
    {
        Tabs = new Button[dimensions.Length];

        for (int i = 0; i < Tabs.Length; i++)
        {
            // A copy per iteration is needed because the for variable is shared; without it every
            // handler would pass Tabs.Length.
            var cachedIndex = i;
            var tabButton = CreateTab(i, (e) => onSwitchTab(cachedIndex));
            Tabs[i] = tabButton;
            Add(tabButton);
        }
    }

    private Button CreateTab(int index, EventCallback<ClickEvent> onClick)
    {
        var tab = new Button();
        tab.AddToClassList(USSDimensionFieldTabsButton);
        // Labels are 1-based: index 0 shows "1".
        tab.text = $"{index + 1}";
        tab.RegisterCallback(onClick);

        return tab;
    }

    /// <summary>
    /// Needs dimensions at least as long as Tabs. Example: dimensions {12.5, 0, 3, 0} with
    /// activeTab 2 mark tabs 1 and 3 as filled and tab 3 as active; an activeTab outside the range
    /// leaves no tab active.
    /// </summary>
    public void UpdateTabs(double[] dimensions, int activeTab)
    {
        for (int i = 0; i < Tabs.Length; i++)
        {
            UpdateFilledTab(i, dimensions[i] != 0);
            UpdateActiveTab(i, i == activeTab);
        }
    }

    private void UpdateActiveTab(int index, bool isActive)
    {
        Tabs[index].EnableInClassList(USSDimensionFieldTabsButtonActive, isActive);
    }

    private void UpdateFilledTab(int index, bool isFilled)
    {
        Tabs[index].EnableInClassList(USSDimensionFieldTabsButtonFilled, isFilled);
    }

    public async UniTask FadeIn()
    {
        await UniTask.Delay(50);
        this.AddToClassList(USSDimensionFieldTabsActive);
    }

    public UniTask FadeOut()
    {
        this.RemoveFromClassList(USSDimensionFieldTabsActive);

        // The 310 ms task lets callers wait after the class is dropped before they remove the
        // element.
        return UniTask.Delay(310);
    }
}
