/*
 * Publishes UniMob models to UniMobModelRegistry under string keys on a UIDocument's root element.
 * Models come from the inspector list on enable and from Register calls at runtime, and every
 * recorded key/model pair is unregistered on disable. No registration happens while no root is
 * available.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UniMob;

namespace UI.Bindings
{
    public class UniMobBindingContext : MonoBehaviour
    {
        /// <summary>
        /// Model must be a MonoBehaviour that implements ILifetimeScope; any other entry is
        /// ignored. A blank Key registers the model under its type's short and full names.
        /// </summary>
        [Serializable]
        private struct Entry
        {
            public string Key;
            public MonoBehaviour Model;
        }

        [SerializeField]
        private UIDocument _uiDocument;

        [SerializeField]
        private Entry[] _models;

        private VisualElement _root;
        /// <summary>
        /// Every key/model pair handed to the registry, kept so OnDisable removes exactly those
        /// pairs.
        /// </summary>
        private readonly List<(string key, ILifetimeScope model)> _registered = new();

        private void Awake()
        {
            // Falls back to a UIDocument on the same GameObject when none was assigned.
            if (_uiDocument == null)
            {
                _uiDocument = GetComponent<UIDocument>();
            }
        }

        private void OnEnable()
        {
            EnsureRoot();
            RegisterSerialized();
        }

        private void OnDisable()
        {
            UnregisterAll();
        }

        public void Register(ILifetimeScope model)
        {
            if (model == null)
            {
                return;
            }

            EnsureRoot();
            if (_root == null)
            {
                return;
            }

            RegisterDefaultKeys(model);
        }

        public void Register(string key, ILifetimeScope model)
        {
            if (model == null)
            {
                return;
            }

            EnsureRoot();
            if (_root == null)
            {
                return;
            }

            RegisterKey(key, model);
        }

        private void RegisterSerialized()
        {
            // Skipped when anything is already registered, so pairs added through Register before
            // enabling keep the serialized list from being added. Once OnDisable clears the list,
            // re-enabling registers the serialized entries again.
            if (_root == null || _registered.Count > 0)
            {
                return;
            }

            if (_models == null)
            {
                return;
            }

            foreach (var entry in _models)
            {
                if (entry.Model is not ILifetimeScope model)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(entry.Key))
                {
                    RegisterDefaultKeys(model);
                }
                else
                {
                    RegisterKey(entry.Key, model);
                }
            }
        }

        /// <summary>
        /// A model of type Game.PlayerModel is registered as both "PlayerModel" and
        /// "Game.PlayerModel", and both pairs are recorded for removal.
        /// </summary>
        private void RegisterDefaultKeys(ILifetimeScope model)
        {
            var type = model.GetType();
            RegisterKey(type.Name, model);
            if (!string.IsNullOrEmpty(type.FullName))
            {
                RegisterKey(type.FullName, model);
            }
        }

        private void RegisterKey(string key, ILifetimeScope model)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            // The trimmed key is used both for registration and for the record, so unregistration
            // passes the same key.
            var normalized = key.Trim();
            UniMobModelRegistry.Register(_root, normalized, model);
            _registered.Add((normalized, model));
        }

        private void UnregisterAll()
        {
            if (_root == null || _registered.Count == 0)
            {
                return;
            }

            foreach (var entry in _registered)
            {
                UniMobModelRegistry.Unregister(_root, entry.key, entry.model);
            }

            _registered.Clear();
        }

        private void EnsureRoot()
        {
            if (_root != null)
            {
                return;
            }

            if (_uiDocument == null)
            {
                return;
            }

            // The root is cached on first success and not refreshed afterwards.
            _root = _uiDocument.rootVisualElement;
        }
    }
}
