/*
 * Holds a private helper that returns a fresh boxed default for value types and null for reference
 * types.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Libraries.Utilities
{
    public static class Struct
    {
        private static object GetDefaultValue(Type t) =>
            t.IsValueType ? Activator.CreateInstance(t) : null;
    }
}
