/*
 * Holds one value persisted under a file name. The value is loaded once at construction, falling
 * back to the default. On each Set, subscribers get the old and the new value before the value is
 * saved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using API.SaveSystem;

namespace API.SaveSystem
{
    public class SaveValue<T>
    {
        private T _value;
        private string _name;
        private List<Action<T, T>> _subscribers = new();

        public SaveValue(string name, T defaultValue = default(T))
        {
            SaveSystem.Initialize();
            
            _name = name;

            _value = SaveSystem.Load<T>(_name).Match(
                some => some,
                none => defaultValue);
        }

        public void Set(T value)
        {
            // Subscribers run before the value changes, so Get inside a callback still returns the
            // previous value. A callback must not subscribe or unsubscribe, because the list is
            // being enumerated.
            NotifySubscribers(_value, value);

            _value = value;
            // Every Set writes to disk, even when the value is unchanged.
            SaveSystem.Save(_value, _name);
        }

        public T Get() => _value;

        public void Subscribe(Action<T, T> subscriber) => _subscribers.Add(subscriber);

        public void Unsubscribe(Action<T, T> subscriber) => _subscribers.Remove(subscriber);

        private void NotifySubscribers(T previousValue, T newValue)
        {
            foreach (Action<T, T> sub in _subscribers)
            {
                sub.Invoke(previousValue, newValue);
            }
        }
    }
}
