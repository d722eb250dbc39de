/*
 * Keeps a static, process-wide map from UI Toolkit elements to ILifetimeScope models stored under
 * string keys, so UI code can find a model from an element or any of its ancestors. Keys are
 * trimmed and compared ordinally. Entries stay until they are unregistered or their root is
 * cleared.
 */
using System;
using System.Collections.Generic;
using UniMob;
using UnityEngine.UIElements;

namespace UI.Bindings
{
    /// <summary>
    /// Связывает модели UniMob с корнем UIToolkit без зависимости от gameplay-сцены.
    /// </summary>
    public static class UniMobModelRegistry
    {
        private static readonly Dictionary<VisualElement, Dictionary<string, ILifetimeScope>> Contexts = new();

        public static void Register(VisualElement root, ILifetimeScope model)
        {
            if (root == null || model == null)
                return;

            var type = model.GetType();
            // The model is reachable by both names: a model of type Game.ShopModel is found by
            // "ShopModel" and by "Game.ShopModel".
            Register(root, type.Name, model);
            if (!string.IsNullOrEmpty(type.FullName))
                Register(root, type.FullName, model);
        }

        public static void Register(VisualElement root, string key, ILifetimeScope model)
        {
            if (root == null || model == null)
                return;

            if (string.IsNullOrWhiteSpace(key))
                return;

            // A later registration under the same trimmed key replaces the earlier one, so " Shop"
            // and "Shop" share an entry.
            GetOrCreateContext(root)[key.Trim()] = model;
        }

        public static bool TryGet(VisualElement root, string key, out ILifetimeScope model)
        {
            if (root == null || string.IsNullOrWhiteSpace(key))
            {
                model = null;
                return false;
            }

            // A lookup never creates a context, so a miss leaves the map unchanged.
            if (Contexts.TryGetValue(root, out var context))
                return context.TryGetValue(key.Trim(), out model);

            model = null;
            return false;
        }

        public static bool TryGetForElement(VisualElement element, string key, out ILifetimeScope model)
        {
            // Walks up from the element through its ancestors, so a model registered on any of them
            // is found; an element under no registered root finds nothing.
            for (var root = element; root != null; root = root.parent)
            {
                // The closest match wins, so a model registered on the element itself shadows one
                // registered on a parent under the same key.
                if (TryGet(root, key, out model))
                    return true;
            }

            model = null;
            return false;
        }

        public static void Unregister(VisualElement root, string key, ILifetimeScope model)
        {
            if (root == null || model == null)
                return;

            if (string.IsNullOrWhiteSpace(key))
                return;

            if (!Contexts.TryGetValue(root, out var context))
                return;

            var normalizedKey = key.Trim();
            // The entry is removed only when it still holds this exact instance, so a late
            // unregister cannot remove a newer model stored under the same key.
            if (context.TryGetValue(normalizedKey, out var existing) && ReferenceEquals(existing, model))
                context.Remove(normalizedKey);
        }

        public static void Clear(VisualElement root)
        {
            if (root == null)
                return;

            // Only this root's entries are dropped; descendants keep their own registrations.
            Contexts.Remove(root);
        }

        private static Dictionary<string, ILifetimeScope> GetOrCreateContext(VisualElement root)
        {
            if (!Contexts.TryGetValue(root, out var context))
            {
                context = new Dictionary<string, ILifetimeScope>(StringComparer.Ordinal);
                Contexts[root] = context;
            }

            return context;
        }
    }
}
