/*
 * Connects UniMob atoms to collections, timing and UI Toolkit text fields. AtomList exposes a list
 * whose in-place changes notify dependents. The two reaction helpers wrap Atom.Reaction to limit
 * how often an effect runs. BindTextField keeps a field and a getter/setter pair in sync both
 * ways.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using UniMob;

namespace Libraries
{
    public static class UniMobUtilities
    {
        public class AtomList<T> : IEnumerable<T>
        {
            /// <summary>
            /// The list instance never changes, so every mutation calls Invalidate to make
            /// reactions that read Value run again.
            /// </summary>
            private readonly MutableAtom<List<T>> _list = Atom.Value(new List<T>());
            public int Count => _list.Value.Count;

            public void Add(T value)
            {
                _list.Value.Add(value);
                _list.Invalidate();
            }

            public void Clear()
            {
                _list.Value.Clear();
                _list.Invalidate();
            }

            public void RemoveAt(int index)
            {
                _list.Value.RemoveAt(index);
                _list.Invalidate();
            }

            public bool Remove(T value)
            {
                var success = _list.Value.Remove(value);
                // Invalidates only when an element was actually removed, so a miss triggers no
                // reactions.
                if (success)
                {
                    _list.Invalidate();
                }
                return success;
            }
            public IEnumerator<T> GetEnumerator()
            {
                return _list.Value.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public T this[int index] => _list.Value[index];
        }
        public static Reaction ReactionThrottled<T>(
            Lifetime lifetime,
            Func<T> data,
            Action<T> effect,
            int ms
        )
        {
            // Leading-edge throttle on Time.time. With ms 200, a change at 1.0 s runs the effect
            // and moves the next valid time to 1.2 s; a change at 1.1 s is dropped rather than
            // delayed, and one at 1.25 s runs again.
            float nextValidTime = 0;
            var throttlePeriod = ms * 0.001f;
            return Atom.Reaction(
                lifetime,
                data,
                value => LocalEffect(value),
                null,
                true
            );

            void LocalEffect(T value)
            {
                var time = Time.time;
                if (time < nextValidTime) return;
                effect?.Invoke(value);
                nextValidTime = time + throttlePeriod;
            }
        }
        public static Reaction ReactionDebounced<T>(
            Lifetime lifetime,
            Func<T> data,
            Action<T> effect,
            int ms
        )
        {
            // Ticket counter shared by the reaction and its delayed tasks. Each change takes the
            // next ticket, and after the delay only the task holding the newest ticket runs, so a
            // burst of changes produces one call with the last value.
            var current = int.MinValue;
            return Atom.Reaction(
                lifetime,
                data,
                value =>
                {
                    var target = ++current;

                    LocalEffect(target, value).Forget();
                },
                null,
                true
            );

            async UniTask LocalEffect(int target, T value)
            {
                await UniTask.Delay(ms);
                // Also skips the effect when the lifetime ended during the delay.
                if (target != current || lifetime.IsDisposed) return;
                effect?.Invoke(value);
            }
        }

        public static Action BindTextField(
            Lifetime lifetime,
            TextField textField,
            Func<string> getter,
            Action<string> setter,
            bool fireImmediately = true
        )
        {
            var unBind = Atom.Reaction(
                lifetime,
                () => getter(),
                OnAtomChanged,
                null,
                fireImmediately
            );
            textField.RegisterValueChangedCallback(OnTextFieldChanged);
            if (fireImmediately)
            {
                // Pushes the current value through setter once at bind time.
                setter(getter());
            }
            return Unbind;
            void OnAtomChanged(string value)
            {
                if (textField.value == value) return;
                // Writes without notifying, so a value coming from the source does not fire
                // OnTextFieldChanged and call setter again.
                textField.SetValueWithoutNotify(value);
            }
            void OnTextFieldChanged(ChangeEvent<string> evt)
            {
                // Ignores change events that bubble up from child elements of the field.
                if (evt.target != textField) return;
                setter(evt.newValue);
            }
            // Disposing the lifetime ends the reaction but not the field callback; calling this
            // action removes both.
            void Unbind()
            {
                unBind.Deactivate();
                textField.UnregisterValueChangedCallback(OnTextFieldChanged);
            }
        }
    }
}
