// Stand-in for small parts of Unity outside the core: UnityEngine.Rendering (IndexFormat,
// ShadowCastingMode, RenderQueue, BlendMode), UnityEngine.U2D (SpriteAtlas), UnityEngine.Serialization
// (FormerlySerializedAs), UnityEngine.SceneManagement (Scene, SceneManager: loading a scene again),
// UnityEngine.Device (Application), Unity.Collections.LowLevel.Unsafe (UnsafeUtility) and
// UnityEngine.TextAnchor, which UI Toolkit styles take. Several are only imported (or aliased) by the
// code, never used: those namespaces hold one empty type so that they exist.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight,
        MiddleLeft, MiddleCenter, MiddleRight,
        LowerLeft, LowerCenter, LowerRight,
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        private readonly List<Sprite> _sprites = new List<Sprite>();

        /// <summary>A placeholder atlas from Resources holds no sprites; the host registers filled ones.</summary>
        public SpriteAtlas() { }
        public SpriteAtlas(params Sprite[] sprites) => _sprites.AddRange(sprites);

        public int spriteCount => _sprites.Count;

        public int GetSprites(Sprite[] sprites)
        {
            var n = Math.Min(sprites.Length, _sprites.Count);
            for (var i = 0; i < n; i++) sprites[i] = _sprites[i];
            return n;
        }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) => this.oldName = oldName;
        public string oldName { get; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(string name) => this.name = name;

        public string name { get; }
    }

    /// <summary>
    /// One scene at a time: loading a scene destroys the loaded scene's objects, then the host's builder
    /// makes the named scene (Unity reads its scene file), whose objects wake.
    /// </summary>
    public static class SceneManager
    {
        /// <summary>Builds a scene's objects by the scene's name; the host sets it (none in a test without a scene).</summary>
        public static Action<string> Builder;

        private static Scene _active;

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName)
        {
            foreach (var go in UnityEngine.Scene.Objects.ToArray()) Object.Destroy(go);
            _active = new Scene(sceneName);
            Builder?.Invoke(sceneName);
        }
    }
}

namespace UnityEngine.Device
{
    public static class Application { }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility { }
}
