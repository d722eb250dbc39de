/*
 * Base class for UI Toolkit elements that take a stylesheet by resource path and build their
 * children in code. Sheets come from Resources through one static cache shared by every subclass,
 * so a path that loaded once is not loaded again. The static helpers create elements or tag them
 * with USS classes. The Add helpers insert children through hierarchy, so a child goes directly
 * under the element and not into a contentContainer that a subclass may override.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public abstract class CustomVisualElement : VisualElement
{
    /// <summary>
    /// Keys are resource paths. Only sheets that loaded are stored, so a missing path is looked up
    /// again, and warned about again, on every call.
    /// </summary>
    private static readonly Dictionary<string, StyleSheet> styleSheetCache = new();

    protected CustomVisualElement(string styleRes)
    {
        AddStyleSheet(styleRes);
    }

    protected void AddStyleSheet(string styleRes)
    {
        if (string.IsNullOrEmpty(styleRes)) return;

        // LoadStyleSheet returns null when the resource is missing, and then no sheet is added.
        var sheet = LoadStyleSheet(styleRes);
        if (sheet != null) styleSheets.Add(sheet);
    }

    private static StyleSheet LoadStyleSheet(string styleRes)
    {
        if (!styleSheetCache.TryGetValue(styleRes, out var styleSheet))
        {
            styleSheet = Resources.Load<StyleSheet>(styleRes);
            if (styleSheet != null)
                styleSheetCache[styleRes] = styleSheet;
            else
                Debug.LogWarning($"StyleSheet '{styleRes}' No found.");
        }

        return styleSheet;
    }

    protected static VisualElement CreateVisualElement(string name, params string[] classes)
    {
        var root = new VisualElement
        {
            name = name
        };

        foreach (var c in classes)
            root.AddToClassList(c);


        return root;
    }

    protected void AddToClassesList(params string[] classes)
    {
        foreach (var c in classes)
            AddToClassList(c);
    }

    /// <summary>
    /// Uses one string as both the name and the class: "header" gives an element named header with
    /// class header.
    /// </summary>
    protected static VisualElement CreateVisualElement(string className)
        => CreateVisualElement(className, className);

    protected static T CreateElement<T>(T element = default, params string[] classes) where T : VisualElement
    {
        foreach (var c in classes)
        {
            element.AddToClassList(c);
        }

        return element;
    }

    protected static void AddChildToElement(VisualElement parent, VisualElement child, params string[] childClasses)
    {
        var element = CreateElement(child, childClasses);
        parent.hierarchy.Add(element);
    }

    protected static void AddChildrenToElement(VisualElement parent, VisualElement[] children,
        params string[][] childrenClasses)
    {
        for (var i = 0; i < children.Length; i++)
        {
            // Classes are applied only when the two arrays have the same length. With 3 children
            // and 2 class arrays, every child is added without classes.
            if (children.Length == childrenClasses.Length)
                AddChildToElement(parent, children[i], childrenClasses[i]);
            else
                AddChildToElement(parent, children[i]);
        }
    }

    protected virtual void CreateChildElement(VisualElement element, params string[] classes)
        => AddChildToElement(this, element, classes);

    /// <summary>
    /// Adds an empty spacer to this element. With the Percent default, CreateSizedBox(0, 10) gives
    /// a box 0% wide and 10% of the parent's height.
    /// </summary>
    protected void CreateSizedBox(float width = 0, float height = 0, LengthUnit unit = LengthUnit.Percent)
    {
        var box = new VisualElement
        {
            style =
            {
                width = new Length(width, unit),
                height = new Length(height, unit)
            }
        };
        hierarchy.Add(box);
    }

    protected void AddSizedBoxToElement(VisualElement element, float width = 0, float height = 0,
        LengthUnit unit = LengthUnit.Percent)
    {
        var box = new VisualElement
        {
            style =
            {
                width = new Length(width, unit),
                height = new Length(height, unit)
            }
        };
        AddChildToElement(element, box);
    }
}
