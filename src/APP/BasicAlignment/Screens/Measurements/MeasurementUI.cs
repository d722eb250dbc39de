/*
 * Builds the measurement screen: a top container, a row of measure, new-measure, stop, step-back
 * and finish buttons, a method selector and a result preview, plus a 3D/2D/engineering view
 * switcher that is placed in the top bar. FadeIn applies the selected view, puts the switcher in
 * the top bar, marks the screen active and then creates UniMob reactions that tie button states,
 * stage CSS classes and progress to the Measurement and ResultsMeasurement models. FadeOut goes
 * back to 3D, removes the switcher and deactivates those reactions. License changes reset the view
 * to 3D and rebuild the switcher and method list, because the engineering view is licensed. The
 * method-settings panel is created on demand on the document root and destroyed each time it is
 * hidden.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using API;
using Models;
using APP.BasicAlignment.Screens;
using APP.BasicAlignment.Views.MeasuringInformation;
using Cysharp.Threading.Tasks;
using OneOf;
using UI.Elements;
using UI.Widgets.TopBar;
using UniMob;
using UnityEngine;
using UnityEngine.UIElements;
using Views.MeasuringStandView;

namespace APP.BasicAlignment.Screens.Measurements
{
    public class MeasurementUI : VisualElement
    {
        private const string StyleResource = "MeasurementsUI";

        private const string USSMeasurementScreen = "measurement-screen";
        /// <summary>
        /// Marks the screen as shown. FadeIn returns early while it is present, and
        /// OnLicenseChanged checks it before putting the switcher in the top bar.
        /// </summary>
        public const string USSMeasurementScreenActive = "measurement-screen--active";
        /// <summary>
        /// Prefix joined with the name of the stage value, e.g. stage Finished gives
        /// "measurement-screen--stage-Finished".
        /// </summary>
        private const string USSMeasurementScreenStage = "measurement-screen--stage-";
        private const string USSMeasurementScreenShowPreview = "measurement-screen--show-preview";

        private const string USSTopContainer = "measurement-screen__top-container";
        private const string USSResultPreview = "measurement-screen__result-preview";
       
        private const string USSControls = "measurement-screen__controls";
        private const string USSSelectMethod = "measurement-screen__controls-select-method";
        private const string USSNewMeasureBtn = "measurement-screen__controls-new-measure";
        private const string USSFinishBtn = "finish-btn";
        private const string USSStopBtn = "measurement-screen__controls-stop";
        private const string USSMeasureBtn = "measurement-screen__controls-measure";

        private const string USSControlsLeft = "measurement-screen__controls-left";
        private const string USSControlsRight = "measurement-screen__controls-right";

        /// <summary>
        /// Toggled on the finish button by the step reaction in BindToModel.
        /// </summary>
        private const string USSVisible = "visible";

        private VisualElement _topContainer;
        
        private VisualElement _controls;
        private ActionButton _measureBtn;
        private ActionButton _newMeasureBtn;
        private ActionButton _stepBackBtn;
        private ActionButton _finishBtn;
        private ActionButton _stopBtn;

        private SelectMethods _selectMethod;
        private SwitchItems _changeView;
        private MethodSettings _methodSettings;

        private ActionButton.ProgressBar _measureProgress;

        private ResultPreview _resultPreview;
        private EngineeringView _engineeringView;

        /// <summary>
        /// _currentViewType is the view ApplyView last set up, while _selectedViewType is the
        /// user's choice restored on FadeIn. Both start as ThreeD (0), so a first ApplyView(ThreeD)
        /// does nothing.
        /// </summary>
        private ViewType _currentViewType;
        private ViewType _selectedViewType;

        /// <summary>
        /// The stage class added last, kept so it can be removed when the stage changes; null until
        /// the first stage reaction runs.
        /// </summary>
        private string _measurementStageClass;

        /// <summary>
        /// Filled by BindToModel and emptied by DeactivateBindings, so FadeIn and FadeOut can run
        /// repeatedly without stacking reactions.
        /// </summary>
        private List<Reaction> _binds = new List<Reaction>();

        public MeasurementUI() : this(StyleResource)
        {
        }

        public MeasurementUI(string styleRes = StyleResource)
        {
            styleSheets.Add(Resources.Load<StyleSheet>(styleRes));
            AddToClassList(USSMeasurementScreen);

            var txt = Libraries.I18n.Current.measurement;
            var common = Libraries.I18n.Current.common;

            _topContainer = VisualElementTools.CreateElement(new VisualElement {usageHints = UsageHints.DynamicTransform}, USSTopContainer);
            _topContainer.styleSheets.Add(Resources.Load<StyleSheet>("LaserPosition"));
            _topContainer.Add(new ProgressBarLabels());

            _resultPreview = new ResultPreview(USSResultPreview, "ResultPreview");

            _controls = VisualElementTools.CreateElement(new VisualElement {usageHints = UsageHints.DynamicTransform}, USSControls);
            
            var containerLeft = VisualElementTools.CreateElement(new VisualElement {usageHints =  UsageHints.DynamicTransform},
                USSControlsLeft);
            
            _stepBackBtn = new ActionButton(StepBack, txt.StepBackBtn, ActionButton.Color.Orange, true, iconName: "back-round",  iconPath: "buttons/");
            _finishBtn = new ActionButton(FinishMeasurement, txt.FinishBtn, ActionButton.Color.Transparent, true, USSFinishBtn, "finish", "buttons/")
                {usageHints = UsageHints.DynamicTransform};
            _stopBtn = new ActionButton(Stop, common.Stop, ActionButton.Color.Transparent, true, USSStopBtn, "stop-icon", "buttons/")
                {usageHints = UsageHints.DynamicTransform};
            // Stays hidden until a continuous method starts loading, when ShowStopButton reveals
            // it.
            _stopBtn.style.display = DisplayStyle.None;
            
            containerLeft.Add(_stepBackBtn);
            containerLeft.Add(_finishBtn);

            var containerRight = VisualElementTools.CreateElement(new VisualElement(), USSControlsRight);
            // The new-measure button calls the model's Reset directly, without the confirmation
            // FinishMeasurementAsync asks for.
            _newMeasureBtn = new ActionButton(Models.Measurement.Instance.Reset, txt.NewMeasureBtn, ActionButton.Color.Transparent, true, USSNewMeasureBtn, "new-measure", "buttons/")
                {usageHints = UsageHints.DynamicTransform};

            // One progress bar shared by the measure and stop buttons; ShowStopButton and
            // HideStopButton move it between them.
            _measureProgress = new ActionButton.ProgressBar();
            
            _measureBtn = new ActionButton(Measure, txt.MeasureBtn, ActionButton.Color.Green, true, USSMeasureBtn, iconName: "Measure", iconPath: "buttons/")
                {usageHints = UsageHints.DynamicTransform};

            containerRight.Add(_measureBtn);
            containerRight.Add(_newMeasureBtn);
            containerRight.Add(_stopBtn);

            _controls.Add(containerLeft);
            _controls.Add(containerRight);

            // The switcher is only created here and is not added to this element; FadeIn hands it
            // to the top bar. CreateSelectMethod must run after _controls exists because it adds
            // the selector there.
            CreateChangeView();
            CreateSelectMethod();

            Add(_topContainer);
            Add(_controls);
            Add(_resultPreview);
            // On a license change the switcher options and method list are rebuilt by
            // OnLicenseChanged.
            LicenseService.Instance.OnChanged += OnLicenseChanged;
        }

        private void Measure() => Models.Measurement.Instance.Measure();
        private void StepBack() => StepBackMeasurement().Forget();
        private void FinishMeasurement() => FinishMeasurementAsync().Forget();
        /// <summary>
        /// Does nothing if the model has no stop handler set.
        /// </summary>
        private void Stop() => Models.Measurement.Instance.StopMeasurement?.Invoke();

        private async UniTaskVoid StepBackMeasurement()
        {
            // At step 0 stepping back goes ahead without asking; from step 1 onward the user must
            // confirm first.
            if (Models.Measurement.Instance.CurrentStep < 1)
            {
                Models.Measurement.Instance.StepBack();
                return;
            }
            
            var localization = Libraries.I18n.Current;
            var isConfirm = await ModalConfirm.Show( panel.visualTree, localization.measurement.StepBackModalMsg,
                new ModalConfirm.ButtonData(localization.common.ContinueBtn, FlatButton.Color.Red),
                new ModalConfirm.ButtonData(localization.common.CancelBtn, FlatButton.Color.Gray),
                icon: "common/delete-basket-icon");

            if (!isConfirm)
                return;

            // The icon is rotated only after confirmation, just before the model steps back.
            _stepBackBtn.RotateIcon();
            Models.Measurement.Instance.StepBack();
        }

        private async UniTaskVoid FinishMeasurementAsync()
        {
            // With no active result, finishing throws the measurement away, so the user confirms
            // first; with an active result Reset runs at once.
            if (!ResultsMeasurement.Instance.HasActiveResult)
            {
                var localization = Libraries.I18n.Current;
                var isConfirm = await ModalConfirm.Show(panel.visualTree,
                    localization.measurement.ClearMeasureModalMsg,
                    new ModalConfirm.ButtonData(localization.common.ContinueBtn, FlatButton.Color.Red),
                    new ModalConfirm.ButtonData(localization.common.CancelBtn, FlatButton.Color.Gray),
                    icon: "common/delete-basket-icon");
                
                if (!isConfirm)
                    return;

                _finishBtn.RotateIcon();
            }

            Models.Measurement.Instance.Reset();
        }

        /// <summary>
        /// The value is the switcher index, which matches ViewType: 0 is 3D, 1 is 2D, 2 is EV.
        /// </summary>
        private void ChangeView(uint viewType)
        {
            var requestedType = GetAvailableViewType((ViewType)viewType);
            _selectedViewType = requestedType;
            ApplyView(requestedType);
        }

        private void ApplyView(ViewType type)
        {
            // Checked again here because FadeIn, FadeOut and OnLicenseChanged call ApplyView
            // directly.
            type = GetAvailableViewType(type);
            
            // Without this check a second EV request would create and insert another engineering
            // view.
            if (_currentViewType == type)
                return;

            var previewsType = _currentViewType;
            _currentViewType = type;
            switch (type)
            {
                case ViewType.TwoD:
                case ViewType.ThreeD:
                {
                    MeasuringStandView.Instance.SetActiveView(true);
                    MeasuringStandView.Instance.SetFlatView(type == ViewType.TwoD);
                    
                    // Switching between 3D and 2D only changes the stand view; the rest of the UI
                    // is restored only when leaving EV.
                    if (previewsType != ViewType.EV)
                        break;

                    _topContainer.style.display = DisplayStyle.Flex;
                    MeasuringInformationView.Instance?.SwitchRepresentation(null);

                    HideEngineeringView();
                    // Add moves the result preview back to the end of this screen's children after
                    // the engineering view is removed.
                    Add(_resultPreview);
                    DeviceMeasurementDataUI.Instance.Show();

                    BlurredOverlay.Instance.Hide();
                    _selectMethod.SetLayout(SelectMethods.Type.Vertical);
                    break;
                }
                case ViewType.EV:
                {
                    // A new engineering view is made each time EV is entered and inserted at index
                    // 0, behind the controls; HideEngineeringView discards it.
                    _engineeringView = new EngineeringView(_resultPreview);
                    Insert(0, _engineeringView);
                    _engineeringView.FadeIn();

                    _topContainer.style.display = DisplayStyle.None;
                    MeasuringInformationView.Instance?.SwitchRepresentation(_engineeringView.MeasuringInformationRoot);
                    // The stand view is disabled 200 ms after the engineering view starts fading
                    // in.
                    UniTask.Delay(200).ContinueWith(MeasuringStandView.Instance.DisableView);

                    DeviceMeasurementDataUI.Instance.Hide();

                    BlurredOverlay.Instance.Show("Measurement");
                    _selectMethod.SetLayout(SelectMethods.Type.Horizontal);
                    break;
                }
            }
        }

        private void HideEngineeringView()
        {
            _engineeringView?.RemoveFromHierarchy();
            _engineeringView = null;
        }

        /// <summary>
        /// Undefined values, e.g. (ViewType)5, and EV without the EngineeringView license feature
        /// both fall back to ThreeD.
        /// </summary>
        private ViewType GetAvailableViewType(ViewType type)
        {
            if (!Enum.IsDefined(typeof(ViewType), type))
                return ViewType.ThreeD;

            if (type == ViewType.EV && !LicenseService.Instance.Features.Has(LicenseService.Feature.EngineeringView))
                return ViewType.ThreeD;

            return type;
        }

        private void BindToModel()
        {
            var measurementModel = Models.Measurement.Instance;
            var resultsMeasurementModel = Models.ResultsMeasurement.Instance;

            // The progress bar is put back on the measure button at every bind.
            _measureBtn.SetProgressBar(_measureProgress);
            
            // Swaps the stage class only when the stage changes and toggles the preview class from
            // ShowPreliminaryResult.
            _binds.Add(Atom.Reaction(measurementModel.Lifetime, () => (measurementModel.Stage, measurementModel.ShowPreliminaryResult), state =>
            {
                var measurementStageClass = USSMeasurementScreenStage + state.Item1.ToString();
                if (_measurementStageClass != measurementStageClass)
                {
                    if (_measurementStageClass != null) RemoveFromClassList(_measurementStageClass);
                    AddToClassList(measurementStageClass);
                    _measurementStageClass = measurementStageClass;
                }
                
                EnableInClassList(USSMeasurementScreenShowPreview, state.Item2);
            }));

            _binds.Add(Atom.Reaction(measurementModel.Lifetime, () => (measurementModel.CurrentMethod, measurementModel.IsLoading), state =>
            {
                // Only continuous methods toggle the stop button; for other methods it is left as
                // it is.
                if (measurementModel.CurrentMethodInstance.IsContinuous && state.Item2)
                    ShowStopButton();
                else if (measurementModel.CurrentMethodInstance.IsContinuous)
                    HideStopButton();
            }));
            
            _binds.Add(Atom.Reaction(measurementModel.Lifetime, () =>
            {
                // Measure is allowed only with a valid rotation and no load in progress; the
                // button spins while loading.
                _measureBtn.Enabled = measurementModel.IsRotationValid && !measurementModel.IsLoading;
                _measureBtn.Rotation = measurementModel.IsLoading;
            }));
            
            _binds.Add(Atom.Reaction(measurementModel.Lifetime, () => 
                (measurementModel.CurrentStep, measurementModel.IsLoading, measurementModel.HasCurrentMeasurementProcess, resultsMeasurementModel.HasActiveResult, resultsMeasurementModel.CanEditSelectedResultAsActive), state =>
            {
                // Edit mode means the selected result can be edited as active, or a process exists
                // without an active result. Example: step 2, not loading, process present, no
                // active result gives edit mode true, so both finish and step back are enabled.
                var isEditMode = state.Item5 || (state.Item3 && !state.Item4);
                _finishBtn.Enabled = state.Item1 > 0 && !state.Item2 && isEditMode;
                _stepBackBtn.Enabled = !state.Item2 && isEditMode;
                _finishBtn.EnableInClassList(USSVisible, state.Item1 > 0 && measurementModel.Stage != MeasurementStage.Finished);
            }));
            
            _binds.Add(Atom.Reaction<float>(measurementModel.Lifetime, () => measurementModel.MeasuringProgress, progress =>
            {
                _measureProgress.Progress = progress;
            }));
            
            // The preview is refreshed whenever the active result or its presence changes.
            _binds.Add(Atom.Reaction(resultsMeasurementModel.Lifetime, () => (resultsMeasurementModel.HasActiveResult, resultsMeasurementModel.ActiveResult), _ => 
                _resultPreview.Values = GetCurrentResultPreview()));
        }

        private ResultMeasurement GetCurrentResultPreview()
        {
            return ResultsMeasurement.Instance.ActiveResult;
        }

        /// <summary>
        /// Going back to 3D tears down the engineering view if it was open. The switcher is rebuilt
        /// because its option list depends on the license, and it replaces the top bar slot only
        /// while the screen is active.
        /// </summary>
        private void OnLicenseChanged()
        {
            _selectedViewType = ViewType.ThreeD;
            ApplyView(_selectedViewType);
            CreateSelectMethod();
            CreateChangeView();

            if (ClassListContains(USSMeasurementScreenActive))
            {
                _changeView.SetValue((uint)_selectedViewType);
                TopBar.Instance.SetLeftSlot(_changeView);
            }

            // Null when the settings panel was never opened or has been hidden.
            _methodSettings?.RefreshFromModel();
        }

        private void CreateChangeView()
        {
            // Label order must match ViewType values; the EV label is appended only with the
            // license and falls back to "EV" when the localized text is blank.
            var types = new[]
            {
                "3D",
                "2D"
            };

            if (LicenseService.Instance.Features.Has(LicenseService.Feature.EngineeringView))
            {
                var label = string.IsNullOrWhiteSpace(Libraries.I18n.Current.measurement.ExpertViewLbl)
                    ? "EV"
                    : Libraries.I18n.Current.measurement.ExpertViewLbl;

                types = new[]
                {
                    "3D",
                    "2D",
                    label
                };
            }

            // The starting index goes through GetAvailableViewType, so a stored EV choice without
            // the license shows as 3D.
            _changeView = new SwitchItems(types, ChangeView, (uint)GetAvailableViewType(_selectedViewType));
        }

        private void CreateSelectMethod()
        {
            // The first call creates the selector and adds it to the controls; later calls only
            // refresh its method list.
            if (_selectMethod == null)
            {
                _selectMethod = new SelectMethods();
                _selectMethod.usageHints = UsageHints.DynamicTransform;
                _selectMethod.AddToClassList(USSSelectMethod);
                _selectMethod.ShowMethodSettingsClicked += ShowMethodSettingsFromButton;
                _controls.Add(_selectMethod);
                return;
            }

            _selectMethod.UpdateMethods();
        }

        /// <summary>
        /// The panel is added to the root of the ScreenManager document rather than to this screen,
        /// and starts hidden.
        /// </summary>
        private void EnsureMethodSettingsCreated()
        {
            if (_methodSettings != null)
                return;

            _methodSettings = new MethodSettings
            {
                style =
                {
                    display = DisplayStyle.None
                }
            };

            _methodSettings.Closed += HideMethodSettings;
            _methodSettings.Applied += HideMethodSettings;
            ScreenManager.Instance.UIDocument.rootVisualElement.Add(_methodSettings);
            _methodSettings.Hide();
        }

        /// <summary>
        /// Only the SmartSpin method opens the settings panel.
        /// </summary>
        private void ShowMethodSettingsFromButton()
        {
            if (Models.Measurement.Instance.CurrentMethod != MeasurementMethodType.SmartSpin)
                return;

            ShowMethodSettings();
        }

        private void ShowMethodSettings()
        {
            EnsureMethodSettingsCreated();

            if (_methodSettings == null)
                return;

            // The panel is captured so the Show scheduled 50 ms later runs only if it is still the
            // current panel; if HideMethodSettings cleared the field in between, Show is skipped.
            var methodSettings = _methodSettings;

            _methodSettings.RefreshFromModel();

            // The panel is displayed first so the delayed Show runs on a visible element.
            _methodSettings.style.display = DisplayStyle.Flex;
            methodSettings.schedule.Execute(() =>
            {
                if (_methodSettings != methodSettings)
                    return;

                methodSettings.Show();
            }).StartingIn(50);
        }

        /// <summary>
        /// The field is cleared first, so repeated calls and a pending Show become no-ops. The
        /// panel is hidden, unsubscribed and removed after APPEARANCE_DELAY_MS, and the next
        /// ShowMethodSettings builds a new one.
        /// </summary>
        private void HideMethodSettings()
        {
            if (_methodSettings == null)
                return;

            var methodSettings = _methodSettings;
            _methodSettings = null;

            methodSettings.Closed -= HideMethodSettings;
            methodSettings.Applied -= HideMethodSettings;
            methodSettings.Hide();
            UniTask.Delay(MethodSettings.APPEARANCE_DELAY_MS).ContinueWith(() =>
            {
                methodSettings.RemoveFromHierarchy();
            });
        }
        
        /// <summary>
        /// The measure button moves down 300 px; after 50 ms the stop button moves into place and
        /// takes the progress bar.
        /// </summary>
        private void ShowStopButton()
        {
            _stopBtn.style.display = DisplayStyle.Flex;
            _measureBtn.style.translate = new StyleTranslate(new Translate(0, 300));
            
            UniTask.Delay(50).ContinueWith(() =>
            {
                _stopBtn.style.translate = new StyleTranslate(new Translate(0, 0));
                _stopBtn.SetProgressBar(_measureProgress);
            });
        }
        
        /// <summary>
        /// The reverse of ShowStopButton: after 400 ms the stop button is hidden and the progress
        /// bar returns to the measure button.
        /// </summary>
        private void HideStopButton()
        {
            _stopBtn.style.translate = new StyleTranslate(new Translate(0, 300));
            _measureBtn.style.translate = StyleKeyword.Null;
            
            UniTask.Delay(400).ContinueWith(() =>
            {
                _stopBtn.style.display = DisplayStyle.None;
                _measureBtn.SetProgressBar(_measureProgress);
            });
        }

        /// <summary>
        /// Steps are spaced three frames apart; the token cancels the waits, leaving whatever steps
        /// already ran. Old reactions are deactivated before binding so they are not duplicated.
        /// </summary>
        public async UniTask FadeIn(CancellationToken token = default)
        {
            if (ClassListContains(USSMeasurementScreenActive))
                return;
            
            _selectedViewType = GetAvailableViewType(_selectedViewType);
            _changeView.SetValue((uint)_selectedViewType);
            ApplyView(_selectedViewType);

            if (_selectedViewType != ViewType.EV)
                DeviceMeasurementDataUI.Instance.Show();
            
            await UniTask.DelayFrame(3, cancellationToken: token);
            TopBar.Instance.SetLeftSlot(_changeView);

            await UniTask.DelayFrame(3, cancellationToken: token);
            AddToClassList(USSMeasurementScreenActive);
                
            await UniTask.DelayFrame(3, cancellationToken: token);
            DeactivateBindings();
            BindToModel();
        }

        /// <summary>
        /// Turns off flat view and applies 3D, which removes any engineering view, then clears the
        /// top bar slot and the settings panel. The returned 400 ms delay leaves time for the
        /// fade-out.
        /// </summary>
        public UniTask FadeOut()
        {
            if(MeasuringStandView.Instance.IsFlatView)
                MeasuringStandView.Instance.SetFlatView(false);
            ApplyView(ViewType.ThreeD);
            
            TopBar.Instance.SetLeftSlot(null);
            DeviceMeasurementDataUI.Instance.Hide();
            HideMethodSettings();
            
            DeactivateBindings();
            RemoveFromClassList(USSMeasurementScreenActive);
            return UniTask.Delay(400);
        }
        
        /// <summary>
        /// Deactivates every stored reaction and empties the list, so later model changes no longer
        /// touch this screen.
        /// </summary>
        private void DeactivateBindings()
        {
            _binds.ForEach(reaction => reaction.Deactivate());
            _binds.Clear();
        }

        /// <summary>
        /// Values are the switcher indexes used by ChangeView and CreateChangeView.
        /// </summary>
        public enum ViewType
        {
            ThreeD = 0,
            TwoD = 1,
            EV = 2
        }
    }
}
