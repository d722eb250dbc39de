/*
 * Button that maps a three-value ControlState to its ActionButton icon, color and enabled flag,
 * and records the last state passed in CurrentState.
 */
namespace APP.Calibration.UI.Elements {
    using UnityEngine.UIElements;

    [UxmlElement]
    public partial class ProcessControlButton : ActionButton {
        public enum ControlState {
            Start,
            Stop,
            Disabled
        }

        public ControlState CurrentState { get; private set; }

        public ProcessControlButton()
        {
        }

        public void SetState(ControlState state)
        {
            // Recorded before the switch, so a value outside the enum still updates CurrentState
            // while leaving the look unchanged.
            CurrentState = state;

            switch (state) {
                case ControlState.Start:
                    IconName = "start-icon-btn";
                    ButtonColor = Color.Green;
                    Enabled = true;
                    break;
                case ControlState.Stop:
                    IconName = "stop-icon";
                    ButtonColor = Color.Red;
                    Enabled = true;
                    break;
                // Disabled shows the same icon and color as Start but turns the button off.
                case ControlState.Disabled:
                    IconName = "start-icon-btn";
                    ButtonColor = Color.Green;
                    Enabled = false;
                    break;
            }
        }
    }
}
