/*
 * Manages a PDF user manual stored per language and major.minor app version, along with a button
 * that mirrors its download state. Initialize either uses a cached file or starts a background
 * download. Show waits for the file, retrying after a failure, and then opens it in a web view. A
 * download tries each server in order, writes to a temporary file and moves it into place. A
 * generation counter makes superseded downloads leave shared state alone. Status and progress are
 * static values, broadcast through events that buttons follow while they are attached and the
 * language is supported.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UI.Elements;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Language = Libraries.I18n.Language;
using Languages = Libraries.I18n.Languages;

public static class UserManual
{
    public enum StatusType
    {
        Downloading,
        Downloaded,
        Failed
    }

    /// <summary>
    /// Shows a loader bar, a warning mark and a no-internet icon on top of a flat button that calls
    /// Show when clicked. The button hides itself when the current language has no manual.
    /// </summary>
    public class Btn : FlatButton
    {
        private const string USSUserManualBtn = "user-manual-button";
        private const string USSLoader = "loader";
        private const string USSWarning = "warning";
        private const string USSNoInternet = "no-internet";
        private const string USSTextAlignRight = "user-manual-button--text-align-right";

        private VisualElement _loaderFilling;
        private VisualElement _warningIcon;
        private VisualElement _noInternetIcon;
        /// <summary>
        /// Guards against subscribing twice to the static events. A double subscription would run
        /// each handler twice, and a missed unsubscribe would keep detached buttons referenced.
        /// </summary>
        private bool _manualEventsSubscribed;
        
        public Btn(string className = null, bool loadFlatButtonStyle = false, bool textAlignRight = false) : base(
            new Label(Libraries.I18n.Current.settings.UserManual), 
            () => Show(), 
            true, Color.Gray, className, "buttons/doc-icon")
        {
            styleSheets.Add(Resources.Load<StyleSheet>("UserManualBtn"));
            
            if (loadFlatButtonStyle)
            {
                styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            }
            
            AddToClassList(USSUserManualBtn);
            
            if (textAlignRight)
            {
                AddToClassList(USSTextAlignRight);
                Text.style.unityTextAlign = TextAnchor.MiddleLeft;
                // The right-aligned variant adds the version under the label. For example, app
                // version 2.3.1 gives "v2.3.0".
                Text.text = Libraries.I18n.Current.settings.UserManual + "<br><color=#ABABAB><size=18>v" + GetManualVersion() + ".0</size></color>";
            }
            
            var loader = new VisualElement();
            loader.AddToClassList(USSLoader);

            _loaderFilling = new VisualElement();
            _loaderFilling.style.width = Length.Percent(0);

            loader.Add(_loaderFilling);
            // Inserting at index 0 makes the loader the first child, ahead of the label and icon.
            Insert(0, loader);
            
            
            _noInternetIcon = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            _noInternetIcon.AddToClassList(USSNoInternet);
            _noInternetIcon.style.opacity = 0;
            Add(_noInternetIcon);
            
            _warningIcon = new Label("!");
            _warningIcon.AddToClassList(USSWarning);
            _warningIcon.style.scale = new StyleScale(StyleKeyword.Undefined);
            _warningIcon.style.opacity = 0;
            Add(_warningIcon);

            RegisterCallback<AttachToPanelEvent>(OnAttachedToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachedFromPanel);
            // Applies the current state right away. Subscribing waits until the button is attached
            // to a panel.
            ApplyManualState();
        }

        public void SetLoadingProgress(float progress)
        {
            // Progress is clamped, so a value of 1.4 fills 100% and -0.2 fills 0%.
            _loaderFilling.style.width = Length.Percent(Mathf.Clamp01(progress) * 100); 
        }

        /// <summary>
        /// Downloading shows an empty loader with both icons hidden. Downloaded hides everything.
        /// Failed hides the loader and shows both icons.
        /// </summary>
        public void SetStatus(StatusType status)
        {
            switch (status)
            {
                case StatusType.Downloading:
                    _loaderFilling.style.opacity = 1;
                    _loaderFilling.style.width = Length.Percent(0);

                    _warningIcon.style.scale = new StyleScale(StyleKeyword.Undefined);
                    _warningIcon.style.opacity = 0f;
                    _noInternetIcon.style.opacity = 0f;
                    break;
                case StatusType.Downloaded:
                    _loaderFilling.style.opacity = 0;
                    _warningIcon.style.scale = new StyleScale(StyleKeyword.Undefined);
                    _noInternetIcon.style.opacity = 0;
                    _warningIcon.style.opacity = 0f;
                    break;
                case StatusType.Failed:
                    _loaderFilling.style.opacity = 0;
                    _warningIcon.style.scale = new Scale(Vector2.one);
                    _warningIcon.style.opacity = 1f;
                    _noInternetIcon.style.opacity = 1f;
                    break;
            }
        }

        private void OnAttachedToPanel(AttachToPanelEvent _)
        {
            // An unsupported language hides the button and drops any subscription, so a detached
            // or hidden button stops reacting to download updates.
            if (!ApplyVisibilityState())
            {
                UnsubscribeFromManualEvents();
                return;
            }

            SubscribeToManualEvents();
            ApplyManualState();
        }

        private void OnDetachedFromPanel(DetachFromPanelEvent _)
        {
            UnsubscribeFromManualEvents();
        }

        private void SubscribeToManualEvents()
        {
            if (_manualEventsSubscribed)
            {
                return;
            }

            StatusChanged += HandleStatusChanged;
            ProgressChanged += HandleProgressChanged;
            _manualEventsSubscribed = true;
        }

        private void UnsubscribeFromManualEvents()
        {
            if (!_manualEventsSubscribed)
            {
                return;
            }

            StatusChanged -= HandleStatusChanged;
            ProgressChanged -= HandleProgressChanged;
            _manualEventsSubscribed = false;
        }

        private void ApplyManualState()
        {
            // Reading the static Status and DownloadProgress lets a button created or reattached
            // mid-download show the right state before the next event arrives.
            if (!ApplyVisibilityState())
            {
                return;
            }

            SetStatus(Status);
            SetLoadingProgress(DownloadProgress);
        }

        private bool ApplyVisibilityState()
        {
            bool isSupported = IsCurrentLanguageSupported();
            style.display = isSupported ? DisplayStyle.Flex : DisplayStyle.None;
            return isSupported;
        }

        private void HandleStatusChanged(StatusType status)
        {
            SetStatus(status);
        }

        private void HandleProgressChanged(float progress)
        {
            SetLoadingProgress(progress);
        }
    }

    /// <summary>
    /// Servers are tried in this order, and the second is used only when the first does not give a
    /// successful download.
    /// </summary>
    private static readonly string[] SERVER_URLS =
    {
        "https://cdn.manuals.example/app/manual",
        "https://mirror.manuals.example/app/manual"
    };

    /// <summary>
    /// This absolute folder is used for all file reads, writes and deletes. RELATIVE_DIRECTORY_PATH
    /// is the same folder name, used only to build the web view URL.
    /// </summary>
    private static readonly string SAVE_DIRECTORY_PATH = Path.Combine(UniWebView.GetDocumentFolderPath(), "GM360");

    private static readonly string RELATIVE_DIRECTORY_PATH =
        Path.Combine(UniWebView.GetDocumentFolderPath(false), "GM360");

    /// <summary>
    /// Any other language hides the button and sets the status to Failed.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<Languages> SUPPORTED_LANGUAGES = new()
    {
        Languages.EN,
        Languages.ES
    };

    public static StatusType Status { get; private set; }
    public static float DownloadProgress { get; private set; }

    public static event Action<StatusType> StatusChanged;
    public static event Action<float> ProgressChanged;
    /// <summary>
    /// Holds the running download so several callers can await the same one. Only the download that
    /// still owns the current generation sets it back to null.
    /// </summary>
    private static Task<bool> _downloadTask;
    /// <summary>
    /// Names the file the last cache hit or download was for. It is used to tell whether a running
    /// or failed download still matches the current language and version.
    /// </summary>
    private static string _activeManualFileName;
    private static CancellationTokenSource _downloadCts;
    /// <summary>
    /// Incremented by one for each new download. A download only changes shared state while its
    /// number still matches, so a cancelled or replaced download cannot overwrite a newer one.
    /// </summary>
    private static long _downloadGeneration;

    private static bool IsDownloadActive =>
        _downloadTask is { IsCompleted: false };
    private static bool IsCurrentGeneration(long generation) => _downloadGeneration == generation;

    public static string ManualFilePath => GetManualFilePath(GetNameFile());
    public static string ManualRelativePath => GetManualRelativePath(GetNameFile());
    public static string ManualFileUrl => UniWebViewHelper.PersistentDataURLForPath(ManualRelativePath);

    #region Public Methods

    /// <summary>
    /// Errors are logged and not thrown. A cache hit also removes manuals from older versions.
    /// </summary>
    public static void Initialize()
    {
        try
        {
            if (!IsCurrentLanguageSupported())
            {
                DisableManualForUnsupportedLanguage();
                return;
            }

            EnsureDirectoryExists();
            if (TryUseCachedManual(GetNameFile()))
            {
                RemoveOldManuals(ManualFilePath);
                return;
            }

            StartDownloadIfNeeded().Forget();
        }
        catch (Exception e)
        {
            Debug.LogWarning("UserManual initialization failed: " + e.Message);
        }
    }

    public static async UniTask Show()
    {
        // forceRetry makes a click start a new attempt even after an earlier download failed.
        if (!await StartDownloadIfNeeded(true))
        {
            Debug.LogWarning("User manual is not available yet.");
            return;
        }

        WebApp.Instance.ShowLocal("webapp-manual.html", false, GetNameFile());
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// The order matters. A valid cached file wins first. A running download for the same file is
    /// joined, while one for a different file is cancelled, for example after a language change. An
    /// automatic call after a failure for the same file returns false without using the network.
    /// </summary>
    private static UniTask<bool> StartDownloadIfNeeded(bool forceRetry = false)
    {
        if (!IsCurrentLanguageSupported())
        {
            DisableManualForUnsupportedLanguage();
            return UniTask.FromResult(false);
        }

        string fileName = GetNameFile();

        if (TryUseCachedManual(fileName))
        {
            return UniTask.FromResult(true);
        }

        if (IsDownloadActive)
        {
            if (IsActiveManual(fileName))
            {
                // Returns the shared task, so every caller waiting on this file gets the same true
                // or false result.
                return _downloadTask.AsUniTask(true);
            }

            CancelActiveDownload();
        }

        if (!forceRetry && Status == StatusType.Failed && IsActiveManual(fileName))
        {
            return UniTask.FromResult(false);
        }

        return BeginManualDownload(fileName);
    }

    /// <summary>
    /// The previous token source is disposed and replaced. The old download, if still unwinding,
    /// has an older generation and will not clear these fields.
    /// </summary>
    private static UniTask<bool> BeginManualDownload(string fileName)
    {
        _activeManualFileName = fileName;
        _downloadCts?.Dispose();
        _downloadCts = new CancellationTokenSource();
        // For example, if download 3 is replaced by download 4, download 3's progress reports,
        // status updates and cleanup in finally are all skipped.
        long generation = ++_downloadGeneration;
        _downloadTask = DownloadManual(fileName, generation, _downloadCts.Token).AsTask();
        return _downloadTask.AsUniTask(true);
    }

    private static bool TryUseCachedManual(string fileName)
    {
        if (!HasManual(fileName))
        {
            return false;
        }

        // A cache hit reports Downloaded at 100% and cancels any running download, since the file
        // is already usable.
        UpdateStatus(StatusType.Downloaded);
        UpdateDownloadProgress(1f);
        _activeManualFileName = fileName;
        CancelActiveDownload();
        return true;
    }

    private static bool IsActiveManual(string fileName)
    {
        // A null or empty active name never matches. The name comparison ignores case.
        return !string.IsNullOrEmpty(_activeManualFileName) &&
               string.Equals(_activeManualFileName, fileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true only after the temporary file has been moved to the final path. Cancellation
    /// returns false without marking Failed, leaving the status to whoever cancelled.
    /// </summary>
    private static async UniTask<bool> DownloadManual(string fileName, long generation, CancellationToken cancellationToken)
    {
        UpdateStatus(StatusType.Downloading);
        UpdateDownloadProgress(0f);
        EnsureDirectoryExists();

        string manualFilePath = GetManualFilePath(fileName);
        // Downloading into a .tmp file keeps partial data out of the final path, which HasManual
        // would otherwise accept as soon as it is non-empty.
        string tempPath = manualFilePath + ".tmp";

        try
        {
            foreach (string serverURL in SERVER_URLS)
            {
                string url = GetLinkCurrentManual(serverURL, fileName);
                // The request is disposed at the end of each loop pass, before the next server is
                // tried.
                using var request = UnityWebRequest.Get(url);
                request.downloadHandler = new DownloadHandlerFile(tempPath)
                {
                    removeFileOnAbort = true
                };

                try
                {
                    await request
                        .SendWebRequest()
                        .ToUniTask(new Progress<float>(p =>
                        {
                            if (IsCurrentGeneration(generation))
                            {
                                UpdateDownloadProgress(p);
                            }
                        }), PlayerLoopTiming.Update, cancellationToken, true);
                }
                catch (OperationCanceledException)
                {
                    CleanTempFile(tempPath);
                    return false;
                }
                catch (UnityWebRequestException)
                {
                }

                bool isSuccessfullyDownloaded = request.result == UnityWebRequest.Result.Success;

                if (isSuccessfullyDownloaded && File.Exists(tempPath))
                {
                    // The download may have been replaced while it was finishing. In that case the
                    // file is discarded instead of overwriting the newer download's result.
                    if (!IsCurrentGeneration(generation))
                    {
                        CleanTempFile(tempPath);
                        return false;
                    }

                    try
                    {
                        // The existing file is deleted first because File.Move throws when the
                        // destination already exists.
                        if (File.Exists(manualFilePath))
                        {
                            File.Delete(manualFilePath);
                        }

                        File.Move(tempPath, manualFilePath);
                        // Older versions are pruned only after the new file is safely in place.
                        RemoveOldManuals(manualFilePath);
                        UpdateStatus(StatusType.Downloaded);
                        UpdateDownloadProgress(1f);
                        return true;
                    }
                    catch (Exception moveException)
                    {
                        Debug.LogWarning("Failed to finalize manual download: " + moveException.Message);
                        CleanTempFile(tempPath);
                        UpdateStatus(StatusType.Failed);
                        UpdateDownloadProgress(0f);
                        return false;
                    }
                }

                // A failed attempt removes any partial file before the next server writes to the
                // same temporary path.
                CleanTempFile(tempPath);
            }
        }
        finally
        {
            // This runs on every exit, including success and cancellation. Only the current
            // generation clears the shared task and token source, so a replaced download cannot
            // wipe out its successor's.
            if (IsCurrentGeneration(generation))
            {
                _downloadTask = null;
                _downloadCts?.Dispose();
                _downloadCts = null;
            }
        }

        // Reached only when every server failed.
        if (IsCurrentGeneration(generation))
        {
            UpdateStatus(StatusType.Failed);
            UpdateDownloadProgress(0f);
        }

        return false;
    }

    /// <summary>
    /// Deletes PDFs in the folder except keepPath and files whose name ends with the current
    /// version suffix, so other languages of the same version are kept. For example, at version
    /// 2.3, es-2.3.pdf is kept and en-2.2.pdf is deleted. A file that cannot be deleted is logged
    /// and skipped.
    /// </summary>
    private static void RemoveOldManuals(string keepPath)
    {
        if (!Directory.Exists(SAVE_DIRECTORY_PATH))
        {
            return;
        }

        string expectedSuffix = "-" + GetManualVersion();
        string[] manualFiles = Directory.GetFiles(SAVE_DIRECTORY_PATH, "*.pdf");
        foreach (string manualFile in manualFiles)
        {
            if (string.Equals(manualFile, keepPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(manualFile);
            if (fileNameWithoutExtension?.EndsWith(expectedSuffix, StringComparison.OrdinalIgnoreCase) == true)
            {
                continue;
            }

            try
            {
                File.Delete(manualFile);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not delete manual '" + manualFile + "': " + e.Message);
            }
        }
    }

    private static void CleanTempFile(string tempPath)
    {
        if (!File.Exists(tempPath))
        {
            return;
        }

        try
        {
            File.Delete(tempPath);
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not clean temp manual file '" + tempPath + "': " + e.Message);
        }
    }

    private static bool HasManual(string fileName)
    {
        string manualFilePath = GetManualFilePath(fileName);

        try
        {
            var manualFile = new FileInfo(manualFilePath);
            // A zero-length file counts as missing, and any IO error is treated as no manual.
            return manualFile.Exists && manualFile.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static void EnsureDirectoryExists()
    {
        if (!Directory.Exists(SAVE_DIRECTORY_PATH))
        {
            Directory.CreateDirectory(SAVE_DIRECTORY_PATH);
        }

        // Runs on every call. It writes the "webapp-manual" page that Show later opens as
        // webapp-manual.html.
        WebApp.Instance.WriteWebAppToPersistentDataPath(null, "webapp-manual");
    }

    private static void CancelActiveDownload()
    {
        // Cancelling only when a download is running avoids touching a token source that has
        // already been released. Any exception is logged.
        if (!IsDownloadActive)
        {
            return;
        }

        try
        {
            _downloadCts?.Cancel();
        }
        catch (Exception e)
        {
            Debug.LogWarning("Failed to cancel manual download: " + e.Message);
        }
    }

    private static bool IsCurrentLanguageSupported()
    {
        return SUPPORTED_LANGUAGES.Contains(Language.Get());
    }

    private static string GetManualFilePath(string fileName)
    {
        return Path.Combine(SAVE_DIRECTORY_PATH, fileName);
    }

    private static string GetManualRelativePath(string fileName)
    {
        return Path.Combine(RELATIVE_DIRECTORY_PATH, fileName).Replace("\\", "/");
    }

    public static string GetNameFile()
    {
        // For example, language ES with app version 2.3.1 gives "es-2.3.pdf".
        return Language.Get().ToString().ToLowerInvariant() + "-" + GetManualVersion() + ".pdf";
    }

    private static string GetManualVersion()
    {
        // Keeps at most two version parts, so "2.3.1" becomes "2.3" and "5" stays "5".
        return string.Join('.', Application.version.Split('.').Take(2));
    }

    public static string GetLinkCurrentManual(string serverURL, string fileName = null)
    {
        fileName ??= GetNameFile();
        // Trimming a trailing slash prevents a double slash, so both "…/manual/" and "…/manual"
        // give "…/manual/en-2.3.pdf".
        return serverURL.TrimEnd('/') + "/" + fileName;
    }

    private static void UpdateStatus(StatusType status)
    {
        Status = status;
        // The event fires on every update, even when the value is unchanged.
        StatusChanged?.Invoke(Status);
    }

    private static void UpdateDownloadProgress(float progress)
    {
        // Clamping keeps progress between 0 and 1 before it is stored and broadcast.
        DownloadProgress = Mathf.Clamp01(progress);
        ProgressChanged?.Invoke(DownloadProgress);
    }

    private static void DisableManualForUnsupportedLanguage()
    {
        // Clearing the active name means a later switch back to a supported language does not
        // count as the same failed download, so it is retried automatically.
        _activeManualFileName = null;
        CancelActiveDownload();
        UpdateStatus(StatusType.Failed);
        UpdateDownloadProgress(0f);
    }

    #endregion
}
