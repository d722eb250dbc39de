/*
 * Static UI Toolkit helpers shared by the widgets. They build elements with class lists, add
 * children and spacer boxes, and run a looping rotate-and-scale animation. Others wait for an
 * element's own transition end, show a placeholder in text fields, listen for clicks outside an
 * element and test whether the pointer is over the UI. Helpers that register callbacks return an
 * Action that resumes or undoes what they set up.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

public class VisualElementTools
{
    private static EventSystem _eventSystem;
    private static PointerEventData _pointerEventData;
    private static readonly System.Collections.Generic.List<RaycastResult> _uiRaycastResults = new System.Collections.Generic.List<RaycastResult>();
    private const string _placeholderClass = "__placeholder";

    /// <summary>
    /// The scheduled item starts paused, so nothing moves until the returned Resume is called; once
    /// resumed, it first runs after 1000 ms and then every 1600 ms.
    /// </summary>
    public static Action SetLoopAnimationRotation(VisualElement element, bool disableScale = false)
    {
        var updateRotationScheduler = element.schedule.Execute(() =>
        {
            // Each tick lowers the angle by a whole turn, 360 degrees, so the resting orientation
            // repeats.
            element.style.rotate = new Rotate(element.style.rotate.value.angle.value + -360f);
            if (disableScale == false)
            {
                // Scale alternates between ticks: from 1.05 the next tick gives 0.88, and from
                // 0.88 it gives 1.05.
                element.style.scale = new StyleScale(new Scale(element.style.scale.value.value.x < 1.0 ? new Vector2(1.05f, 1.05f) : new Vector2(.88f, .88f)));
            }
        }).StartingIn(1000).Every(1600);
        updateRotationScheduler.Pause();
        return updateRotationScheduler.Resume;
    }

    public async static Task WaitForTransitionEnd(VisualElement elm)
    {
        var tcs = new TaskCompletionSource<bool>();

        EventCallback<TransitionEndEvent> onTransitionEnd = null;
        onTransitionEnd = (evt) =>
        {
            // TransitionEndEvent bubbles up from children, so events targeted at other elements
            // are ignored.
            if (evt.target != elm)
                return;

            // Unregistering before completing means the task finishes on the element's first own
            // transition end and the callback fires no more; with no such event the task stays
            // pending.
            elm.UnregisterCallback<TransitionEndEvent>(onTransitionEnd);

            tcs.SetResult(true);
        };

        elm.RegisterCallback<TransitionEndEvent>(onTransitionEnd);

        await tcs.Task;
    }
    
    public static void SetPlaceholderTextField(TextField textField, string placeholder)
    {
        // The placeholder text is stored as the field's real value and marked by this class, which
        // is built from TextField.ussClassName plus a suffix.
        var placeholderClass = TextField.ussClassName + _placeholderClass;

        SetPlaceholder();
        textField.RegisterCallback<FocusInEvent>(evt =>
        {
            // Clears only when the marker class is present, so typed text survives focus; the
            // clear goes through value, which sends a change event.
            RemovePlaceholder();
        });
        textField.RegisterCallback<FocusOutEvent>(evt =>
        {
            SetPlaceholder();
        });

        void RemovePlaceholder()
        {
            if (textField.ClassListContains(placeholderClass))
            {
                textField.value = string.Empty;
                textField.RemoveFromClassList(placeholderClass);
            }
        }

        void SetPlaceholder()
        {
            // The placeholder is shown only over empty text and is set without notifying, so
            // change listeners don't see it.
            if (string.IsNullOrEmpty(textField.text))
            {
                textField.SetValueWithoutNotify(placeholder);
                textField.AddToClassList(placeholderClass);
            }
        }
    }



    public static Action AddEventListenerClickOut(VisualElement element, Action onClickOut)
    {
        // The handler sits on the panel's root, which click events reach by bubbling, and fires
        // for any click whose position lies outside the element's world bounds. The element must
        // already be attached to a panel.
        EventCallback<ClickEvent> globalClickHandler = (evt) =>
        {
            if (!element.worldBound.Contains(evt.position))
            {
                onClickOut.Invoke();
            }
        };

        element.panel.visualTree.RegisterCallback(globalClickHandler);

        // The returned Action unregisters the handler from whichever panel the element is in when
        // the Action is called.
        return () =>
        {
            element.panel.visualTree.UnregisterCallback(globalClickHandler);
        };
    }

    /// <summary>
    /// Only adds the given classes and returns the same element, which must not be null when any
    /// class is given.
    /// </summary>
    public static T CreateElement<T>(T element = null, params string[] classes) where T : VisualElement
    {
        foreach (var c in classes)
        {
            element.AddToClassList(c);
        }
        return element;
    }

    public static VisualElement CreateElement(params string[] classes)
    {
        return CreateElement(new VisualElement(), classes);
    }


    /// <summary>
    /// Uses hierarchy.Add, which bypasses a content container, unlike the overload below, which
    /// calls Add.
    /// </summary>
    public static void AddChildToElement(VisualElement parent, VisualElement child, params string[] childClasses)
    {
        var element = CreateElement(child, childClasses);

        parent.hierarchy.Add(element);
    }

    public static void AddChildToElement(VisualElement parent, params VisualElement[] children)
    {
        foreach (var child in children)
        {
            parent.Add(child);
        }
    }

    /// <summary>
    /// Classes are applied per child only when both arrays have the same length; otherwise every
    /// child is added with no classes.
    /// </summary>
    public static void AddChildrenToElement(VisualElement parent, VisualElement[] children, params string[][] childrenClasses)
    {
        for (int i = 0; i < children.Length; i++)
        {
            if (children.Length == childrenClasses.Length)
            {
                AddChildToElement(parent, children[i], childrenClasses[i]);
            }
            else
            {
                AddChildToElement(parent, children[i], Array.Empty<string>());
            }
        }
    }

    public static VisualElement CreateVisualElement(string name, params string[] classes)
    {
        var element = new VisualElement()
        {
            name = name,
        };
        foreach (var cl in classes)
        {
            element.AddToClassList(cl);
        }
        return element;
    }

    /// <summary>
    /// The one string serves as both the element's name and its only class.
    /// </summary>
    public static VisualElement CreateVisualElement(string className)
    {
        return CreateVisualElement(className, new string[] { className });
    }

    public static void AddToClassesList(VisualElement element, params string[] classes)
    {
        foreach (var c in classes)
        {
            element.AddToClassList(c);
        }
    }

    /// <summary>
    /// Spacer added through hierarchy.Add; both sizes default to 0 pixels.
    /// </summary>
    public static void CreateSizedBox(VisualElement parent, float width = 0, float height = 0, LengthUnit unit = LengthUnit.Pixel)
    {
        var sizedBox = new VisualElement()
        {
            style =
            {
                width = new Length(width, unit),
                height = new Length(height, unit),
            }
        };

        parent.hierarchy.Add(sizedBox);
    }

    public static void AddSizedBoxToElement(VisualElement element, float width = 0, float height = 0, LengthUnit unit = LengthUnit.Pixel)
    {
        var sizedBox = new VisualElement()
        {
            style =
            {
                width = new Length(width, unit),
                height = new Length(height, unit),
            }
        };

        AddChildToElement(element, sizedBox);
    }

    public static bool IsPointerOverUI(Vector2 screenPosition, UIDocument uiDocument, int pointerId = -1)
    {
        var root = uiDocument.rootVisualElement;
        if (root?.panel == null)
        {
            return false;
        }

        // Convert Screen Space to Panel Space
        var flippedScreenPosition = screenPosition;
        // Screen positions count y from the bottom and panels count it from the top, so y is
        // flipped: on a 1080-pixel screen, y 100 becomes 980.
        flippedScreenPosition.y = Screen.height - flippedScreenPosition.y;
        var panelPosition = RuntimePanelUtils.ScreenToPanel(root.panel, flippedScreenPosition);

        // Pick element in Panel Space
        var pickedElement = root.panel.Pick(panelPosition);
        // Picking the root itself counts as not over the UI, so only a child element under the
        // point returns true.
        if (pickedElement != null && pickedElement != root)
        {
            return true;
        }

        return false;
    }

}
