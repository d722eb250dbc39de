using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Host
{
    /// <summary>
    /// The host's display and touch: runs the frame loop and turns console commands into the
    /// events the apps listen for (show, click, set, key, tap, wait, menu, page, quit).
    /// </summary>
    public sealed class HostConsole
    {
        public const float FrameTime = 1f / 60f;
        private readonly TextWriter _out;

        public HostConsole(TextWriter output) => _out = output;

        /// <summary>
        /// Runs frames faster than real time (a test's wait), pausing three milliseconds a
        /// frame so work on other threads (file writes, calculations) keeps up.
        /// </summary>
        public static void RunFor(float milliseconds)
        {
            var frames = Math.Max(1, (int)Math.Ceiling(milliseconds / 1000f / FrameTime));
            for (var i = 0; i < frames && !Application.isQuitting; i++)
            {
                EngineLoop.RunFrame(FrameTime);
                Thread.Sleep(3);
            }
        }

        /// <summary>Runs frames at the frame rate until the milliseconds of real time have passed (the console's `wait`).</summary>
        private static void RunRealTime(float milliseconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (var frame = 1; clock.ElapsedMilliseconds < milliseconds && !Application.isQuitting; frame++)
            {
                EngineLoop.RunFrame(FrameTime);
                var ahead = (int)(frame * FrameTime * 1000 - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }

        /// <summary>Reads commands from the input until quit or its end, running frames in real time between them.</summary>
        public void Run(TextReader input)
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            while (!Application.isQuitting)
            {
                if (lines.TryTake(out var command, (int)(FrameTime * 1000)))
                {
                    Execute(command);
                    RunFor(100);
                }
                else if (lines.IsAddingCompleted) Execute("quit");
                else EngineLoop.RunFrame(FrameTime);
            }
        }

        public void Execute(string command)
        {
            var parts = command.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) return;
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            EngineLoop.MarkInput();
            switch (parts[0].ToLowerInvariant())
            {
                case "show": _out.Write(Show()); break;
                case "click": Report(Click(arg), $"no visible enabled element '{arg}'"); break;
                case "set":
                    var nameValue = arg.Split(' ', 2);
                    Report(Set(nameValue[0], nameValue.Length > 1 ? nameValue[1] : ""), $"no text field '{nameValue[0]}'");
                    break;
                case "key": Report(Key(arg), $"no key '{arg}'"); break;
                case "tap": Report(Tap(arg), $"no object '{arg}'"); break;
                case "wait": RunRealTime(float.TryParse(arg, out var ms) ? ms : 1000); break;
                case "menu": Report(Scene.RunContextMenu(arg), $"no menu item '{arg}'"); break;
                case "page": // a message from the open web page, e.g. page uniwebview://key?v=KEY
                    var webView = UnityEngine.Object.FindFirstObjectByType<UniWebView>();
                    Report(webView != null, "no open web page"); webView?.ReceiveMessage(arg); break;
                case "quit": Application.Quit(); break;
                default: _out.WriteLine($"? unknown command '{parts[0]}'"); break;
            }
            _out.Flush();
        }

        private void Report(bool done, string failure)
        {
            if (!done) _out.WriteLine("? " + failure);
        }

        private static VisualElement[] Roots() =>
            UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                .Select(d => d.rootVisualElement).Where(r => r != null).ToArray();

        private static bool IsShown(VisualElement e) =>
            e.resolvedStyle.display != DisplayStyle.None && e.resolvedStyle.visibility != Visibility.Hidden && e.visible;

        public static string Show()
        {
            var text = new StringBuilder();
            foreach (var root in Roots()) Print(root, 0, text);
            return text.ToString();
        }

        private static void Print(VisualElement e, int depth, StringBuilder text)
        {
            if (!IsShown(e)) return;
            var label = Describe(e);
            if (label != null)
            {
                text.Append(' ', depth * 2).Append(label).AppendLine();
                depth++;
            }
            foreach (var child in e.hierarchy.Children()) Print(child, depth, text);
        }

        private static string Describe(VisualElement e)
        {
            var content = TextOf(e);
            if (string.IsNullOrEmpty(e.name) && string.IsNullOrEmpty(content) && !(e is Button) && !(e is TextField)) return null;
            var line = e.GetType().Name;
            if (!string.IsNullOrEmpty(e.name)) line += $" #{e.name}";
            if (!string.IsNullOrEmpty(content)) line += $" \"{content.Replace("\n", " ")}\"";
            if (!e.enabledInHierarchy) line += " [disabled]";
            return line;
        }

        private static string TextOf(VisualElement e) => e switch
        {
            TextField field => field.value,
            TextElement t => t.text,
            _ => null,
        };

        /// <summary>
        /// The first shown element whose name or text is the given one (names first); ".CLASS" is the
        /// first with that class (e.g. ".ES", a language item that shows only a flag); "TEXT #2" or
        /// ".CLASS #2" is the second such element (e.g. the second of two "Select the unit" buttons).
        /// </summary>
        public static VisualElement Find(string nameOrText, Func<VisualElement, bool> filter = null)
        {
            var all = Roots().SelectMany(r => Walk(r)).Where(e => filter == null || filter(e)).ToList();
            var hash = nameOrText.LastIndexOf(" #", StringComparison.Ordinal);
            if (hash > 0 && int.TryParse(nameOrText.Substring(hash + 2), out var nth) && nth > 0)
            {
                var text = nameOrText.Substring(0, hash);
                return all.Where(e => e.name == text || (text.StartsWith(".") && e.ClassListContains(text.Substring(1)))
                        || string.Equals(TextOf(e)?.Trim(), text, StringComparison.OrdinalIgnoreCase))
                    .Skip(nth - 1).FirstOrDefault();
            }
            return all.FirstOrDefault(e => e.name == nameOrText)
                ?? all.FirstOrDefault(e => nameOrText.StartsWith(".") && e.ClassListContains(nameOrText.Substring(1)))
                ?? all.FirstOrDefault(e => string.Equals(TextOf(e)?.Trim(), nameOrText, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(e => TextOf(e)?.Contains(nameOrText, StringComparison.OrdinalIgnoreCase) == true);
        }

        private static System.Collections.Generic.IEnumerable<VisualElement> Walk(VisualElement e)
        {
            if (!IsShown(e)) yield break;
            yield return e;
            foreach (var child in e.hierarchy.Children())
            {
                foreach (var d in Walk(child)) yield return d;
            }
        }

        public static bool Click(string nameOrText)
        {
            var target = Find(nameOrText, e => e.enabledInHierarchy);
            if (target == null) return false;
            // An action button's caption (or the action button itself) stands for its button; a disabled one takes no click.
            if ((target as ActionButton ?? target.parent as ActionButton)?.Q<Button>() is Button own) target = own;
            if (!target.enabledInHierarchy) return false;
            using (var down = PointerDownEvent.GetPooled()) { down.target = target; target.SendEvent(down); }
            using (var up = PointerUpEvent.GetPooled()) { up.target = target; target.SendEvent(up); }
            using (var click = ClickEvent.GetPooled()) { click.target = target; target.SendEvent(click); }
            return true;
        }

        public static bool Set(string name, string value)
        {
            if (!(Find(name, e => e is TextField) is TextField field)) return false;
            field.value = value;
            return true;
        }

        public static bool Key(string key)
        {
            if (!Enum.TryParse<Key>(key, true, out var parsed)) return false;
            Keyboard.current.Press(parsed);
            BluetoothUnits.Turn(parsed);
            return true;
        }

        /// <summary>A tap on a named 3D object: its collider answers the next raycast, and its pointer handlers get down and up.</summary>
        public static bool Tap(string objectName)
        {
            var target = Scene.Objects.FirstOrDefault(o => o && o.activeInHierarchy && o.name == objectName);
            if (target == null) return false;
            var collider = target.GetComponent<Collider>();
            if (collider != null) Physics.SetTapTarget(collider);
            // The pointer is pressed over the object too, for the screens that raycast on a press.
            Pointer.current.Press(Camera.main != null ? (Vector2)Camera.main.WorldToScreenPoint(target.transform.position) : Vector2.zero);
            EventSystem.SendPointerClick(target);
            return true;
        }
    }
}
