/*
 * A UI Toolkit panel with three numbered step elements and a green confirm button, styled by a
 * style sheet loaded from Resources. It becomes visible by adding the active class after a delay
 * and hides by removing that class. The container itself ignores picking, so only its children
 * react to the pointer.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.SoftFoot.Views
{
    public class ConfirmSoftFoot : VisualElement
    {
        private const string StyleResource = "ConfirmSoftFoot";
        private const string USSContainerConfirmSoftFoot = "container-confirm-soft-foot";

        private const string USSConfirmSoftFoot = "confirm-soft-foot";
        private const string USSActive = "container-confirm-soft-foot--active";
        
        private const string USSStep = "confirm-soft-foot-step";
        private const string USSStepNumber = "confirm-soft-foot-step__number";
        private const string USSStepIcon = "confirm-soft-foot-step__icon";
        private const string USSFirstStep = "confirm-soft-foot-step--first";
        private const string USSSecondStep = "confirm-soft-foot-step--second";
        private const string USSThirdStep = "confirm-soft-foot-step--third";

        private const string USSConfirmButton = "confirm-soft-foot__confirm";

        private IVisualElementScheduledItem _scheduledItem;

        /// <summary>
        /// The parameterless constructor only logs on confirm.
        /// </summary>
        public ConfirmSoftFoot() : this(() => { Debug.Log("confirm softFoot"); }) { }

        public ConfirmSoftFoot(Action onConfirm, string styleRes = StyleResource)
        {
            pickingMode = PickingMode.Ignore;
            // styleRes is a path under a Resources folder, and the default is StyleResource.
            styleSheets.Add(Resources.Load<StyleSheet>(styleRes));
            AddToClassList(USSContainerConfirmSoftFoot);

            VisualElement confirmSoftFeet = VisualElementTools.CreateElement(new VisualElement(), USSConfirmSoftFoot);

            VisualElement firstStepRoot = CreateStep(USSFirstStep);
            VisualElement secondStepRoot = CreateStep(USSSecondStep, 2);
            VisualElement thirdStepRoot = CreateStep(USSThirdStep, 3);
            
            var confirmButton = new ActionButton(onConfirm, "", ActionButton.Color.Green, className: USSConfirmButton, iconName: "Confirm");
            
            VisualElementTools.AddChildToElement(confirmSoftFeet, firstStepRoot, secondStepRoot, thirdStepRoot);
            Add(confirmSoftFeet);
            Add(confirmButton);
        }

        /// <summary>
        /// Each step carries its own modifier class, a shared icon element and a label with its
        /// number; number defaults to 1.
        /// </summary>
        private VisualElement CreateStep(string className, int number = 1)
        {
            var step = VisualElementTools.CreateElement(new VisualElement(), USSStep, className);
            step.Add(VisualElementTools.CreateElement(new VisualElement(), USSStepIcon));
            step.Add(VisualElementTools.CreateElement(new Label(number.ToString()), USSStepNumber));

            return step;
        }

        /// <summary>
        /// delay is in milliseconds, so the default of 2000 shows the panel after two seconds. Only
        /// the latest scheduled item is kept, and that is the one Hide pauses.
        /// </summary>
        public void Show(float delay = 2000)
        {
            _scheduledItem = schedule.Execute(() => { AddToClassList(USSActive); }).StartingIn((long)delay);
        }

        public void Hide()
        {
            // Pausing stops a pending Show from adding the class back after Hide.
            _scheduledItem?.Pause();
            RemoveFromClassList(USSActive);
        }
    }
}
