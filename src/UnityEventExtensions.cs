using System;
using JetBrains.Annotations;
using UnityEngine.Events;

/// <summary>
/// Each method returns an Action that removes the wrapper before it fires. Calling it after the
/// wrapper has fired has no effect.
/// </summary>
public static class UnityEventExtensions
{
    // after invoking delete listener
    public static Action OnceEventListener<T>(this UnityEvent<T> unityEvent, UnityAction<T> call)
    {
        void CallAndRemoveListener(T arg)
        {
            call(arg);
            // The listener removes itself after the callback runs, so an exception in the callback
            // leaves it subscribed.
            unityEvent.RemoveListener(CallAndRemoveListener);
        }

        // to remove if need when i want to remove a listener before invoking
        void RemoveListener()
        {
            unityEvent.RemoveListener(CallAndRemoveListener);
        }

        // The returned remover targets this exact local function instance, because RemoveListener
        // matches by delegate.
        unityEvent.AddListener(CallAndRemoveListener);
        return RemoveListener;
    }

    // after invoking delete listener
    public static Action OnceEventListener(this UnityEvent unityEvent, Action call)
    {
        void CallAndRemoveListener()
        {
            call();
            unityEvent.RemoveListener(CallAndRemoveListener);
        }

        // to remove if need when i want to remove a listener before invoking
        void RemoveListener()
        {
            unityEvent.RemoveListener(CallAndRemoveListener);
        }

        unityEvent.AddListener(CallAndRemoveListener);
        return RemoveListener;
    }

    /// <summary>
    /// Action is a value-like delegate, so += and -= here change only the captured parameter and
    /// not the caller's field or event.
    /// </summary>
    public static Action OnceListener([CanBeNull] this Action action, Action call)
    {
        void CallAndRemoveListener()
        {
            call?.Invoke();
            action -= CallAndRemoveListener;
        }

        void RemoveListener()
        {
            action -= CallAndRemoveListener;
        }

        action += CallAndRemoveListener;
        return RemoveListener;
    }
}
