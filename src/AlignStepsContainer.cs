/*
 * Builds the row of five alignment step buttons (setup, measure, results, live, report),
 * highlights the one matching the current alignment step, and enables or disables each button from
 * the measurement models. The constructor creates the buttons, wires each to a screen switch on
 * its singleton, and marks the initial step active. BindModel starts a reaction that recomputes
 * the enabled states whenever the watched model values change. SetInteractiveSteps pushes a
 * separate interactive flag, which UpdateSteps combines with the same inputs. UnBindModel, or a
 * repeated BindModel, deactivates the reaction.
 */
using APP.BasicAlignment.Screens;
using APP.BasicAlignment.Screens.Live;
using APP.BasicAlignment.Screens.Measurements;
using APP.BasicAlignment.Screens.Results;
using APP.BasicAlignment.Screens.Setup;
using Models;
using System;
using UnityEngine;
using UnityEngine.UIElements;

[UxmlElement]
public partial class AlignStepsContainer : VisualElement
{
    private const string StyleResource = "uss/AlignStepsContainerStyle";
    private const string USSStepsContainer = "steps-container";
    private const string USSActiveStep = "active-step";

    private AlignStep _setupStep;
    private AlignStep _measureStep;
    private AlignStep _resultStep;
    private AlignStep _liveStep;
    private AlignStep _reportStep;
    /// <summary>
    /// Step that holds the active class; null until the first SetActiveStep, which the constructor
    /// calls.
    /// </summary>
    private AlignStep currentActiveStep;
    /// <summary>
    /// Plain field that the reaction does not watch, so SetInteractiveSteps must call UpdateSteps
    /// itself for a change to show; later reaction runs read the stored value.
    /// </summary>
    private bool _isInteractive = true;

    /// <summary>
    /// Deactivator of the current reaction; BindModel calls it first, so at most one reaction
    /// drives the buttons.
    /// </summary>
    private Action _unBindModel;

    /// <summary>
    /// Use this constructor when adding element through <see cref="UQueryBuilder{${T}}.Build"/> or <see cref="UIDocument"/> in the UI Builder
    /// </summary>
    public AlignStepsContainer() : this(AlignmentSteps.SETUP) { }

    public AlignStepsContainer(
        AlignmentSteps activeState,
        string styleRes = StyleResource
    ) : base()
    {
        styleSheets.Add(Resources.Load<StyleSheet>(styleRes));
        AddToClassList(USSStepsContainer);

        _setupStep = VisualElementTools.CreateElement(new AlignStep("buttons/Dimensions", SetupScreen.Instance.SwitchScreen));
        // Only setup starts enabled; the other four are created disabled until UpdateSteps enables
        // them.
        _measureStep = VisualElementTools.CreateElement(new AlignStep("buttons/Measure", MeasurementScreen.Instance.SwitchScreenWithControlIfLive, true));
        _resultStep = VisualElementTools.CreateElement(new AlignStep("buttons/Result", ResultsScreen.Instance.SwitchScreen, true));
        _liveStep = VisualElementTools.CreateElement(new AlignStep("buttons/LiveAlignment", LiveScreen.Instance.SwitchScreen, true));
        _reportStep = VisualElementTools.CreateElement(new AlignStep("buttons/Report", WebApp.Instance.ShowReport, true));

        Add(_setupStep);
        Add(_measureStep);
        Add(_resultStep);
        Add(_liveStep);
        Add(_reportStep);

        // SOFTFOOT is not handled in SetActiveStep, so passing it throws.
        SetActiveStep(activeState);

        // Only the outer corners are rounded: bottom-left of the first step and bottom-right of
        // the last, which also drops its right border.
        var borderRadius = 20f;
        var rc = new VisualElement();
        rc.AddToClassList("union-border-top-right");

        var lc = new VisualElement();
        lc.AddToClassList("union-border-top-left");

        _setupStep.style.borderBottomLeftRadius = borderRadius;
        _reportStep.style.borderBottomRightRadius = borderRadius;

        _reportStep.style.borderRightWidth = 0;

        _setupStep.Add(lc);
        _reportStep.Add(rc);
    }

    public void SetActiveStep(AlignmentSteps step)
    {
        // Maps the four handled steps to buttons; any other value throws before the highlight
        // changes, so the old step keeps its class.
        AlignStep newActiveStep = step switch
        {
            AlignmentSteps.SETUP => _setupStep,
            AlignmentSteps.MEASURE => _measureStep,
            AlignmentSteps.RESULTS => _resultStep,
            AlignmentSteps.LIVE => _liveStep,
            _ => throw new System.Exception($"{step} is not implemented in AlignStepsContainer")
        };

        // Removing the class from the old step before adding it to the new one keeps exactly one
        // step highlighted, also when the same step is set again.
        currentActiveStep?.RemoveFromClassList(USSActiveStep);
        newActiveStep.AddToClassList(USSActiveStep);
        currentActiveStep = newActiveStep;
    }

    public void SetInteractiveSteps(bool isInteractive)
    {
        _isInteractive = isInteractive;
        UpdateSteps((
            MeasurementSetup.Instance.IsFilled,
            !MeasurementSetup.Instance.BaseBound.CustomizationEnabled || MeasurementSetup.Instance.BaseBound.IsValid(),
            Measurement.Instance.IsLoading,
            ResultsMeasurement.Instance.SelectedResult.HasValue
        ));
    }

    /// <summary>
    /// Worked case: interactive, not loading, dimensions filled, limits set and no selected result
    /// leave setup and measure enabled and results, live and report disabled; selecting a result
    /// then enables all five. Loading, or a false interactive flag, disables all five.
    /// </summary>
    private void UpdateSteps((bool isDimensionsFilled, bool isLimitsSet, bool isLoading, bool haveResults) state)
    {
        var isStepsInteractive = _isInteractive && !state.isLoading;
        // Limits count as set when base-bound customization is off, or when it is on and the bound
        // is valid.
        var isResultsReady = state.isDimensionsFilled && state.isLimitsSet;

        var isLiveAvailable = isStepsInteractive && isResultsReady && state.haveResults;

        _setupStep.SetEnabled(isStepsInteractive);
        _measureStep.SetEnabled(isStepsInteractive && isResultsReady);

        _resultStep.SetEnabled(isLiveAvailable);
        _liveStep.SetEnabled(isLiveAvailable);
        _reportStep.SetEnabled(isLiveAvailable);
    }

    /// <summary>
    /// Follows the filled state, the base-bound limits, loading and the selected result with the
    /// steps' enabled state until UnBindModel.
    /// </summary>
    public void BindModel()
    {
        // Drops any earlier reaction so repeated binds don't leave two reactions updating the
        // buttons.
        _unBindModel?.Invoke();

        // The reaction lives on the MeasurementSetup lifetime and fires immediately, so the
        // buttons reflect the models as soon as it is bound.
        var reaction = UniMob.Atom.Reaction(
            MeasurementSetup.Instance.Lifetime,
            () => (
                MeasurementSetup.Instance.IsFilled,
                !MeasurementSetup.Instance.BaseBound.CustomizationEnabled || MeasurementSetup.Instance.BaseBound.IsValid(),
                Measurement.Instance.IsLoading,
                ResultsMeasurement.Instance.SelectedResult.HasValue
            ),
            UpdateSteps,
            fireImmediately: true);
        _unBindModel = reaction.Deactivate;
    }

    public void UnBindModel()
    {
        _unBindModel?.Invoke();
    }
}
