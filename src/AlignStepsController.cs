/*
 * Finds the step container in the UI document after a short delay and binds it to the models. It
 * then forwards step changes from the screen manager to the container's highlight and relays
 * interactive toggles. When destroyed, it unsubscribes and unbinds.
 */
using APP.BasicAlignment.Screens;
using Cysharp.Threading.Tasks;
using Models;
using UI.Widgets;
using UnityEngine;
using UnityEngine.UIElements;

public class AlignStepsController : UIController
{
    [SerializeField] private ScreenManager _globalState = null;
    [SerializeField] private UIDocument _ui;
    private VisualElement _root;
    private AlignStepsContainer _stepsContainer;

    public static AlignStepsController Instance { get; private set; }

    public override void Initialize()
    {
        Instance = this;

        _root = _ui.rootVisualElement;
        _globalState.CurrentStepNotifier += ChangeActiveStep;

        // The container is looked up only after a 100 ms delay; until then SetInteractiveSteps
        // does nothing.
        UniTask.Delay(100).ContinueWith(() =>
        {
            _stepsContainer = _root.Q<AlignStepsContainer>();
            _stepsContainer.BindModel();
        });
    }

    private void ChangeActiveStep(AlignmentSteps step)
    {
        // A step change may arrive before the delayed lookup, so the container is looked up here
        // as well.
        _stepsContainer ??= _root.Q<AlignStepsContainer>();
        _stepsContainer?.SetActiveStep(step);
    }

    public void SetInteractiveSteps(bool isInteractive)
    {
        _stepsContainer?.SetInteractiveSteps(isInteractive);
    }

    private void OnDestroy()
    {
        _globalState.CurrentStepNotifier -= ChangeActiveStep;
        _stepsContainer?.UnBindModel();
    }

}
