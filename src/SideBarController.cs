using APP.BasicAlignment.Screens;
using APP.BasicAlignment.Screens.Home;
using Cysharp.Threading.Tasks;
using UI.Widgets;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UIElements;
using UI.Widgets.SettingsModal;

/// <summary>
/// Controls the SideBar user interface component. Manages the state of the current screen and the appropriate buttons to show.
/// </summary>
public class SideBarController : UIController
{
    [SerializeField] private ScreenManager globalState;
    [SerializeField] private HomeScreen _homeScreen;
    
    [FormerlySerializedAs("settingsController")] [SerializeField] private SettingsModalController settingsModalController;
    
    // UI Toolkit
    [SerializeField] private UIDocument ui;
    private VisualElement _root;
    private SideBar _sideBar;
 
    public static SideBarController Instance { get; private set; }

    public override void Initialize()
    {
        Instance = this;
        _root = ui.rootVisualElement;
        globalState.SideBarChanged += ChangeSideBarMenu;
        // The SideBar must already be in the document's UXML; this replaces its placeholder home
        // and settings actions.
        _sideBar = _root.Q<SideBar>(); 
        _sideBar.Initialize(OnHomeButtonPressed, OnSettingsButtonBressed); 
    }

    /// <summary>
    /// Changes the side menu to the array of buttons provided in the parameter buttons.
    /// </summary>
    /// <param name="buttons">The new array of <see cref="ActionButton"/>s.</param>
    private void ChangeSideBarMenu(ActionButton[] buttons)
    {
        // The returned UniTaskVoid is not awaited; overlapping changes are dropped by the
        // transition guard inside ChangeMenu.
        _sideBar.ChangeMenu(buttons); 
    }

    /// <summary>
    /// Performs the logic for when the settings button is pressed in the side bar navigation.
    /// Opens the settings modal.
    /// </summary>
    public void OnSettingsButtonBressed()
    {
        settingsModalController.OpenSettings();
    }

    /// <summary>
    /// Switches to the Initial Screen when the Setup Screen is active, otherwise to the Setup Screen.
    /// </summary>
    public void OnHomeButtonPressed() //Toggles between Setup screen / Automatic mode and Initial Screen
    {
        // Compares against ScreenManager.Instance.SetupScreen while switching through globalState,
        // so both must refer to the same manager.
        if (globalState.CurrentState == ScreenManager.Instance.SetupScreen)
        {
            globalState.SwitchInitialScreen();
        }
        else
        {
            globalState.SwitchSetupScreen();
        }
    }

    public void GoToHomeScreen()
    {
        globalState.SwitchState(_homeScreen).Forget();
    }
}
