/*
 * Binds UI Toolkit elements to members of a UniMob model through each element's bindingPath.
 * BindTree walks a subtree. For every BindableElement whose path resolves to a cached
 * BindingAccessor, it starts a reaction that pushes the model value into the element, either
 * through the element's SetValueWithoutNotify or, for text elements without one, through its text.
 * When the path ends in a writable member and the element has a typed value, a ChangeEvent
 * callback is also registered through reflection, so edits flow back into the model. Each reaction
 * deactivation and callback removal goes into the caller's unbinders list, which the caller must
 * invoke to tear the bindings down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.UIElements;
using UniMob;
using UnityEngine;

namespace UI.Bindings
{
    internal static class UniMobBinder
    {
        /// <summary>
        /// Keyed by the model type's full name plus the path, for example
        /// "Game.PlayerModel:Stats.Health". Only successful resolutions are stored, so a path that
        /// fails is resolved again on every bind attempt.
        /// </summary>
        private static readonly Dictionary<string, BindingAccessor> AccessorCache = new();

        /// <summary>
        /// A null root or model binds nothing and adds no unbinders. The list is only appended to
        /// here and never cleared, so clearing it stays with the caller.
        /// </summary>
        public static void BindTree(VisualElement root, ILifetimeScope model, List<Action> unbinders)
        {
            if (root == null || model == null)
            {
                return;
            }

            BindElementRecursive(root, model, unbinders);
        }

        private static void BindElementRecursive(
            VisualElement element,
            ILifetimeScope model,
            List<Action> unbinders
        )
        {
            if (element is BindableElement bindableElement)
            {
                BindElement(bindableElement, model, unbinders);
            }

            // hierarchy.Children() walks the element's physical children, including internal ones,
            // not only its content container. A nested UniMobBindingRoot is skipped together with
            // its whole subtree because it binds its own model. The root passed to BindTree is
            // still bound itself, even when it is a UniMobBindingRoot.
            foreach (var child in element.hierarchy.Children())
            {
                if (child is UniMobBindingRoot)
                {
                    continue;
                }

                BindElementRecursive(child, model, unbinders);
            }
        }

        private static void BindElement(
            BindableElement element,
            ILifetimeScope model,
            List<Action> unbinders
        )
        {
            var path = element.bindingPath;
            // Elements with no path are left alone. Paths are trimmed, so " Stats.Health " and
            // "Stats.Health" resolve to the same accessor.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            path = path.Trim();
            // Resolution uses the model's runtime type, so members declared only on a subclass are
            // found. An unresolved path logs one warning per distinct message and leaves the
            // element unbound.
            if (!TryGetAccessor(model.GetType(), path, out var accessor))
            {
                WarnOnce($"UniMobBinder: Binding path '{path}' not found on {model.GetType().Name}.");
                return;
            }

            TextElement textElement = element as TextElement;
            // Both results are null when the element has no public value property with a matching
            // SetValueWithoutNotify. In that case updates fall back to text and no two-way binding
            // is made.
            var elementValueType = GetElementValueType(element, out var setValueWithoutNotify);
            // The getter reads through the accessor inside the reaction, so UniMob tracks what the
            // path touches and reruns the effect when it changes. The reaction ends with the
            // model's Lifetime as well as through the Deactivate call added below.
            var reaction = Atom.Reaction(
                model.Lifetime,
                () => accessor.GetValue(model),
                value => ApplyValue(textElement, element, setValueWithoutNotify, elementValueType, value),
                null,
                true
            );
            unbinders.Add(reaction.Deactivate);

            // Two-way binding needs both a settable last member on the path and a typed element
            // value. A Label bound to a writable property therefore stays one-way.
            if (accessor.CanWrite && setValueWithoutNotify != null && elementValueType != null)
            {
                if (TryRegisterTwoWayBinding(element, accessor, model, elementValueType, out var unbind))
                {
                    unbinders.Add(unbind);
                }
            }
        }

        /// <summary>
        /// Looks for a public instance property named value, such as bool on a Toggle or string on
        /// a TextField. It then looks for a SetValueWithoutNotify overload that takes exactly that
        /// type. If either is missing it returns null and leaves the method null.
        /// </summary>
        private static Type GetElementValueType(VisualElement element, out MethodInfo setValueWithoutNotify)
        {
            setValueWithoutNotify = null;
            var elementType = element.GetType();
            var valueProperty = elementType.GetProperty("value", BindingFlags.Instance | BindingFlags.Public);
            if (valueProperty == null)
            {
                return null;
            }

            var valueType = valueProperty.PropertyType;
            setValueWithoutNotify = elementType.GetMethod(
                "SetValueWithoutNotify",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new[] { valueType },
                null
            );

            return setValueWithoutNotify == null ? null : valueType;
        }

        private static void ApplyValue(
            TextElement textElement,
            BindableElement element,
            MethodInfo setValueWithoutNotify,
            Type elementValueType,
            object value
        )
        {
            // Elements with a typed value never fall back to text. A value that fails TryConvert
            // is dropped and the element keeps its previous value. SetValueWithoutNotify raises no
            // ChangeEvent, so writing the model value into the element does not echo back through
            // the two-way callback.
            if (setValueWithoutNotify != null && elementValueType != null)
            {
                if (TryConvert(value, elementValueType, out var converted))
                {
                    setValueWithoutNotify.Invoke(element, new[] { converted });
                }

                return;
            }

            if (textElement != null)
            {
                // Text elements get the invariant-culture string, and a null value clears the
                // text.
                textElement.text = FormatValue(value);
            }
        }

        private static bool TryRegisterTwoWayBinding(
            BindableElement element,
            BindingAccessor accessor,
            ILifetimeScope model,
            Type elementValueType,
            out Action unbind
        )
        {
            unbind = null;
            // Both generic callback methods are looked up once, when the type initializes. If
            // either was not found, the binding stays one-way.
            if (RegisterCallbackMethod == null || UnregisterCallbackMethod == null)
            {
                return false;
            }

            // Incoming element values are converted to the declared type of the path's last
            // member. A failed conversion, such as "abc" for an int, leaves the model unchanged.
            void SetValue(object newValue)
            {
                if (!TryConvert(newValue, accessor.ValueType, out var converted))
                {
                    return;
                }

                accessor.SetValue(model, converted);
            }

            var handler = new ChangeEventHandler(SetValue);
            return TryRegisterChangeCallback(element, elementValueType, handler, out unbind);
        }

        private static bool TryRegisterChangeCallback(
            CallbackEventHandler element,
            Type valueType,
            ChangeEventHandler handler,
            out Action unregister
        )
        {
            unregister = null;
            // Builds ChangeEvent<T> and EventCallback<ChangeEvent<T>> for the element's value type
            // T. It then closes the generic OnChange<T> over the same T so the delegate matches
            // RegisterCallback<ChangeEvent<T>>.
            var changeEventType = typeof(ChangeEvent<>).MakeGenericType(valueType);
            var callbackType = typeof(EventCallback<>).MakeGenericType(changeEventType);
            var method = typeof(ChangeEventHandler)
                .GetMethod(nameof(ChangeEventHandler.OnChange), BindingFlags.Instance | BindingFlags.Public);
            if (method == null)
            {
                return false;
            }

            var genericMethod = method.MakeGenericMethod(valueType);
            var callback = Delegate.CreateDelegate(callbackType, handler, genericMethod);

            var register = RegisterCallbackMethod.MakeGenericMethod(changeEventType);
            register.Invoke(element, new object[] { callback, TrickleDown.NoTrickleDown });

            // The unregister action closes UnregisterCallback over the same event type. It passes
            // the same captured callback and TrickleDown phase that were used when registering.
            unregister = () =>
            {
                var unregisterMethod = UnregisterCallbackMethod.MakeGenericMethod(changeEventType);
                unregisterMethod.Invoke(element, new object[] { callback, TrickleDown.NoTrickleDown });
            };

            return true;
        }

        private static bool TryGetAccessor(Type rootType, string path, out BindingAccessor accessor)
        {
            var cacheKey = rootType.FullName + ":" + path;
            if (AccessorCache.TryGetValue(cacheKey, out accessor))
            {
                return true;
            }

            if (!BindingAccessor.TryCreate(rootType, path, out accessor))
            {
                return false;
            }

            AccessorCache[cacheKey] = accessor;
            return true;
        }

        private static readonly HashSet<string> WarningCache = new();

        /// <summary>
        /// Deduplicates by exact message text for the life of the process. The same bad path on the
        /// same model type therefore warns once, however many elements or rebinds hit it.
        /// </summary>
        private static void WarnOnce(string message)
        {
            if (WarningCache.Add(message))
            {
                Debug.LogWarning(message);
            }
        }

        private static readonly MethodInfo RegisterCallbackMethod = GetCallbackMethod("RegisterCallback");

        private static readonly MethodInfo UnregisterCallbackMethod = GetCallbackMethod("UnregisterCallback");

        /// <summary>
        /// CallbackEventHandler has several RegisterCallback and UnregisterCallback overloads. This
        /// picks the generic definition with exactly two parameters whose second is TrickleDown,
        /// which excludes the overload that also takes user arguments. It returns null if none
        /// match.
        /// </summary>
        private static MethodInfo GetCallbackMethod(string name)
        {
            return typeof(CallbackEventHandler)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(method =>
                {
                    if (method.Name != name)
                    {
                        return false;
                    }

                    if (!method.IsGenericMethodDefinition)
                    {
                        return false;
                    }

                    var parameters = method.GetParameters();
                    if (parameters.Length != 2)
                    {
                        return false;
                    }

                    return parameters[1].ParameterType == typeof(TrickleDown);
                });
        }

        /// <summary>
        /// IFormattable values use the invariant culture, so 1234.5f becomes "1234.5" whatever the
        /// device locale. Null becomes an empty string.
        /// </summary>
        private static string FormatValue(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }

            return value.ToString();
        }

        /// <summary>
        /// Checks run in this order: Nullable targets, null input, input already of the target
        /// type, enums, string targets, then Convert.ChangeType with the invariant culture. A
        /// failed conversion returns false instead of throwing.
        /// </summary>
        private static bool TryConvert(object input, Type targetType, out object value)
        {
            value = null;
            var nullableType = Nullable.GetUnderlyingType(targetType);
            if (nullableType != null)
            {
                // For an int? target, null or "" yields null and succeeds. Any other input is
                // converted to int, so "5" gives 5.
                if (input == null || (input is string text && string.IsNullOrEmpty(text)))
                {
                    value = null;
                    return true;
                }

                return TryConvert(input, nullableType, out value);
            }

            if (input == null)
            {
                // Null into a non-nullable value type yields its default, such as 0 for int or
                // false for bool, and counts as success.
                value = targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
                return true;
            }

            if (targetType.IsInstanceOfType(input))
            {
                value = input;
                return true;
            }

            if (targetType.IsEnum)
            {
                // Enum names parse case-insensitively, so "green" matches Green. Non-string inputs
                // such as integers go through Enum.ToObject, and an exception from it is reported
                // as failure.
                if (input is string enumText)
                {
                    if (Enum.TryParse(targetType, enumText, true, out var enumValue))
                    {
                        value = enumValue;
                        return true;
                    }

                    return false;
                }

                try
                {
                    value = Enum.ToObject(targetType, input);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            if (targetType == typeof(string))
            {
                // Every value can be formatted, so string targets never fail.
                value = FormatValue(input);
                return true;
            }

            try
            {
                // Handles IConvertible inputs, for example "3.5" to float 3.5. An empty string to
                // int throws FormatException and is returned as false.
                value = Convert.ChangeType(input, targetType, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Resolves a dotted path such as "Stats.Health" into a chain of public instance properties or
    /// fields. The chain is fixed at creation against declared member types, and values are read
    /// and written through it by reflection.
    /// </summary>
    internal sealed class BindingAccessor
    {
        private readonly MemberInfo[] _members;
        private readonly bool _canWrite;

        public Type ValueType { get; }
        public bool CanWrite => _canWrite;

        private BindingAccessor(MemberInfo[] members, Type valueType, bool canWrite)
        {
            _members = members;
            ValueType = valueType;
            _canWrite = canWrite;
        }

        /// <summary>
        /// Reads each member in turn from the root. A null link returns null instead of throwing,
        /// so "Stats.Health" reads null while Stats is null.
        /// </summary>
        public object GetValue(object root)
        {
            var current = root;
            foreach (var member in _members)
            {
                if (current == null)
                {
                    return null;
                }

                current = GetMemberValue(current, member);
            }

            return current;
        }

        /// <summary>
        /// Walks to the owner of the last member and writes there; struct links along the way are
        /// copied back into their owners. If any link is null, nothing is written.
        /// </summary>
        public void SetValue(object root, object value)
        {
            if (!_canWrite)
            {
                return;
            }

            var current = root;
            // owners[i] holds the object on which member i is read. Only the first Length-1 slots
            // are filled; the owner of the last member is left in current.
            var owners = new object[_members.Length];
            for (var i = 0; i < _members.Length - 1; i++)
            {
                if (current == null)
                {
                    return;
                }

                owners[i] = current;
                current = GetMemberValue(current, _members[i]);
            }

            if (current == null)
            {
                return;
            }

            // For "Position.X" where Position is a struct on root, owners[0] is root and current
            // is a boxed copy of Position. X is set on that copy, and the loop below writes the
            // copy back through Position. Write-back stops at the first reference-type owner or
            // the first member that cannot be set.
            SetMemberValue(current, _members[^1], value);

            // A struct link is a boxed copy, so it is stored back into its owner.
            for (var i = _members.Length - 2;
                 i >= 0 && current.GetType().IsValueType && CanSetMember(_members[i]);
                 i--)
            {
                SetMemberValue(owners[i], _members[i], current);
                current = owners[i];
            }
        }

        /// <summary>
        /// Splits on '.' without trimming segments, so an empty segment from "a..b" or " Health"
        /// with a space finds no member and fails. Each later segment is looked up on the declared
        /// type of the previous member. ValueType is the last member's declared type, and
        /// writability depends on that member alone.
        /// </summary>
        public static bool TryCreate(Type rootType, string path, out BindingAccessor accessor)
        {
            accessor = null;
            var parts = path.Split('.', StringSplitOptions.None);
            if (parts.Length == 0)
            {
                return false;
            }

            var members = new MemberInfo[parts.Length];
            Type currentType = rootType;
            var i=0;
            var exist=true;
            foreach (var part in parts)
            {
                var member = FindMember(currentType, part);
                if (member == null)
                {
                    exist = false;
                    break;
                }

                members[i] = member;
                currentType = GetMemberType(member);
                if((members[i]==null) || (currentType == null)){
                    exist = false;
                    break;
                }
                i++;
            }

            if(exist==false){
                accessor = null;
                return false;
            }

            var canWrite = CanSetMember(members[^1]);
            accessor = new BindingAccessor(members, currentType, canWrite);
            return true;
        }

        private static MemberInfo FindMember(Type type, string name)
        {
            // A property wins over a field of the same name. A property without a getter is
            // skipped, and the name then falls through to the field lookup.
            var prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (prop != null && prop.GetMethod != null)
            {
                return prop;
            }

            return type.GetField(name, BindingFlags.Instance | BindingFlags.Public);
        }

        private static Type GetMemberType(MemberInfo member)
        {
            return member switch
            {
                PropertyInfo prop => prop.PropertyType,
                FieldInfo field => field.FieldType,
                _ => null
            };
        }

        /// <summary>
        /// A property needs a public setter, and a field must not be readonly.
        /// </summary>
        private static bool CanSetMember(MemberInfo member)
        {
            return member switch
            {
                PropertyInfo prop => prop.SetMethod != null && prop.SetMethod.IsPublic,
                FieldInfo field => !field.IsInitOnly,
                _ => false
            };
        }

        private static object GetMemberValue(object target, MemberInfo member)
        {
            return member switch
            {
                PropertyInfo prop => prop.GetValue(target),
                FieldInfo field => field.GetValue(target),
                _ => null
            };
        }

        private static void SetMemberValue(object target, MemberInfo member, object value)
        {
            switch (member)
            {
                case PropertyInfo prop:
                    prop.SetValue(target, value);
                    break;
                case FieldInfo field:
                    field.SetValue(target, value);
                    break;
            }
        }
    }

    /// <summary>
    /// Bridges a typed ChangeEvent&lt;T&gt; to an untyped setter. One instance serves any value
    /// type once the generic OnChange is closed by reflection.
    /// </summary>
    internal sealed class ChangeEventHandler
    {
        private readonly Action<object> _setter;

        public ChangeEventHandler(Action<object> setter)
        {
            _setter = setter;
        }

        /// <summary>
        /// Only newValue is forwarded; previousValue is ignored.
        /// </summary>
        public void OnChange<T>(ChangeEvent<T> evt)
        {
            _setter?.Invoke(evt.newValue);
        }
    }
}
