/*
 * Unity start-up and shutdown component. Awake applies screen and tween settings and initializes
 * the services, then finds every active UniMobModelMB and UIController in the scene and
 * initializes them, models first. It then attaches the UI document root to the connection modal
 * and enters the screen manager's initial state. On application quit it stops connection recovery,
 * turns the units off, logs any failure and quits; a flag makes that sequence run at most once.
 */
using System.Threading;
using API;
using API.DeviceService;
using APP.BasicAlignment.Screens;
using APP.BasicAlignment.Screens.Measurements;
using Cysharp.Threading.Tasks;
using Libraries;
using Models;
using UI.Widgets;
using UI.Widgets.ConnectionModal;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment
{
  public class Bootstrap : MonoBehaviour
  {
    public static Bootstrap Instance { get; private set; }
    [SerializeField] private ScreenManager _alignmentStateMachine;
    private UIController[] _uiControllers;
    private UniMobModelMB[] _models;
    public UniMobModelMB[] Models => _models;

    [SerializeField]
    private UIDocument _uiDocument;
    private VisualElement _uiRoot;

    void Awake()
    {
      LocalTime.WarmUp();
      UnityEngine.Screen.sleepTimeout = SleepTimeout.NeverSleep;
      PrimeTween.PrimeTweenConfig.warnEndValueEqualsCurrent = false;
      PrimeTween.PrimeTweenConfig.warnTweenOnDisabledTarget = false;

      // Set before the services and controllers initialize, so code run from their Initialize
      // calls can already read it.
      Instance = this;

      LicenseService.Instance.Initialize();
      WebApp.Instance.RegisterReportProvider(new BasicAlignmentWebAppReportProvider());
      I18n.Initialize();
      UserManual.Initialize();

      // Only active objects are found, in no guaranteed order; all models are initialized before
      // any controller.
      _models = FindObjectsByType<UniMobModelMB>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
      foreach (var model in _models)
      {
        model.Initialize();
      }

      _uiControllers = FindObjectsByType<UIController>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
      foreach (var uiController in _uiControllers)
      {
        uiController.Initialize();
      }

      _uiRoot = _uiDocument.rootVisualElement;
      ConnectionModal.AddRoot(_uiRoot);
      UnityEngine.Screen.SetResolution(1280, 800, false);
      // Entered last, once models, controllers and the modal root are ready.
      _alignmentStateMachine.EnterInitialState();
    }

    void Start()
    {
      Application.targetFrameRate = 60;
      QualitySettings.vSyncCount = 0;
      MeasurementUIWarmup.WarmupAsync().Forget();
    }

    void OnApplicationQuit()
    {
      ShutDownApplication().Forget();
    }

    private bool _isShuttingDown;
    public async UniTask ShutDownApplication()
    {
      // The flag is never reset, so any later call returns at once.
      if (_isShuttingDown)
        return;
      _isShuttingDown = true;

      DevicesService.StopConnectionRecovery();
      // CancellationToken.None keeps the turn-off from being cancelled midway.
      var isError = await DeviceOperations.TurnOffUnits(Devices.Instance, CancellationToken.None);
      // A failure is only logged; the application quits either way.
      if (isError.TryPick(out Failure failure))
        Debug.Log(Failure.ToFailureString(failure, 123, nameof(ShutDownApplication)));
      Application.Quit();
    }
  }
}
