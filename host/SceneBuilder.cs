using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Builds a scene in code the way Unity loads one: objects are made under an inactive root, their
    /// serialized fields are set, then the root is activated so Awake and OnEnable run in order.
    /// Components are named by type (the scene file's script references); a serialized reference
    /// the builder doesn't set is filled with the scene's only component of the field's type.
    /// </summary>
    public sealed class SceneBuilder
    {
        private static readonly Assembly App = typeof(Libraries.FailureType).Assembly;
        private readonly GameObject _root;
        private readonly List<string> _missing = new List<string>();

        public SceneBuilder(string name)
        {
            _root = new GameObject(name);
            _root.SetActive(false);
        }

        public IReadOnlyList<string> Missing => _missing;

        public static Type TypeOf(string fullName) =>
            App.GetType(fullName) ?? typeof(GameObject).Assembly.GetType(fullName);

        /// <summary>A child object with the named components (types not in the build are reported and skipped).</summary>
        public GameObject Add(string name, Transform parent, params string[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent ?? _root.transform, false);
            foreach (var typeName in components)
            {
                var type = TypeOf(typeName);
                if (type == null) _missing.Add(typeName);
                else go.AddComponent(type);
            }
            return go;
        }

        public GameObject Add(string name, params string[] components) => Add(name, null, components);

        public static Component Get(GameObject go, string typeName) =>
            go.GetComponents<Component>().FirstOrDefault(c => c.GetType().FullName == typeName);

        /// <summary>Sets a serialized field (or a [field: SerializeField] property's backing field) by name.</summary>
        public static void Set(object target, string field, object value)
        {
            if (target == null) return;
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        ?? t.GetField($"<{field}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f == null) continue;
                f.SetValue(target, value is string s && f.FieldType.IsEnum ? Enum.Parse(f.FieldType, s) : value);
                return;
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        /// <summary>Fills unset serialized references with the scene's only component of that type, then activates the scene.</summary>
        public GameObject Activate()
        {
            var components = _root.GetComponentsInChildren<Component>(true);
            foreach (var component in components)
            {
                for (var t = component.GetType(); t != null && t.Assembly != typeof(GameObject).Assembly; t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var serialized = f.IsPublic || f.IsDefined(typeof(SerializeField));
                        if (!serialized || !typeof(Component).IsAssignableFrom(f.FieldType) || f.GetValue(component) is Component) continue;
                        var candidates = components.Where(c => f.FieldType.IsInstanceOfType(c) && c != component).ToArray();
                        if (candidates.Length == 1) f.SetValue(component, candidates[0]);
                    }
                }
            }
            _root.SetActive(true);
            return _root;
        }
    }
}
