/*
 * Runs the screen where machine dimensions are typed one field at a time on the number pad, plus a
 * modal that asks how to recalculate results. DimensionsScreen keeps one live instance, builds in
 * OnEnable the static sidebar that RpmScreen also shows, and on EnterState shows the num pad,
 * highlights the active field and shows the stand's label heads. PrevField and NextActiveField
 * write the formatted value back into the field being left, then move through the available fields
 * by index, wrapping at either end. DimensionsResultsRecalculationModal resolves a UniTask with
 * the user's Choice and fades itself out.
 */
using System;
using System.Collections.Generic;
using APP.BasicAlignment.Express;
using API;
using Cysharp.Threading.Tasks;
using Libraries;
using Models;
using Modules;
using Newtonsoft.Json;
using UI.Elements;
using UniMob;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UIElements;
using Views.MeasuringStandView;
using Task = System.Threading.Tasks.Task;
using UnityEngine.SceneManagement;

namespace APP.BasicAlignment.Screens
{
    public class DimensionsScreen : Screen
    {
        /// <summary>
        /// Set in Awake; a second copy that wakes while another instance exists destroys its own
        /// GameObject.
        /// </summary>
        public static DimensionsScreen Instance { get; private set; }
        /// <summary>
        /// Raised by SetActiveField with the requested field, even when no view was found for it.
        /// </summary>
        public Action<DimensionsFields> ActiveFieldChanged;

        [Header("States")]
        [SerializeField] private Tolerances.TolerancesScreen _tolerancesState;
        [SerializeField] private CouplingScreen _couplingState;
        [SerializeField] private RpmScreen _rpmState;
        
        /// <summary>
        /// ExitState resets this to BetweenUnits, so the next EnterState highlights that field
        /// first.
        /// </summary>
        public DimensionsFields ActiveFieldName { get; private set; }
        public DimensionField ActiveField { get; private set; }
        private NumPadController _numPadController;
        /// <summary>
        /// Cached on each EnterState and used as the modulus in PrevField and NextActiveField; it
        /// must be non-zero before they run, since integer % 0 throws.
        /// </summary>
        private int _fieldCount;
        /// <summary>
        /// Kept apart from SidebarMenu so the license handler can put it back into slot 3 when
        /// thermal growth is not licensed.
        /// </summary>
        private ActionButton _rpmButton;
        /// <summary>
        /// Created only when SmartDistance is licensed and express mode is off; while it is null,
        /// SetActiveField skips the show/hide step.
        /// </summary>
        private UpdateSmartDistanceBtn _updateSmartDistanceBtn;

        /// <summary>
        /// Static so RpmScreen can show the same array; slot 3 is replaced in place by the license
        /// handler, so every holder of this reference sees the change.
        /// </summary>
        public static ActionButton[] SidebarMenu { get; private set; }
        
        private void Awake()
        {
        
            if (Instance != null && Instance != this)
            {
                    Destroy(gameObject);
            }
            else
            {
                   Instance = this;
            }
        }

        private void OnEnable()
        {
            // Looked up again on every enable rather than once.
            _numPadController = FindFirstObjectByType<NumPadController>();
            
            var i18n = I18n.Current;
            
            var sidebarButtonsAtlas = Resources.Load<SpriteAtlas>("buttons/RpmCoupling");
            // All sprites of the atlas are copied; index 0 is the RPM icon and index 1 the
            // coupling icon, so the atlas needs at least two sprites or the indexing throws.
            var sidebarButtonsSprites = new Sprite[sidebarButtonsAtlas.spriteCount ];
            sidebarButtonsAtlas.GetSprites(sidebarButtonsSprites);
            
            _rpmButton =  new ActionButton(() => AlignmentCtx.SwitchState(_rpmState).Forget(), i18n.setup.sideBarSetup.RpmBtn,
                ActionButton.Color.Blue, true, "", null, "buttons/", sidebarButtonsSprites[0], false);

            // Order matters: slot 3 is the one the license handler swaps between the RPM button
            // and the thermal growth button.
            SidebarMenu = new[] {
                new ActionButton(() => AlignmentCtx.SwitchState(ScreenManager.Instance.SetupScreen).Forget(),  i18n.common.sideBarCommon.BackBtn,ActionButton.Color.Blue, true, "", "Back", "buttons/", null, false),
                new ActionButton(() => AlignmentCtx.SwitchState(_tolerancesState).Forget(), i18n.setup.sideBarSetup.TolerancesBtn,
                    ActionButton.Color.Blue, true, "", "Tolerance", "buttons/", null, false),
                new ActionButton(() => AlignmentCtx.SwitchState(_couplingState).Forget(),  i18n.setup.sideBarSetup.CouplingBtn,
                    ActionButton.Color.Blue, true, "", null, "buttons/", sidebarButtonsSprites[1], false),
                _rpmButton,
            };
            
            // Subscribed on every OnEnable; when licensed features change, slot 3 becomes the
            // thermal growth screen's button if ThermalGrowth is present, otherwise the RPM
            // button.
            LicenseService.Instance.OnChanged += () =>
            {
                if (LicenseService.Instance.Features.Has(LicenseService.Feature.ThermalGrowth))
                {
                    SidebarMenu[3] = ThermalGrowth.ThermalGrowthScreen.Instance.GetSidebarButton();
                }
                else
                {
                    SidebarMenu[3] = _rpmButton;
                }
            };
        }

        public override async UniTask EnterState()
        {
            _fieldCount = MeasurementSetup.Instance.Dimensions.GetAvailableFields().Count;
            // Must be set before base.EnterState, which pushes _sidebarButtons to the sidebar
            // unless it is pinned.
            _sidebarButtons = SidebarMenu;
            
            await base.EnterState();
            IsEntered?.Invoke(true);
            
            await UniTask.NextFrame();

            var features = API.LicenseService.Instance.Features;
            // Created before SetActiveField runs below, so its first show/hide already matches the
            // active field.
            if (features.Has(LicenseService.Feature.SmartDistance) && !ExpressService.IsEnabled)
            {
                _updateSmartDistanceBtn = new UpdateSmartDistanceBtn();
                _ctx.ScreenContentUI.Add(_updateSmartDistanceBtn);
            }
                
            _numPadController.Show().Forget();
            SetActiveField(ActiveFieldName);
            
            await UniTask.NextFrame();
            
            // Runs one more frame after the field is activated.
            MeasuringStandView.Instance.SetupControl.ShowLabelHeads();
        }

        public void PrevField()
        {
            // Index of the previous field; it can be -1 here, which the modulus below turns into
            // the last index.
            var currIndex =  MeasurementSetup.Instance.Dimensions.GetFieldIndex(ActiveFieldName) - 1;
            
            // Writes the model's formatted value into the field being left before focus moves.
            UpdateFieldText(ActiveFieldName);
            
            // Worked example with 5 fields and the active one at index 0: currIndex is -1, and (-1
            // + 5) % 5 = 4 selects the last field.
            var fieldToSet = MeasurementSetup.Instance.Dimensions.GetFieldAtIndex((currIndex + _fieldCount) % _fieldCount);
            SetActiveField(fieldToSet);
        }

        public void NextActiveField()
        {
            var currIndex =  MeasurementSetup.Instance.Dimensions.GetFieldIndex(ActiveFieldName) + 1;
            UpdateFieldText(ActiveFieldName);
            // Past the last field (e.g. index 4 of 5 gives 5) the screen returns to setup only if
            // every dimension is filled; otherwise 5 % 5 = 0 wraps to the first field.
            if (currIndex >= _fieldCount && MeasurementSetup.Instance.Dimensions.IsFilled())
            {
                ScreenManager.Instance.SwitchSetupScreen();
                return;
            }
            
            var fieldToSet = MeasurementSetup.Instance.Dimensions.GetFieldAtIndex(currIndex % _fieldCount);
            
            SetActiveField(fieldToSet);
        }

        public void SetFirstUnFilledField()
        {
            var fieldToSet = MeasurementSetup.Instance.Dimensions.GetFirstUnfilledField();
            SetActiveField(fieldToSet);
        }

        public void SetActiveField(DimensionsFields field)
        {
            // The old field is deactivated even if the new one is not found below, which leaves no
            // field highlighted.
            ActiveField?.SetActiveField(false);
            
            var fieldValue = MeasuringStandView.Instance.SetupControl.GetDimensionFieldByName(field);
            // When no view exists for the field, ActiveFieldName and ActiveField keep their
            // previous values.
            if (fieldValue)
            {
                ActiveFieldName = field;
                ActiveField = fieldValue;
                fieldValue.SetActiveField(true);
            }

            ActiveFieldChanged?.Invoke(field);
            if (_updateSmartDistanceBtn is null) return;
            // The smart distance button is only visible for the two distance fields it can fill,
            // BetweenUnits and CouplingToVLM.
            if (field is DimensionsFields.BetweenUnits or DimensionsFields.CouplingToVLM)
                _updateSmartDistanceBtn.Show();
            else
                _updateSmartDistanceBtn.Hide();
        }

        private void UpdateFieldText(DimensionsFields fieldName)
        {
            
            var fieldValue = MeasuringStandView.Instance.SetupControl.GetDimensionFieldByName(fieldName);

            // Does nothing when the stand view has no field of that name.
            fieldValue?.SetValue(MeasurementSetup.Instance.Dimensions.FormatField(fieldName));
        }

        public override void ExitState()
        {
            IsEntered?.Invoke(false);
            
            var nextState = AlignmentCtx.NextState;
            // The num pad stays shown when moving on to RpmScreen or CouplingScreen and is hidden
            // for any other next state; NextState is already set by ScreenManager before Exit.
            if (_numPadController && nextState is RpmScreen or CouplingScreen)
            {
                
            }
            else
            {
                _numPadController.Hide().Forget();
            }

            ActiveField?.SetActiveField(false);
            ActiveField = null;
            ActiveFieldName = DimensionsFields.BetweenUnits;

            MeasuringStandView.Instance.SetupControl.HideLabelHeads();

            if (_updateSmartDistanceBtn != null)
            {
                // The button is removed from the content and cleared only after its hide finishes,
                // so a quick re-entry may create a new one while the old one is still fading.
                _updateSmartDistanceBtn.Hide().ContinueWith(() =>
                {
                    _ctx.ScreenContentUI.Remove(_updateSmartDistanceBtn);
                    _updateSmartDistanceBtn = null;
                }).Forget();
            }
        }
    }

    /// <summary>
    /// Full-screen overlay whose element itself acts as the backdrop and holds a content panel with
    /// title, body and three buttons.
    /// </summary>
    public class DimensionsResultsRecalculationModal : VisualElement
    {
        public enum Choice
        {
            Cancel,
            RecalculateCurrent,
            RecalculateAll
        }

        private const string StyleResource = "DimensionsResultsRecalculationModal";
        private const string USSModalConfirm = "modal-confirm";
        private const string USSActive = "modal-confirm--active";
        private const string USSContent = "modal-confirm-content";
        private const string USSModal = "dimensions-results-modal";
        private const string USSContentCustom = "dimensions-results-modal__content";
        private const string USSTitle = "dimensions-results-modal__title";
        private const string USSBody = "dimensions-results-modal__body";
        private const string USSButtonRow = "dimensions-results-modal__button-row";
        private const string USSPrimaryButton = "dimensions-results-modal__primary-button";
        private const string USSSecondaryButton = "dimensions-results-modal__secondary-button";
        private const string USSCancelButton = "dimensions-results-modal__cancel-button";

        /// <summary>
        /// Called with the first choice made; later clicks are ignored through _isClosing.
        /// </summary>
        private readonly Action<Choice> _onSelected;
        private bool _isClosing;

        public DimensionsResultsRecalculationModal(Action<Choice> onSelected)
        {
            _onSelected = onSelected;
            styleSheets.Add(Resources.Load<StyleSheet>("ModalConfirm"));
            styleSheets.Add(Resources.Load<StyleSheet>("FlatButton"));
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            InitializeUI();
        }

        private void InitializeUI()
        {
            var dimensionsLocalization = Libraries.I18n.Current.dimensions;

            AddToClassList(USSModalConfirm);
            AddToClassList(USSModal);

            var content = new VisualElement { usageHints = UsageHints.GroupTransform };
            content.AddToClassList(USSContent);
            content.AddToClassList(USSContentCustom);

            var title = new Label(dimensionsLocalization.ResultsRecalculationModalTitle);
            title.AddToClassList(USSTitle);

            var body = new Label(dimensionsLocalization.ResultsRecalculationModalBody);
            body.AddToClassList(USSBody);

            // The blue primary button recalculates all results; cancel and "update current" sit
            // together in a row underneath.
            var primaryButton = CreateButton(dimensionsLocalization.ResultsRecalculationModalUpdateAllBtn,
                FlatButton.Color.Blue,
                USSPrimaryButton,
                () => Select(Choice.RecalculateAll));

            var buttonRow = new VisualElement();
            buttonRow.AddToClassList(USSButtonRow);

            var cancelButton = CreateButton(dimensionsLocalization.ResultsRecalculationModalCancelBtn,
                FlatButton.Color.Gray,
                $"{USSSecondaryButton} {USSCancelButton}",
                () => Select(Choice.Cancel));

            var secondaryButton = CreateButton(dimensionsLocalization.ResultsRecalculationModalUpdateCurrentBtn,
                FlatButton.Color.Gray,
                USSSecondaryButton,
                () => Select(Choice.RecalculateCurrent));

            buttonRow.Add(cancelButton);
            buttonRow.Add(secondaryButton);

            content.Add(title);
            content.Add(body);
            content.Add(primaryButton);
            content.Add(buttonRow);
            Add(content);

            // Only clicks whose target is the backdrop itself cancel; clicks inside the content
            // target child elements and pass this check by.
            RegisterCallback<ClickEvent>(evt =>
            {
                if (evt.target == this)
                {
                    Select(Choice.Cancel);
                }
            });
        }

        private FlatButton CreateButton(string text, FlatButton.Color color, string className,
            Action onClick)
        {
            var button = new FlatButton(new Label(text), onClick, true, color);
            // Splitting on spaces with empty entries removed turns "a  b" into the two classes a
            // and b.
            foreach (string className2 in className.Split(new[] { ' ' },
                         StringSplitOptions.RemoveEmptyEntries))
            {
                button.AddToClassList(className2);
            }

            return button;
        }

        private void Select(Choice choice)
        {
            // Guards against a second click during the fade-out firing the callback again.
            if (_isClosing)
            {
                return;
            }

            _isClosing = true;
            _onSelected(choice);
            FadeOut().Forget();
        }

        /// <summary>
        /// Returns a task that finishes with the chosen value as soon as a button or the backdrop
        /// is clicked, before the fade-out ends.
        /// </summary>
        public static UniTask<Choice> Show(VisualElement root)
        {
            var taskCompleteSource = new UniTaskCompletionSource<Choice>();
            var modal = new DimensionsResultsRecalculationModal(result =>
            {
                taskCompleteSource.TrySetResult(result);
            });

            modal.FadeIn(root);
            return taskCompleteSource.Task;
        }

        private async UniTask FadeIn(VisualElement root)
        {
            root.Add(this);
            // The active class is applied 50 ms after the element is attached, not in the same
            // step.
            await Task.Delay(50);
            AddToClassList(USSActive);
        }

        private async UniTask FadeOut()
        {
            // Does nothing unless the active class is present; otherwise it removes the class and
            // detaches the element after 360 ms.
            if (!ClassListContains(USSActive))
            {
                return;
            }

            RemoveFromClassList(USSActive);
            await UniTask.Delay(360);
            RemoveFromHierarchy();
        }
    }
}
