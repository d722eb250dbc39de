/*
 * Shows the report through a WebApp component, initialized in OnEnable and asked to display the
 * report on each EnterState; ExitState does nothing.
 */
using API;
using Cysharp.Threading.Tasks;
using Libraries;
using Models;
using UnityEngine;
using UnityEngine.UIElements;
using Views.MeasuringStandView;

namespace APP.BasicAlignment.Screens
{
    public class ReportScreen : Screen
    {
        [SerializeField] private WebApp _reportEditingWebApp;
        
        void OnEnable()
        {
            _reportEditingWebApp.Initialize();
        }

        /// <summary>
        /// Does not call the base, so no sidebar or step notification is sent on entry.
        /// </summary>
        public override async UniTask EnterState()
        {
            _reportEditingWebApp.ShowReport();
        }

        public override void ExitState()
        {
        }
    }
}
