/*
 * Builds a sliding panel with two tabs, GOST and Standard. Clicking a tab head only changes the
 * selected tolerance type on the shared Tolerances model, and the panel follows that model through
 * a reaction. Show turns visibility on and creates two reactions: one maps the selected type to
 * the active tab, the other feeds the selected GOST accuracy into the GOST content. Hide
 * deactivates both reactions. The panel is visible only after Show and while no tolerance input
 * dialog is open, which a static dialog event reports while the panel is attached.
 */
using Libraries;
using Libraries.Internationalization;
using Models;
using Cysharp.Threading.Tasks;
using PrimeTween;
using System;
using UnityEngine;
using UnityEngine.UIElements;
using PTween = PrimeTween.Tween;

namespace APP.BasicAlignment.Screens.Tolerances
{
[UxmlElement]
public partial class TolerancesUI : VisualElement
{
    private const string StyleResource = "TolerancesUI";
    /// <summary>
    /// Each tab pairs its clickable head with its content wrapper. _activeTab starts as the default
    /// tuple, with a null head, until the first UpdateActiveTab.
    /// </summary>
    private (VisualElement head, VisualElement content) _gostTab;
    private (VisualElement head, VisualElement content) _standardTab;
    private (VisualElement head, VisualElement content) _activeTab;
    private GOST _gost;
    private Standard _standard;
    private bool _isVisible;
    private bool _isHiddenByDialog;
    /// <summary>
    /// Prevents a second subscription to the static event when attach events repeat. It also
    /// prevents removing a handler that was never added.
    /// </summary>
    private bool _dialogEventSubscribed;

    private Action[] _unBind;

    public TolerancesUI()
    {
        Libraries.Internationalization.Tolerances localization = I18n.Current.tolerances;
        styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
        AddToClassList(USS.Root);
        // Ignore applies to this root only, so its children still receive clicks.
        pickingMode = PickingMode.Ignore;
        usageHints = UsageHints.DynamicTransform;

        VisualElement tabsContainer = VisualElementTools.CreateElement(USS.Tabs);
        Add(tabsContainer);

        VisualElement tabsHeader = VisualElementTools.CreateElement(USS.TabsHeader);
        tabsContainer.Add(tabsHeader);

        _gost = new GOST();
        _standard = new Standard();

        _gostTab = CreateTab(localization.GostTab, Models.Tolerances.ToleranceType.GOST, _gost, TabLocation.Left);
        _standardTab = CreateTab(localization.StandardTab, Models.Tolerances.ToleranceType.Standard, _standard, TabLocation.Right);

        tabsHeader.Add(_gostTab.head);
        tabsHeader.Add(_standardTab.head);

        VisualElement tabContentContainer = VisualElementTools.CreateElement(USS.TabsContent);
        tabsContainer.Add(tabContentContainer);

        tabContentContainer.Add(_gostTab.content);
        tabContentContainer.Add(_standardTab.content);

        // Both flags are false here, so the panel starts shifted to the right and transparent.
        ApplyVisibility();

        // Subscribing only while attached keeps the static event from holding a reference to a
        // detached panel.
        RegisterCallback<AttachToPanelEvent>(OnAttachedToPanel);
        RegisterCallback<DetachFromPanelEvent>(OnDetachedFromPanel);
    }

    private void OnAttachedToPanel(AttachToPanelEvent evt)
    {
        SubscribeToDialogEvents();
    }

    private void OnDetachedFromPanel(DetachFromPanelEvent evt)
    {
        UnsubscribeFromDialogEvents();
    }

    private void SubscribeToDialogEvents()
    {
        if (_dialogEventSubscribed)
        {
            return;
        }

        ToleranceInputDialogController.DialogVisibilityChanged += OnDialogVisibilityChanged;
        _dialogEventSubscribed = true;
    }

    private void UnsubscribeFromDialogEvents()
    {
        if (!_dialogEventSubscribed)
        {
            return;
        }

        ToleranceInputDialogController.DialogVisibilityChanged -= OnDialogVisibilityChanged;
        _dialogEventSubscribed = false;
    }

    /// <summary>
    /// The panel hides for the dialog only while it is visible, and it is restored only if the
    /// dialog is what hid it. For example, a dialog opened while the panel is hidden leaves
    /// _isHiddenByDialog false, so closing that dialog later does not show the panel.
    /// </summary>
    private void OnDialogVisibilityChanged(bool dialogVisible)
    {
        if (dialogVisible)
        {
            if (!_isVisible || _isHiddenByDialog)
            {
                return;
            }

            _isHiddenByDialog = true;
            ApplyVisibility();
        }
        else
        {
            if (!_isHiddenByDialog)
            {
                return;
            }

            _isHiddenByDialog = false;
            ApplyVisibility();
        }
    }

    private void ApplyVisibility()
    {
        SetVisibleStyle(_isVisible && !_isHiddenByDialog);
    }

    private (VisualElement head, VisualElement content) CreateTab(string tabName, Models.Tolerances.ToleranceType type, VisualElement content, TabLocation location = TabLocation.Left)
    {
        Label tabHead = VisualElementTools.CreateElement<Label>(new Label(tabName), USS.TabHead);
        switch (location)
        {
            case TabLocation.Left:
                tabHead.Add(VisualElementTools.CreateElement("union-border-bottom-right"));
                break;
            case TabLocation.Right:
                tabHead.Add(VisualElementTools.CreateElement("union-border-bottom-left"));
                break;
        }
        // The click only updates the model. The tab visibly switches when the reaction created in
        // Show fires.
        tabHead.RegisterCallback<ClickEvent>(_ => Models.Tolerances.Instance.SelectToleranceType(type));


        VisualElement tabContent = VisualElementTools.CreateElement(USS.TabContent);
        tabContent.Add(content);
        switch (location)
        {
            case TabLocation.Left:
                tabContent.style.borderTopRightRadius = 20;
                break;
            case TabLocation.Right:
                tabContent.style.borderTopLeftRadius = 20;
                break;

        }

        // Both contents start hidden, and UpdateActiveTab sets Flex on the selected one.
        tabContent.style.display = DisplayStyle.None;
        return (tabHead, tabContent);
    }

    private void UpdateActiveTab(Models.Tolerances.ToleranceType selectedType)
    {
        (VisualElement head, VisualElement content) selectedTab = selectedType switch
        {
            Models.Tolerances.ToleranceType.GOST => _gostTab,
            Models.Tolerances.ToleranceType.Standard => _standardTab,
            _ => throw new ArgumentOutOfRangeException(nameof(selectedType), selectedType, null),
        };

        // Skipped on the first call, when no tab has been active yet.
        if (_activeTab.head is not null)
        {
            _activeTab.head.RemoveFromClassList(USS.TabHeadActive);
            _activeTab.content.style.display = DisplayStyle.None;
        }

        selectedTab.head.AddToClassList(USS.TabHeadActive);
        selectedTab.content.style.display = DisplayStyle.Flex;

        _activeTab = selectedTab;
    }

    private enum TabLocation
    {
        Left,
        Right,
        Middle
    }

    /// <summary>
    /// Slides the panel in and follows the model's selected tolerance type with the active tab
    /// until Hide runs the unbind.
    /// </summary>
    public void Show()
    {
        if (_isVisible)
        {
            return;
        }

        _isVisible = true;
        ApplyVisibility();

        var tolerances = Models.Tolerances.Instance;
        // fireImmediately applies the current model values at once, so the correct tab and
        // accuracy appear without waiting for a change. Both reactions are also bound to the
        // model's Lifetime.
        var tabReaction = UniMob.Atom.Reaction(tolerances.Lifetime, () => tolerances.SelectedToleranceType,
            UpdateActiveTab, fireImmediately: true);
        var accuracyReaction = UniMob.Atom.Reaction(tolerances.Lifetime, () => tolerances.SelectedAccuracyGOST,
            _gost.SetAccuracy, fireImmediately: true);
        // Hide runs and clears these deactivators. Show returns early while visible, so a repeated
        // Show cannot overwrite them.
        _unBind = new Action[] { tabReaction.Deactivate, accuracyReaction.Deactivate };
    }

    public async UniTask Hide(bool hideDialog = true)
    {
        if (!_isVisible)
        {
            return;
        }

        _isVisible = false;
        // Resetting this flag means a dialog that closes later will not reopen the hidden panel.
        _isHiddenByDialog = false;
        if (hideDialog)
        {
            // Passing false leaves an open dialog in place. The null-conditional call tolerates a
            // missing controller instance.
            ToleranceInputDialogController.Instance?.Hide();
        }
        ApplyVisibility();

        foreach (Action unbind in _unBind)
        {
            unbind();
        }

        _unBind = null;
        // Callers that await Hide resume 300 ms after the hidden style is applied.
        await UniTask.Delay(300);
    }

    private void SetVisibleStyle(bool visible)
    {
        // Hidden means shifted 550 px to the right and fully transparent; visible resets both.
        style.translate = visible
            ? new Translate(0, 0)
            : new Translate(550, 0);

        style.opacity = visible ? 1 : 0;
    }

    private static class USS
    {
        public const string Root = "tolerances";

        public const string Tabs = "tolerances-tabs";
        public const string TabsHeader = "tolerances-tabs__header";
        public const string TabsContent = "tolerances-tabs__content";

        public const string TabHead = "tolerances-tabs__tab-head";
        public const string TabHeadActive = TabHead + "--active";
        public const string TabContent = "tolerances-tabs__tab-content";
    }
    
    /// <summary>
    /// Re-applies the current combination of the two flags without changing either one.
    /// </summary>
    private void RefreshVisibility()
    {
        ApplyVisibility();
    }
}
}
