using System;
using Libraries;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Represents the main sidebar in the UI, containing buttons for navigating to the home and settings screens, and the menu.
/// </summary>

[UxmlElement]
public partial class SideBar : VisualElement
{
    /// <summary>
    /// Set by the most recent constructor call, so it points to the last sidebar built.
    /// </summary>
    public static SideBar Instance { get; private set; }

    private ActionButtonsContainer _containerButtons; //Buttons specific to the screen
    private ActionButtonsContainer _defaultButtons; //Home and settings
    private ActionButton[] _buttons = Array.Empty<ActionButton>(); //screen specific buttons
    private bool _isMenuTransitioning;
    private const string USSSideBar = "side-bar";

    public static ActionButton HomeButton { get; private set; }
    public static ActionButton SettingsButton { get; private set; }

    /// <summary>
    /// Initializes a new instance of the SideBar class.
    /// </summary>
    public SideBar() : this(Array.Empty<ActionButton>())
    { }

    /// <summary>
    /// Constructor for the SideBar class.
    /// </summary>
    /// <param name="buttons">The action buttons to be displayed in the sidebar.</param>
    public SideBar(ActionButton[] buttons)
    {
        // Temp method to avoid crash when creator pressed
        void EmptyAction()
        {
            Debug.Log("Empty action called");
        }

        // Initialize runs here with placeholder actions so the default buttons exist before a
        // controller supplies the real handlers.
        Instance = this;
        AddToClassList(USSSideBar);
        InitializeMenu(buttons);
        // Needs to remain for the VisualController to be created
        Initialize(EmptyAction, EmptyAction);
    }

    /// <summary>
    /// Initializes the default settings and the values of the <see cref="SideBar"/>.
    /// </summary>
    /// <param name="onHome">The action to be executed when the home button is pressed.</param>
    /// <param name="onSettings">The action to be executed when the settings button is pressed.</param>
    public void Initialize(Action onHome, Action onSettings)
    {
        // Re-initializing removes the previous Home/Settings container first, so the buttons are
        // not duplicated.
        if (_defaultButtons != null)
        {
            _defaultButtons.RemoveFromHierarchy();
            _defaultButtons = null;
        }

        var ctx = I18n.Current.common.sideBarCommon; //Gets sidebar common text scruct

        HomeButton = new ActionButton(onHome, ctx.HomeBtn, iconName:"Home");
        SettingsButton = new ActionButton(onSettings, ctx.SettingsBtn, iconName:"Settings");
        // HomeButton and SettingsButton are static, so the last sidebar initialized owns them.
        ActionButton[] defaultButtons = new[] {SettingsButton, HomeButton};
        _defaultButtons = new ActionButtonsContainer(buttons:defaultButtons);
        Add(_defaultButtons);
    }

    private void InitializeMenu(ActionButton[] buttons)
    {
        // Adds a image with the logo fo the application
        Image logo = new Image
        {
            image = Resources.Load<Texture2D>("logo/logo")
        };
        logo.style.width = 88;
        logo.style.height = 73;
        logo.style.marginBottom = 3;
        logo.style.marginTop = -8;
        // Sets the buttons for the screen you are currently on
        _containerButtons = new ActionButtonsContainer(buttons, logo);
        Add(_containerButtons);
    }

    /// <summary>
    /// Changes the visual tree to the buttons specified in the function.
    /// </summary>
    /// <param name="buttons">The buttons of the new menu.</param>
    public async UniTaskVoid ChangeMenu(ActionButton[] buttons)
    {
        // Calls during a running transition are dropped, not queued; the same array reference is
        // also ignored.
        if (_isMenuTransitioning || _buttons == buttons)
        {
            return;
        }

        // Animates only when swapping one non-empty set for another; from or to an empty set the
        // buttons change at once.
        bool isAnimation = _buttons.Length != 0 && buttons.Length != 0; //turns off animation if one is not defined; e.g for initialisation
        _buttons = buttons;

        if (isAnimation)
        {
            _isMenuTransitioning = true;
            // Home stays disabled for the roughly 1 s of hide plus show so it cannot switch
            // screens mid-animation.
            HomeButton.Enabled = false; // Home button is disabled untill the animation finishes, this prevents the visual element from being to sudden
            await UniTask.Delay(10); //Needs short delay to recognise change in visibility
            _containerButtons.Hide(); //start animation
            await UniTask.Delay(600); //await for the animation to be over
        }

        _containerButtons.ChangeButtons(buttons);

        if (isAnimation)
        {
            await UniTask.Delay(10);
            _containerButtons.Show();
            await UniTask.Delay(400);
            HomeButton.Enabled = true;
            _isMenuTransitioning = false;
        }
    }
}
