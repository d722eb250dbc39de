using UnityEngine;
using UnityEngine.UIElements;

namespace Host
{
    public static partial class Scenes
    {
        /// <summary>
        /// The measuring information panel (MeasuringInformationView with its own UI document built from
        /// MeasuringInformation.uxml) and the document holding the unit readings overlay (DeviceMeasurementDataUI).
        /// Each document is its own object beside the scene, switched on in the first frame, so the scene's
        /// one main UI document still fills the screens' unset document references.
        /// </summary>
        static partial void AddMeasuringViews(SceneBuilder scene, GameObject views)
        {
            var viewType = SceneBuilder.TypeOf("APP.BasicAlignment.Views.MeasuringInformation.MeasuringInformationView");
            var dataType = SceneBuilder.TypeOf("APP.BasicAlignment.Views.MeasuringInformation.DeviceMeasurementDataUI");
            if (viewType == null || dataType == null) return;

            var panel = new GameObject("MeasuringInformationView");
            panel.SetActive(false);
            var panelDocument = panel.AddComponent<UIDocument>();
            panelDocument.visualTreeAsset = Resources.Load<VisualTreeAsset>("MeasuringInformation");
            SceneBuilder.Set(panel.AddComponent(viewType), "_uiDocument", panelDocument);

            var readings = new GameObject("DeviceMeasurementData");
            readings.SetActive(false);
            var readingsDocument = readings.AddComponent<UIDocument>();
            readingsDocument.visualTreeAsset = VisualTreeAsset.FromUxml(
                $"<ui:UXML xmlns:ui=\"UnityEngine.UIElements\"><{dataType.FullName} /></ui:UXML>");

            EngineLoop.Post(() =>
            {
                panel.SetActive(true);
                readings.SetActive(true);
                // Hidden until a screen shows it (its style sheet's starting state).
                foreach (var overlay in readingsDocument.rootVisualElement.Children()) overlay.style.display = DisplayStyle.None;
            });
        }
    }
}
