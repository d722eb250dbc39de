// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): UXML. The attributes are plain markers;
// VisualTreeAsset reads UXML text and builds the elements it names: built-in controls and the
// [UxmlElement] classes of the loaded assemblies, with name, class, text and their UXML attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class UxmlElementAttribute : Attribute
    {
        public readonly string name;
        public UxmlElementAttribute(string name = null) => this.name = name;
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class UxmlAttributeAttribute : Attribute
    {
        public string name { get; set; }
        public UxmlAttributeAttribute(string name = null) => this.name = name;
    }

    /// <summary>What Unity's UXML code generation puts in each [UxmlElement] class: a factory.</summary>
    [Serializable]
    public abstract class UxmlSerializedData
    {
        public abstract object CreateInstance();
    }

    /// <summary>A UXML document; Instantiate/CloneTree build a fresh copy of its elements each time.</summary>
    public class VisualTreeAsset : ScriptableObject
    {
        private XElement _root;

        // Lets Resources.Load<VisualTreeAsset> read .uxml files; runs when the stand-in assembly loads.
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void RegisterWithResources() => Resources.TextReaders[typeof(VisualTreeAsset)] = text => FromUxml(text);

        public static VisualTreeAsset FromUxml(string uxml)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset._root = XDocument.Parse(uxml).Root;
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        public TemplateContainer CloneTree() => Instantiate();

        /// <summary>Adds the document's top elements to target; each is built with its children before it is added.</summary>
        public void CloneTree(VisualElement target)
        {
            if (_root != null) AddChildren(target, _root);
        }

        /// <summary>Adds the node's child elements (and style sheets) to target.</summary>
        private static void AddChildren(VisualElement target, XElement node)
        {
            foreach (var child in node.Elements())
            {
                if (child.Name.LocalName == "Style")
                {
                    AddStyle(target, child);
                    continue;
                }
                var built = Build(child);
                if (built != null) target.Add(built);
            }
        }

        private static void AddStyle(VisualElement target, XElement node)
        {
            var sheet = CreateInstance<StyleSheet>();
            // Unlike Unity, which loads the referenced USS, this stub adds an empty StyleSheet
            // that carries only the src or path text as its name.
            sheet.name = (string)node.Attribute("src") ?? (string)node.Attribute("path") ?? "";
            target.styleSheets.Add(sheet);
        }

        private static VisualElement Build(XElement node)
        {
            var type = UxmlTypes.Find(node.Name.NamespaceName, node.Name.LocalName);
            if (type == null)
            {
                // A Template declaration is skipped silently and builds nothing, unlike Unity,
                // where it makes a template available to instance elements in the same document.
                if (node.Name.LocalName != "Template") Debug.LogWarning($"UXML: unknown element <{node.Name.LocalName}>, skipped");
                return null;
            }
            VisualElement element;
            try
            {
                // As `new T()` in Unity's generated factory: a constructor whose parameters all have defaults.
                var ctor = UxmlTypes.DefaultConstructor(type);
                element = (VisualElement)ctor.Invoke(ctor.GetParameters().Select(p => p.DefaultValue).ToArray());
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            foreach (var attribute in node.Attributes())
            {
                if (attribute.IsNamespaceDeclaration) continue;
                SetAttribute(element, attribute.Name.LocalName, attribute.Value);
            }
            AddChildren(element, node);
            return element;
        }

        private static void SetAttribute(VisualElement element, string name, string value)
        {
            switch (name)
            {
                case "name":
                    element.name = value;
                    return;
                case "class":
                    foreach (var c in value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) element.AddToClassList(c);
                    return;
                // The inline style attribute is ignored in this stub, unlike Unity, which applies
                // its declarations to the element's inline style.
                case "style":
                    return;
            }

            var member = FindMember(element.GetType(), name);
            if (member == null) return;
            var memberType = member is PropertyInfo p ? p.PropertyType : ((FieldInfo)member).FieldType;
            object converted;
            try
            {
                converted = Convert(value, memberType);
            }
            catch (FormatException)
            {
                Debug.LogWarning($"UXML: cannot read '{value}' for {name} of {element.GetType().Name}");
                return;
            }
            if (member is PropertyInfo property) property.SetValue(element, converted);
            else ((FieldInfo)member).SetValue(element, converted);
        }

        /// <summary>A [UxmlAttribute] member named so (explicitly or by its name in kebab case), else a public property of that name in camel case.</summary>
        private static MemberInfo FindMember(Type type, string attributeName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var m in t.GetMembers(flags | BindingFlags.DeclaredOnly))
                {
                    if (m is not PropertyInfo && m is not FieldInfo) continue;
                    var uxml = m.GetCustomAttribute<UxmlAttributeAttribute>();
                    if (uxml == null) continue;
                    if ((uxml.name ?? KebabCase(m.Name)) == attributeName && Writable(m)) return m;
                }
            }
            var camel = string.Concat(attributeName.Split('-').Select((part, i) => i == 0 || part.Length == 0 ? part : char.ToUpperInvariant(part[0]) + part.Substring(1)));
            var builtIn = type.GetProperty(camel, BindingFlags.Instance | BindingFlags.Public);
            return builtIn != null && builtIn.CanWrite && builtIn.GetSetMethod() != null ? builtIn : null;
        }

        private static bool Writable(MemberInfo m) => m is FieldInfo || m is PropertyInfo p && p.CanWrite;

        private static string KebabCase(string name) =>
            string.Concat(name.Select((ch, i) => char.IsUpper(ch) ? (i > 0 ? "-" : "") + char.ToLowerInvariant(ch) : ch.ToString()));

        private static object Convert(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(int)) return int.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(long)) return long.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(value, CultureInfo.InvariantCulture);
            if (type.IsEnum)
            {
                var plain = value.Replace("-", "");
                if (Enum.TryParse(type, plain, true, out var e)) return e;
                throw new FormatException();
            }
            if (type == typeof(Color))
            {
                if (ColorUtility.TryParseHtmlString(value, out var color)) return color;
                throw new FormatException();
            }
            throw new FormatException();
        }
    }

    /// <summary>Element types by UXML tag: full name (namespace from the tag's xmlns, or a dotted tag), [UxmlElement] name, or short name.</summary>
    internal static class UxmlTypes
    {
        private static Dictionary<string, Type> _byFullName;
        private static Dictionary<string, List<Type>> _byShortName;
        private static int _assemblyCount;

        public static Type Find(string xmlNamespace, string localName)
        {
            Index();
            if (!string.IsNullOrEmpty(xmlNamespace) && _byFullName.TryGetValue(xmlNamespace + "." + localName, out var type)) return type;
            if (_byFullName.TryGetValue(localName, out type)) return type;
            var shortName = localName.Substring(localName.LastIndexOf('.') + 1);
            if (!_byShortName.TryGetValue(shortName, out var candidates)) return null;
            var builtIn = candidates.FirstOrDefault(t => t.Namespace == "UnityEngine.UIElements");
            if (builtIn != null) return builtIn;
            if (candidates.Count > 1) Debug.LogWarning($"UXML: <{localName}> may be {string.Join(" or ", candidates.Select(t => t.FullName))}; took the first (write the full name)");
            return candidates[0];
        }

        public static ConstructorInfo DefaultConstructor(Type type) =>
            type.GetConstructors().OrderBy(c => c.GetParameters().Length).FirstOrDefault(c => c.GetParameters().All(p => p.HasDefaultValue));

        private static void Index()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (_byFullName != null && assemblies.Length == _assemblyCount) return;
            _assemblyCount = assemblies.Length;
            _byFullName = new Dictionary<string, Type>();
            _byShortName = new Dictionary<string, List<Type>>();
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (!typeof(VisualElement).IsAssignableFrom(t) || t.IsAbstract || t.IsGenericTypeDefinition || DefaultConstructor(t) == null) continue;
                    if (t.Assembly != typeof(VisualElement).Assembly && t.GetCustomAttribute<UxmlElementAttribute>() == null) continue;
                    _byFullName[t.FullName.Replace('+', '.')] = t;
                    var names = new List<string> { t.Name };
                    var custom = t.GetCustomAttribute<UxmlElementAttribute>()?.name;
                    if (!string.IsNullOrEmpty(custom)) names.Add(custom);
                    foreach (var n in names)
                    {
                        if (!_byShortName.TryGetValue(n, out var list)) _byShortName[n] = list = new List<Type>();
                        if (!list.Contains(t)) list.Add(t);
                    }
                }
            }
        }
    }
}
