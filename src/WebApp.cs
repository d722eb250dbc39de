/*
 * Hosts the "webapp" page. Report data and image capture go through whichever WebAppReportProvider
 * was registered. It also shows a license page and answers that page's messages with activation
 * results. Instance resolves lazily, is set in Awake and is cleared on destroy only by the object
 * it refers to.
 */
using System.Linq;
using API;
using Cinemachine;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.Internationalization;
using Models;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;

public class WebApp : WebView
{
  [SerializeField] private UIDocument _uiDocument;

  [SerializeField] private CinemachineBrain _cinemachineBrain;

  private WebAppReportProvider _reportProvider;

  private ActionButton _reportButton;

  private static WebApp _instance;
  public static WebApp Instance
  {
    get
    {
      // Falls back to a scene search when Awake has not run yet or the stored object has been
      // destroyed.
      if (_instance == null) _instance = FindFirstObjectByType<WebApp>();
      return _instance;
    }
  }

  protected override string WebApplicationName => "webapp";

  private void OnEnable()
  {
    Initialize();
  }

  private void Awake()
  {
    _instance = this;
  }

  private void Update()
  {
    HandleLicenseQrScanBackAction();
  }

  private void OnDestroy()
  {
    CleanupLicenseResources();
    // Only the current instance clears the static field, so destroying another copy leaves the
    // live one reachable.
    if (this == Instance)
      _instance = null;
  }

  public void RegisterReportProvider(WebAppReportProvider reportProvider)
  {
    _reportProvider = reportProvider;
    // Dropping the cached button makes the next GetReportButton build a new one.
    _reportButton = null;
  }

  public void ShowReport()
  {
    if (_reportProvider == null)
    {
      Debug.LogWarning("WebApp report provider is not configured.");
      return;
    }

    ShowLocal(_reportProvider.GetReportDataJSON());
  }

  public UniTask CreateResultImage()
  {
    // With no provider a completed task is returned, so callers can await without checking.
    return _reportProvider == null ? UniTask.CompletedTask : _reportProvider.CreateResultImage(_cinemachineBrain);
  }

  public UniTask CreateSetupImage()
  {
    return _reportProvider == null ? UniTask.CompletedTask : _reportProvider.CreateSetupImage(_cinemachineBrain);
  }

  public ActionButton GetReportButton()
  {
    return _reportButton ??= CreateReportButton();
  }

  public ActionButton CreateReportButton(System.Action onClick = null)
  {
    onClick ??= ShowReport;
    return new ActionButton(onClick, I18n.Current.common.sideBarCommon.ReportBtn, ActionButton.Color.Blue, true, "",
      "Report", "buttons/", null, false);
  }

  public async void ShowLicense()
  {
    string vlmAddress = Devices.Instance.VLM.FormattedAddress;
    string vlsAddress = Devices.Instance.VLS.FormattedAddress;
    string vlm = vlmAddress;
    string vls = vlsAddress;
    // Looks for the saved license whose two ids match the current addresses, ignoring case.
    UnitLicense savedLicenseKey = Licenses.Instance.All.FirstOrDefault(savedKey =>
      string.Equals(savedKey.VlmId, vlm, System.StringComparison.OrdinalIgnoreCase) &&
      string.Equals(savedKey.VlsId, vls, System.StringComparison.OrdinalIgnoreCase));
    // An entry with an empty key is given the current addresses and license type before it is sent
    // to the page.
    if (string.IsNullOrEmpty(savedLicenseKey.Key))
    {
      savedLicenseKey.VlmId = vlm;
      savedLicenseKey.VlsId = vls;
      savedLicenseKey.Type = LicenseService.Instance.CurrentLicenseType;
    }

    (string[] mainFeatures, string[] additionalFeatures) = LicenseService.Instance.Features.GetActiveFeaturesNames();

    // EmptyLogo is not set here, so it is written as false.
    ShowLocal(WebApplicationName + ".html", false, GetLicenseDataJSON(new LicenseData
    {
      Current = savedLicenseKey,
      MainFeatures = mainFeatures,
      AdditionalFeatures = additionalFeatures,
      AllUnits = Licenses.Instance.All.ToArray(),
      Language = I18n.Language.Get().ToString(),
      Locale = I18n.Current.license
    }));
  }

  protected override void HandleWebMessages(UniWebView webView, UniWebViewMessage message)
  {
    // The base handler runs first for every message; only the paths below get extra handling here.
    base.HandleWebMessages(webView, message);
    switch (message.Path)
    {
      case "close":
      case "release-qr-camera":
        break;
      case "key":
        // The page gets "1" or "0" on the license-activation channel.
        bool activateKey = ActivateLicenseKey(message.Args["v"]);
        Send("license-activation", activateKey ? "1" : "0");
        break;
      case "clear-license":
        LicenseService.Instance.ClearLicenses();
        break;
      case "start-qr-scan":
        // Live QR scanning is refused with an error sent on license-key-error.
        Send("license-key-error", "live QR scan is not supported on this platform");
        break;
      default: return;
    }
  }

  private bool ActivateLicenseKey(string key)
  {
    var devices = Devices.Instance;
    // Both addresses must be non-empty to activate for the connected pair; otherwise the current
    // device is used if one exists, and failing that the key is activated without connected units.
    bool hasConnectedUnits = !string.IsNullOrEmpty(devices.VLM.FormattedAddress) &&
                             !string.IsNullOrEmpty(devices.VLS.FormattedAddress);
    bool hasCurrentDevice = devices.CurrentDevice != null;
    return hasConnectedUnits
      ? LicenseService.Instance.ActivateKey(key)
      : hasCurrentDevice
        ? LicenseService.Instance.ActivateKeyForCurrentDevice(key)
        : LicenseService.Instance.ActivateKeyWithoutConnectedUnits(key);
  }

  protected override void HandleEndStreamFile(string type, string base64File)
  {
  }

  private void HandleLicenseQrScanBackAction()
  {
  }

  private void CleanupLicenseResources()
  {
  }

  private string GetLicenseDataJSON(LicenseData data)
  {
    // Wraps the data under a "LICENSE" type tag, without indentation.
    return JsonConvert.SerializeObject(new
    {
      type = "LICENSE",
      data
    }, Formatting.None);
  }

  public struct LicenseData
  {
    public UnitLicense Current;
    public string[] MainFeatures;
    public string[] AdditionalFeatures;
    public UnitLicense[] AllUnits;
    public string Language;
    public License Locale;
    public bool EmptyLogo;
  }
}
