/*
 * Builds the end-of-express control panel, which holds a report button and a green alignment
 * button that calls ExpressService.Instance.EnterAlignment. The panel starts undisplayed and
 * ignores pointer picking itself. Show displays the panel and adds the visible class 10 ms later,
 * while Hide removes that class and schedules removal from the hierarchy 300 ms later. The pending
 * removal is kept in a handle, so a Show that arrives within those 300 ms pauses it and the panel
 * stays.
 */
using API;
using UI.Elements;
using Libraries;
using APP.BasicAlignment.Screens;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Express.UI
{
    public class ControlEndExpress : VisualElement
    {
        private const string StyleResource = "ControlEndExpress";

        private const string USSRoot = "root";
        private const string USSReport = "report";
        private const string USSAlignment = "alignment";
        private const string USSVisible = "visible";

        private IVisualElementScheduledItem _removeFromHierarchyHandle;

        public ControlEndExpress()
        {
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            styleSheets.Add(Resources.Load<StyleSheet>("FlatButton"));
            style.display = DisplayStyle.None;
            pickingMode = PickingMode.Ignore;
            AddToClassList(USSRoot);

            var reportButton = Screens.Home.HomeUI.CreateReportButton(true);
            reportButton.AddToClassList(USSReport);
            var alignmentButton = new FlatButton(
                new Label(I18n.Current.common.Alignment),
                ExpressService.Instance.EnterAlignment,
                true,
                FlatButton.Color.Green,
                USSAlignment,
                "buttons/alignment-round-icon"
            );
            Add(reportButton);
            Add(alignmentButton);
        }

        public void Show()
        {
            if (_removeFromHierarchyHandle != null)
            {
                _removeFromHierarchyHandle.Pause();
                _removeFromHierarchyHandle = null;
            }

            style.display = DisplayStyle.Flex;
            schedule.Execute(() => { AddToClassList(USSVisible); }).StartingIn(10);
        }

        public void Hide()
        {
            // Skips when the panel was never shown or has already left its parent.
            if (!style.display.Equals(DisplayStyle.Flex) || parent == null)
            {
                return;
            }

            RemoveFromClassList(USSVisible);
            // Pausing any earlier pending removal keeps only one removal scheduled at a time.
            _removeFromHierarchyHandle?.Pause();
            _removeFromHierarchyHandle =
                schedule.Execute(() =>
                {
                    // The parent check covers the panel being detached by other code during the
                    // delay.
                    if (parent != null)
                    {
                        RemoveFromHierarchy();
                    }
                }).StartingIn(300);
        }
    }
}
