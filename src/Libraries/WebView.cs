/*
 * Copies an HTML page from Resources into the persistent data folder and opens it either in the
 * system browser or in a full-screen UniWebView overlay. Page messages arrive in
 * HandleWebMessages: stream-file messages feed a shared SavingStreamBase64File, and close hides
 * and destroys the view. Send calls back into the page through a JavaScript function.
 */
using Cysharp.Threading.Tasks;
using System;
using System.IO;
using UnityEngine;

namespace Libraries
{
    public abstract class WebView : MonoBehaviour
    {
        protected UniWebView _webView;
        protected abstract string WebApplicationName { get; }
        private string _webApplicationPath;
        public string FullWebApplicationPath => Path.Combine(Application.persistentDataPath, WebApplicationName + ".html");
        public async UniTaskVoid Initialize()
        {

            WriteWebAppToPersistentDataPath();
            UniWebView.SetAllowUniversalAccessFromFileURLs(true);
            _webApplicationPath = UniWebViewHelper.PersistentDataURLForPath(WebApplicationName + ".html");
        }
        public async UniTaskVoid ShowLocal(string initialData = null)
        {
            WriteWebAppToPersistentDataPath(initialData);
            // The file is rewritten first so that the embedded INITIAL_DATA matches initialData;
            // Uri turns the absolute path into a file URL for the browser.
            Application.OpenURL(new Uri(FullWebApplicationPath).AbsoluteUri);
        }
        public async UniTaskVoid ShowLocal(string name, bool showToolbar, string data = null)
        {
            // The view is created once and then reused. name is used as given, with no .html
            // added, and data is passed as a URL fragment after '#'.
            if (_webView == null)
            {
                var webViewObject = new GameObject("WebApp");
                _webView = webViewObject.AddComponent<UniWebView>();
                _webView.SetAllowFileAccessFromFileURLs(true);
                if (showToolbar)
                {
                    _webView.EmbeddedToolbar.Show();
                }
                _webView.OnMessageReceived += HandleWebMessages;
                _webView.Frame = new Rect(0, 0, Screen.width, Screen.height);
                _webView.Load(UniWebViewHelper.PersistentDataURLForPath(name + (data != null ? "#" + data : "")));
                await UniTask.Delay(100);
            }
            _webView.Show(true, UniWebViewTransitionEdge.Bottom, 0.55f);
        }
        public void Send(string message, string data)
        {
            if (_webView == null) return;
            // The message goes into a single-quoted string and data into a backtick template
            // literal; nothing is sent before a view exists.
            _webView.EvaluateJavaScript($"window.emitUniWebViewMessage('{message}', `{data}`)");
        }
        protected void Hide()
        {
            _webView.Hide(true, UniWebViewTransitionEdge.Bottom, 0.55f, () =>
            {
                Destroy(_webView.gameObject);
                // Clearing the field after destruction makes the next ShowLocal build and
                // subscribe a new view.
                _webView = null;
            });
        }
        SavingStreamBase64File _savingStreamBase64File = new SavingStreamBase64File();
        protected virtual void HandleWebMessages(UniWebView webView, UniWebViewMessage message)
        {
            switch (message.Path)
            {
                case "stream-file":
                    _savingStreamBase64File.Send(message, HandleEndStreamFile);
                    break;
                case "empty":
                    break;
                case "close":
                    Hide();
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Receives the callback name and the joined Base64 text when a done stream message has a
        /// cb key; does nothing unless overridden.
        /// </summary>
        protected virtual void HandleEndStreamFile(string type, string base64File)
        {

        }
        public void WriteWebAppToPersistentDataPath(string initialData = null, string name = null)
        {
            name ??= WebApplicationName;
            string newFilePath = Path.Combine(Application.persistentDataPath, name + ".html");
            // Needs a TextAsset in Resources with exactly this name. The file is overwritten on
            // every call, so an earlier INITIAL_DATA does not carry over.
            string text = Resources.Load<TextAsset>(name).text;

            if (initialData != null)
            {
                text += "<script>var INITIAL_DATA = `" + initialData + "`</script>";
            }
            File.WriteAllText(newFilePath, text);
        }

    }
}
