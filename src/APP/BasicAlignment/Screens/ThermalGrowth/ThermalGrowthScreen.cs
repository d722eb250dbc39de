/*
 * Registers itself as the static instance on Awake and lazily builds one cached sidebar button
 * that calls SwitchScreen. Entering the state borrows the dimensions sidebar menu, runs the base
 * entry, then creates a new ThermalGrowthUI, adds it to the screen content and shows it. Exiting
 * starts a fire-and-forget hide that awaits the panel's Hide and only then detaches it.
 */
using Libraries;
using Cysharp.Threading.Tasks;
using System;
using UnityEngine;

namespace APP.BasicAlignment.Screens.ThermalGrowth
{
public class ThermalGrowthScreen : Screen
{
    private ActionButton _sidebarButton;
    private ThermalGrowthUI _thermalGrowthUI;

    public static ThermalGrowthScreen Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }
    public ActionButton GetSidebarButton()
    {
        if (_sidebarButton is null)
        {
            _sidebarButton = new ActionButton(
                clicked: SwitchScreen,
                text: I18n.Current.setup.sideBarSetup.ThermalBtn,
                color: ActionButton.Color.Blue,
                enabled: true,
                className: "",
                iconName: "temperature",
                iconPath: "buttons/"
            );
        }

        return _sidebarButton;
    }

    public override async UniTask EnterState()
    {
        // Assigned before base.EnterState runs, so the shared sidebar is already in place during
        // the base entry.
        _sidebarButtons = DimensionsScreen.SidebarMenu;
        await base.EnterState();

        _thermalGrowthUI = new ThermalGrowthUI();
        _ctx.ScreenContentUI.Add(_thermalGrowthUI);
        _thermalGrowthUI.Show();
    }

    public override void ExitState()
    {
        HideThermalGrowthUI().Forget();
    }

    private async UniTaskVoid HideThermalGrowthUI()
    {
        // Captures the current panel so that a newer panel, created by a re-entry during the
        // await, is neither removed nor cleared.
        var thermalGrowthUI = _thermalGrowthUI;
        if (thermalGrowthUI is null)
        {
            return;
        }

        await thermalGrowthUI.Hide();

        if (thermalGrowthUI.parent is not null)
        {
            _ctx.ScreenContentUI.Remove(thermalGrowthUI);
        }

        // Clears the field only if it still holds the panel that was hidden, so a panel from a
        // later EnterState stays.
        if (ReferenceEquals(_thermalGrowthUI, thermalGrowthUI))
        {
            _thermalGrowthUI = null;
        }
    }
}

}
