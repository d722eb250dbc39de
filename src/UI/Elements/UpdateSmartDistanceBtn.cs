/*
 * Shows a dimensions icon over a transparent action button; pressing the button spins its icon and
 * starts a smart-distance refresh for the shared Devices and MeasurementSetup instances without
 * awaiting it. Show adds the "visible" class after a short delay, and Hide removes it and then
 * waits before returning.
 */
using API.DeviceService;
using Cysharp.Threading.Tasks;
using Models;
using UnityEngine;
using UnityEngine.UIElements;
using Image = UnityEngine.UIElements.Image;

namespace UI.Elements
{
    [UxmlElement]
    public partial class UpdateSmartDistanceBtn : VisualElement
    {
        private const string StyleResource = "UpdateSmartDistanceBtn";
        private const string USSRoot = "update-smart-distance-btn";
        private const string USSVisible = "visible";

        private ActionButton _btn;

        public UpdateSmartDistanceBtn()
        {
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USSRoot);

            var img = new Image
            {
                sprite = Resources.Load<Sprite>("buttons/Dimensions"),
                style =
                {
                    width = 40,
                    height = 40,

                    marginBottom = 10,
                    opacity = 0.6f,
                }
            };

            _btn = new ActionButton(RequestUpdateSmartDistance, "", ActionButton.Color.Transparent,
                true, "", "restart-icon-btn", "buttons/");

            Add(img);
            Add(_btn);
        }

        private void RequestUpdateSmartDistance()
        {
            _btn.RotateIcon();
            // Forget discards the task, so this returns at once and the refresh cannot be
            // cancelled from here.
            DeviceOperations.RefreshSmartDistance(Devices.Instance, MeasurementSetup.Instance.Dimensions, System.Threading.CancellationToken.None).Forget();
        }

        public void Show()
        {
            // The class is added 50 ms after the call, not immediately.
            schedule.Execute(() => { AddToClassList(USSVisible); }).StartingIn(50);
        }

        public async UniTask Hide()
        {
            RemoveFromClassList(USSVisible);
            // Callers that await Hide resume 350 ms after the class is removed.
            await UniTask.Delay(350);
        }
    }
}
