// Stand-in for Unity's Input System (UnityEngine.InputSystem, .Controls, .Utilities): a keyboard and
// a mouse (which is also the current pointer); there is no touchscreen. The host presses a key or the
// pointer with Press(...): the control reads as pressed in the next frame (wasPressedThisFrame) and as
// released in the frame after (wasReleasedThisFrame).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space, Enter, Tab, Escape, Backspace,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
    }

    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out var control)) _keys[key] = control = new KeyControl();
                return control;
            }
        }

        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];

        /// <summary>The host's key press: down in the next frame, up in the one after.</summary>
        public void Press(Key key) => this[key].Press();
    }

    public class Pointer
    {
        public static Pointer current => Mouse.current;

        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();

        /// <summary>The host's tap at a screen point (pixels, origin bottom left).</summary>
        public void Press(Vector2 screenPosition)
        {
            position.Value = screenPosition;
            press.Press();
        }
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; } = new Mouse();

        public ButtonControl leftButton => press;
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    public class Touchscreen
    {
        /// <summary>No touchscreen here: the console's taps come through the mouse.</summary>
        public static Touchscreen current => null;

        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(new TouchControl[0]);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl<TValue>
    {
        internal TValue Value;
        public TValue ReadValue() => Value;
    }

    public class Vector2Control : InputControl<Vector2> { }
    public class IntegerControl : InputControl<int> { }
    public class TouchPhaseControl : InputControl<TouchPhase> { }

    public class ButtonControl : InputControl<float>
    {
        private int _pressFrame = -1;
        private int _releaseFrame = -1;

        public bool isPressed => Time.frameCount >= _pressFrame && Time.frameCount < _releaseFrame;
        public bool wasPressedThisFrame => Time.frameCount == _pressFrame;
        public bool wasReleasedThisFrame => Time.frameCount == _releaseFrame;

        internal void Press()
        {
            _pressFrame = Time.frameCount + 1;
            _releaseFrame = _pressFrame + 1;
            EngineLoop.MarkInput();
        }
    }

    public class KeyControl : ButtonControl { }

    public class TouchControl
    {
        public IntegerControl touchId { get; } = new IntegerControl();
        public TouchPhaseControl phase { get; } = new TouchPhaseControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl press { get; } = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue>
    {
        private readonly TValue[] _array;

        public ReadOnlyArray(TValue[] array) => _array = array;

        public int Count => _array?.Length ?? 0;
        public TValue this[int index] => _array[index];
    }
}
