/*
 * Shows one set of ActionButtons below an optional top element and caches up to two sets, each in
 * its own hidden root. Switching between recent arrays then only toggles display. ChangeButtons
 * looks up a set by array reference, or builds a root through SyncButtons, evicting an inactive
 * set when the cache is full. It then hides the previous set and shows the chosen one. Hide and
 * Show slide the whole container sideways.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class ActionButtonsContainer : VisualElement
{
    /// <summary>
    /// When a third distinct array arrives, one inactive set is dropped to stay within this limit.
    /// </summary>
    private const int MaxCachedButtonSets = 2;

    private const string ussButtonsList = "buttons-list";
    private readonly VisualElement _topElement;
    /// <summary>
    /// The constructor always calls ChangeButtons, so this is non-null after construction.
    /// </summary>
    private ActionButtonsContainer.CachedButtonSet _activeButtonSet;
    
    public ActionButtonsContainer() : this(Array.Empty<ActionButton>(), null) { }
    private readonly List<ActionButtonsContainer.CachedButtonSet> _buttonSets = new List<ActionButtonsContainer.CachedButtonSet>(MaxCachedButtonSets);
    public ActionButtonsContainer(ActionButton[] buttons, VisualElement topElement = null)
    {
        usageHints = UsageHints.DynamicTransform | UsageHints.GroupTransform;
        _topElement = topElement;
        
        AddToClassList(ussButtonsList);
        if(_topElement != null)
            Add(_topElement);
        ChangeButtons(buttons);
    }
    
    public void ChangeButtons(ActionButton[] buttons)
    {
        // Array.Empty returns a shared instance, so repeated null or empty-default calls map to
        // the same cached set.
        buttons ??= Array.Empty<ActionButton>();

        var buttonSet = GetOrCreateButtonSet(buttons);
        if (buttonSet == _activeButtonSet)
            return;

        if (_activeButtonSet != null)
            _activeButtonSet.Root.style.display = DisplayStyle.None;

        buttonSet.Root.style.display = DisplayStyle.Flex;
        _activeButtonSet = buttonSet;
    }

    private ActionButtonsContainer.CachedButtonSet GetOrCreateButtonSet(ActionButton[] buttons)
    {
        // Кэшируем только сеты, которые уже были отрисованы.
        // Следующие переходы машины состояний становятся простым переключением hidden/visible,
        // вместо перестройки контейнера и child-элементов.
        foreach (var cachedSet in _buttonSets)
        {
            // Matching is by array reference, so a new array holding the same buttons creates a
            // new set. Sync runs again because a shared button may have been moved into another
            // root since.
            if (cachedSet.Buttons != buttons) continue;
            
            SyncButtons(cachedSet.Root, buttons);
            return cachedSet;
        }

        // Only an inactive set can be evicted. With a limit of two and one set active, the other
        // one goes.
        if (_buttonSets.Count >= MaxCachedButtonSets)
            EvictInactiveButtonSet();

        var root = new VisualElement();
        root.style.display = DisplayStyle.None;

        SyncButtons(root, buttons);
        Add(root);

        var cache = new ActionButtonsContainer.CachedButtonSet(buttons, root);
        _buttonSets.Add(cache);
        return cache;
    }

    private void EvictInactiveButtonSet()
    {
        for (var i = 0; i < _buttonSets.Count; i++)
        {
            var cachedSet = _buttonSets[i];
            if (cachedSet == _activeButtonSet) continue;
            // The root is detached and emptied, which also removes its buttons from the hierarchy.
            cachedSet.Root.RemoveFromHierarchy();
            cachedSet.Root.Clear();
            _buttonSets.RemoveAt(i);
            return;
        }
    }

    /// <summary>
    /// Each button is moved to index i, pulling it out of another set's root if needed, and extra
    /// trailing children are removed. For example, root [A,B,C] with buttons [B,A]: B moves to 0,
    /// giving [B,A,C]. A is already at 1, and C is removed.
    /// </summary>
    private static void SyncButtons(VisualElement root, ActionButton[] buttons)
    {
        // Элементы разных сетов переиспользуются: сохраненный набор может ссылаться на те же кнопки,
        // поэтому переключаемся между контейнерами без удаления всех кнопок.
        for (var i = 0; i < buttons.Length; i++)
        {
            var button = buttons[i];
            if (button.parent != root || root.IndexOf(button) != i)
            {
                button.RemoveFromHierarchy();
                root.Insert(i, button);
            }
        }
        
        while (root.childCount > buttons.Length)
            root.RemoveAt(root.childCount - 1);
    }
    
    public void Hide()
    {
        // Shifts the container 130 pixels to the left. Show returns it to 0.
        style.translate = new Translate(-130, 0);
    }
    
    public void Show()
    {
        style.translate = new Translate(0, 0);
    }
    
    private sealed class CachedButtonSet
    {
        public readonly ActionButton[] Buttons;
        public readonly VisualElement Root;

        public CachedButtonSet(ActionButton[] buttons, VisualElement root)
        {
            Buttons = buttons;
            Root = root;
        }
    }
}
