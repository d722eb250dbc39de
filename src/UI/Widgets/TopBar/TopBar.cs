/*
 * A singleton top bar whose children are built asynchronously. The constructor sets Instance and
 * starts Initialize, which waits until Devices.Instance exists and one more frame before adding
 * the left slot, the align steps container and the device monitors. SetLeftSlot replaces the left
 * slot's content with a cross-fade.
 */
using Cysharp.Threading.Tasks;
using Models;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Widgets.TopBar
{
    [UxmlElement]
    public class TopBar : VisualElement
    {
        public static TopBar Instance { get; private set; }
        
        const string USSTopBar = "top-bar";
        
        const string USSLeftSlot = "left-slot";

        private AlignStepsContainer _alignStepsContainer;
        private VisualElement _leftSlot;

        public TopBar()
        {
            Instance = this;
            
            pickingMode = PickingMode.Ignore;
            AddToClassList(USSTopBar);
            Initialize().Forget();
        }

        public async UniTaskVoid SetLeftSlot(VisualElement element)
        {
            // Fades the old content to 0 opacity over 150 ms before clearing it; _leftSlot is null
            // until Initialize has finished, so this must not run earlier.
            if (_leftSlot.childCount > 0)
            {
                _leftSlot.style.opacity = 0;
                await UniTask.Delay(150);
            
                _leftSlot.Clear();
            }

            // With a null element the slot is left empty and, if it had content, at opacity 0.
            if (element is null)
            {
                return;
            }
            
            _leftSlot.Add(element);

            await UniTask.Delay(150);
            
            _leftSlot.style.opacity = 1;
        }

        private async UniTaskVoid Initialize()
        {
            if (Devices.Instance == null)
            {
                await UniTask.WaitUntil(() => Devices.Instance != null);
            }

            await UniTask.NextFrame();
            
            _leftSlot = new VisualElement();
            _leftSlot.AddToClassList(USSLeftSlot);
            
            _alignStepsContainer = new AlignStepsContainer();
            
            Add(_leftSlot);
            Add(_alignStepsContainer);
            Add(new DeviceMonitors());
        }
    }
}
