// Stand-in for the UniWebView package: there is no browser, so the web view records what it is
// asked (URL, frame, visibility, scripts), prints the page it would show and the scripts it is sent
// with UnityEngine.Debug.Log, and takes page messages from the host through ReceiveMessage.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public enum UniWebViewTransitionEdge
{
    None,
    Bottom
}

/// <summary>A message from the page, parsed from "uniwebview://path?key=value&amp;key=value".</summary>
public class UniWebViewMessage
{
    public string RawMessage { get; }
    public string Scheme { get; }
    public string Path { get; }
    public Dictionary<string, string> Args { get; } = new Dictionary<string, string>();

    public UniWebViewMessage(string rawMessage)
    {
        RawMessage = rawMessage ?? "";
        var rest = RawMessage;
        var schemeEnd = rest.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd >= 0)
        {
            Scheme = rest.Substring(0, schemeEnd);
            rest = rest.Substring(schemeEnd + 3);
        }
        var queryStart = rest.IndexOf('?');
        Path = Uri.UnescapeDataString(queryStart >= 0 ? rest.Substring(0, queryStart) : rest).TrimEnd('/');
        if (queryStart < 0) return;
        foreach (var pair in rest.Substring(queryStart + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            var key = equals >= 0 ? pair.Substring(0, equals) : pair;
            var value = equals >= 0 ? pair.Substring(equals + 1) : "";
            Args[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value);
        }
    }
}

public static class UniWebViewHelper
{
    /// <summary>A file URL for a path relative to Application.persistentDataPath.</summary>
    public static string PersistentDataURLForPath(string path)
        => "file://" + System.IO.Path.Combine(Application.persistentDataPath, path);
}

public class UniWebView : MonoBehaviour
{
    public class Toolbar
    {
        public bool IsShowing { get; private set; }
        public void Show() => IsShowing = true;
    }

    public delegate void MessageReceivedDelegate(UniWebView webView, UniWebViewMessage message);

    private const string DocumentFolder = "Documents";

    public event MessageReceivedDelegate OnMessageReceived;

    public static bool AllowUniversalAccessFromFileURLs { get; private set; }
    public bool AllowFileAccessFromFileURLs { get; private set; }
    public Toolbar EmbeddedToolbar { get; } = new Toolbar();
    public Rect Frame { get; set; }
    public string Url { get; private set; }
    public bool IsShowing { get; private set; }
    public List<string> EvaluatedScripts { get; } = new List<string>();

    /// <summary>The documents folder under Application.persistentDataPath; relative to it when fullPath is false.</summary>
    public static string GetDocumentFolderPath(bool fullPath = true)
        => fullPath ? System.IO.Path.Combine(Application.persistentDataPath, DocumentFolder) : DocumentFolder;

    public static void SetAllowUniversalAccessFromFileURLs(bool flag) => AllowUniversalAccessFromFileURLs = flag;

    public void SetAllowFileAccessFromFileURLs(bool flag) => AllowFileAccessFromFileURLs = flag;

    public void Load(string url) => Url = url;

    public bool Show(bool fade = false, UniWebViewTransitionEdge edge = UniWebViewTransitionEdge.None, float duration = 0.4f)
    {
        IsShowing = true;
        Debug.Log($"[UniWebView] show {Url}");
        return true;
    }

    public bool Hide(bool fade = false, UniWebViewTransitionEdge edge = UniWebViewTransitionEdge.None, float duration = 0.4f, Action completionHandler = null)
    {
        IsShowing = false;
        if (completionHandler != null) EngineLoop.Post(completionHandler);
        return true;
    }

    public void EvaluateJavaScript(string jsString)
    {
        EvaluatedScripts.Add(jsString);
        Debug.Log($"[UniWebView] script {jsString}");
    }

    /// <summary>Delivers a message as if the page had opened the given uniwebview:// address (host hook).</summary>
    public void ReceiveMessage(string rawMessage)
    {
        // As in Unity, a handler's exception is logged and the frame goes on.
        try { OnMessageReceived?.Invoke(this, new UniWebViewMessage(rawMessage)); }
        catch (Exception e) { Debug.LogException(e); }
    }
}
