/*
 * Slides a set of transforms along their local x axis as one group when the view is turned around.
 * They move to their original x plus a fixed offset, or back to their original x. Original
 * positions are captured once in Awake, and each call replaces any running sequence with a new
 * one-second tween group. Dimension field lines are cleared before the move and redrawn only when
 * the sequence completes.
 */
using Cysharp.Threading.Tasks;
using static Models.ViewSettings;
using PrimeTween;
using UnityEngine;
using UnityEngine.Localization;
using Views.MeasuringStandView;

public class RotationAroundEllaTroView : RotationAround
{
    [SerializeField] private Transform[] _translatables;
    [SerializeField] private float _translateArounded;
    /// <summary>
    /// Holds the starting local x of each entry in _translatables, by index. It must be filled in
    /// Awake before TurnAround indexes it.
    /// </summary>
    private float[] _translatableOriginalPositions;
    private Sequence _sequenceSetup;

    private void Awake()
    {
        _translatableOriginalPositions = new float[_translatables.Length];
        for (int i = 0; i < _translatables.Length; i++)
        {
            _translatableOriginalPositions[i] = _translatables[i].localPosition.x;
        }
    }

    public override async UniTask TurnAround(bool isTurnedAround)
    {
        // Stopping the previous sequence lets a quick second call take over, so each new tween
        // starts from wherever the transforms currently are.
        if (_sequenceSetup.isAlive)
        {
            _sequenceSetup.Stop();
        }

        _sequenceSetup = Sequence.Create();

        MeasuringStandView.Instance.SetupControl.ClearDimensionFieldsLineRenderer();

        for (int i = 0; i < _translatables.Length; i++)
        {
            // For example, an original x of 0.2 with an offset of 0.5 targets 0.7 when turned
            // around and 0.2 otherwise. The y and z values are kept.
            float xPos =  isTurnedAround? _translatableOriginalPositions[i] + _translateArounded
                : _translatableOriginalPositions[i];

            _sequenceSetup.Group(Tween.LocalPosition(_translatables[i],
                new Vector3(xPos, _translatables[i].localPosition.y, _translatables[i].localPosition.z), 1));
        }

        // The lines are redrawn only after every grouped tween has finished, so they are never
        // drawn at mid-move positions.
        _sequenceSetup.OnComplete(MeasuringStandView.Instance.SetupControl.DrawDimensionFieldsLineRenderer);

        // The method only waits one frame, not for the one-second tween, so callers resume while
        // the transforms are still moving.
        await UniTask.NextFrame();
    }
}
