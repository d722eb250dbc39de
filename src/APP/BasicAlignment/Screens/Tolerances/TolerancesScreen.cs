/*
 * Screen state that adds a TolerancesUI to the shared content area on enter and switches to the
 * RPM camera one frame later. On exit it hides that UI and then removes it.
 */
using Cysharp.Threading.Tasks;
using Views.MeasuringStandView;

namespace APP.BasicAlignment.Screens.Tolerances
{
    public class TolerancesScreen : Screen
    {
        TolerancesUI _tolerancesUI;

        public override async UniTask EnterState()
        {
            _sidebarButtons = DimensionsScreen.SidebarMenu;
            await base.EnterState();

            _ctx.ScreenContentUI.Add(_tolerancesUI = new TolerancesUI());
            _tolerancesUI.Show();
            await UniTask.NextFrame();
            MeasuringStandView.Instance.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.RPM, false);
        }

        public override void ExitState()
        {
            // The local copy keeps the delayed removal on this instance, so a re-entry that
            // creates a new UI in the meantime is neither removed nor cleared.
            var ui = _tolerancesUI;
            ui.Hide(true).ContinueWith(() =>
            {
                _ctx.ScreenContentUI.Remove(ui);
                if (_tolerancesUI == ui) _tolerancesUI = null;
            });
        }
    }
}
