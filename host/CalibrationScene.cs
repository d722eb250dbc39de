using APP.Calibration.UI.Elements;
using Cysharp.Threading.Tasks;
using Libraries;
using UnityEngine;
using UnityEngine.UIElements;

namespace Host
{
    public static partial class Scenes
    {
        /// <summary>
        /// The Calibration controls' example: nothing in the project starts them, so a UI document
        /// holds one of each, each in its own holder (a click on a control goes to its own button),
        /// with what it needs to show: head names, a failure, the settings panel opened. Selections
        /// and the process button's clicks are logged.
        /// </summary>
        private static void BuildCalibration()
        {
            var scene = new SceneBuilder("Calibration");
            var ui = scene.Add("UIDocument", "UnityEngine.UIElements.UIDocument");
            scene.Activate();
            var root = ui.GetComponent<UIDocument>().rootVisualElement;

            var status = new CalibrationStatus { name = "CalibrationStatus" };
            status.SetState(CalibrationStatus.Field.Inclinometer, CalibrationStatus.State.Done);
            status.SetState(CalibrationStatus.Field.AdcScale, CalibrationStatus.State.InProgress);
            var modal = new Modal { name = "Modal" };
            var error = new ErrorModal { name = "ErrorModal" };
            error.Show(new Failure("Timeout", "The unit did not answer.")).Forget();
            var heads = new HeadSelection { name = "HeadSelection" };
            heads.AddItem("vlm|AA:BB:CC:00:00:01", true);
            heads.AddItem("vls|AA:BB:CC:00:00:02");
            heads.OnSelect += head => Debug.Log($"calibration: head {head} selected");
            var ports = new SerialPortSelection { name = "SerialPortSelection" };
            ports.OnSelect += port => Debug.Log($"calibration: port {port} selected");
            var process = new ProcessControlButton { name = "ProcessControlButton" };
            process.SetState(ProcessControlButton.ControlState.Start);
            process.Clicked += () =>
            {
                process.SetState(process.CurrentState == ProcessControlButton.ControlState.Start
                    ? ProcessControlButton.ControlState.Stop
                    : ProcessControlButton.ControlState.Start);
                Debug.Log($"calibration: process {process.CurrentState}");
            };
            var settings = new Settings { name = "Settings" };
            settings.Show();

            foreach (var control in new VisualElement[] { status, modal, error, heads, ports, process, settings })
            {
                var holder = new VisualElement();
                holder.Add(control);
                root.Add(holder);
            }
        }
    }
}
