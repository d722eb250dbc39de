using Cysharp.Threading.Tasks;
using UnityEngine;
using APP.Geometry.Models;
using APP.Geometry.Screens;
using Models;
using UI.Widgets.ConnectionModal;

namespace APP.Geometry {
  public class Bootstrap : MonoBehaviour {
    [SerializeField] private ScreenManager _screenManager;
    [SerializeField] private FlatnessView _flatnessView;

    /// <summary>
    /// Unity does not await an async Awake, so anything after the first await runs on later frames.
    /// </summary>
    private async void Awake() {
      Libraries.LocalTime.WarmUp();

      // This keeps the screen on during long measurements.
      UnityEngine.Screen.sleepTimeout = SleepTimeout.NeverSleep;
      Application.targetFrameRate = 60;
      // Unity ignores targetFrameRate while vSync is on, so vSync is turned off for the 60 fps cap
      // to apply.
      QualitySettings.vSyncCount = 0;

      Libraries.I18n.Initialize();
      API.LicenseService.Instance.Initialize();

      // Регистрируем провайдер отчетов для Geometry приложения
      WebApp.Instance.RegisterReportProvider(new GeometryWebAppReportProvider());

      // Models load their saved state here, before the screen manager initializes, so screens read
      // loaded data.
      foreach (UniMobModelMB model in FindObjectsByType<UniMobModelMB>(FindObjectsSortMode.None)) {
        model.Initialize();
      }

      _flatnessView.Initialize();
      await _screenManager.Initialize();
      // This must come after the screen manager is awaited, because it needs the UIDocument root
      // created there.
      ConnectionModal.AddRoot(_screenManager.UIDocument.rootVisualElement);

      // Инициализируем автоматическое сохранение сессий
      GeometrySession.InitializeAutoSave();

      _screenManager.StartPeriodicTasks();
      // Periodic tasks start before the home screen is shown; SetActive is fire-and-forget.
      _screenManager.SetActive(ScreenType.Home).Forget();
    }

    private void OnApplicationQuit() {
      // Сессия уже сохранена при закрытии модали или при добавлении измерений
      // Дополнительное сохранение не требуется
    }

    private void OnDestroy() {
      // This stops the tasks started in Awake so they do not outlive the component.
      _screenManager.StopPeriodicTasks();
      GeometrySession.StopAutoSave();
    }

    // <summary>
    // Метод для того, чтобы заполнять полем Geometry моделью измерений.
    // </summary>
    [ContextMenu("Create a fake geometry data for testing")]
    private void DEV_CreateFakeData() => GeometryDevFakeData.CreateFakeDataAsync(_screenManager).Forget();

    // <summary>
    // Метод для заполнения грани детали фейковыми данными для тестирования подгонки детали
    // </summary>
    [ContextMenu("DEV/Flange/4 Circles 30 Points")]
    private void DEV_CreateFlangeFakeData() => GeometryDevFakeData.CreateFlangeFakeDataAsync(_screenManager).Forget();

    [ContextMenu("DEV/Flange/4 Circles 30 Points 30% Unmeasured")]
    private void DEV_CreateFlangeFakeDataWithUnmeasuredPoints() => GeometryDevFakeData.CreateFlangeFakeDataWithUnmeasuredPointsAsync(_screenManager).Forget();

    // <summary>
    // Метод для заполнения опорной базы фейковыми данными для тестирования подгонки.
    // 3 Устойчивости, формат: 2,5,5,1,9,1
    // </summary>
    [ContextMenu("DEV/Support Base/Line Lower")]
    private void DEV_CreateSupportLineLowerData() => GeometryDevFakeData.CreateSupportLineLowerDataAsync(_screenManager).Forget();

    [ContextMenu("DEV/Support Base/Line Upper")]
    private void DEV_CreateSupportLineUpperData() => GeometryDevFakeData.CreateSupportLineUpperDataAsync(_screenManager).Forget();

    [ContextMenu("DEV/Support Base/Plane Lower")]
    private void DEV_CreateSupportPlaneLowerData() => GeometryDevFakeData.CreateSupportPlaneLowerDataAsync(_screenManager).Forget();

    [ContextMenu("DEV/Support Base/Plane Upper")]
    private void DEV_CreateSupportPlaneUpperData() => GeometryDevFakeData.CreateSupportPlaneUpperDataAsync(_screenManager).Forget();

    [ContextMenu("DEV/Support Base/Plane Coplanar")]
    private void DEV_CreateSupportPlaneCoplanarData() => GeometryDevFakeData.CreateSupportPlaneCoplanarDataAsync(_screenManager).Forget();

    // <summary>
    // Метод для тестирования производительности при большом количестве точек (120 точек - 4 круга по 30 точек).
    // Круги выровнены по осям координат на поверхности с центром в начале координат.
    // </summary>
    [ContextMenu("DEV/Support Base/Plane Large Lower 120 Points")]
    private void DEV_CreateSupportPlaneLargeLowerData() => GeometryDevFakeData.CreateSupportPlaneLargeLowerDataAsync(_screenManager).Forget();
  }
}
