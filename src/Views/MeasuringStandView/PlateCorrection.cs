/*
 * Displays a signed correction value on a small panel and animates a plate to show which way to
 * adjust. Show rounds the value and uses its sign to pick the text, border colour and arrow.
 * StartInstalling then pops the panel in. Once the panel is fully scaled up, it starts an endless
 * loop that blinks the arrow and slides the plate out and back. Hide shrinks the panel away and
 * stops that loop.
 */
using System;
using System.Globalization;
using PrimeTween;
using Results;
using TMPro;
using UnityEngine;

namespace Views.MeasuringStandView
{
    public class PlateCorrection : MonoBehaviour
    {
        [SerializeField]
        private GameObject _field;

        [SerializeField]
        private TextMeshPro _value;

        [SerializeField]
        private SpriteRenderer _valueBorder;

        [SerializeField]
        private Transform _plate;

        [SerializeField]
        private Transform _insidePosition;

        [SerializeField]
        private Transform _outsidePosition;

        [SerializeField]
        private GameObject _arrowPlus;

        [SerializeField]
        private GameObject _arrowMinus;

        /// <summary>
        /// Endless blink-and-slide loop. It is stopped before a new one is created, so a later Show
        /// replaces the loop instead of adding a second one.
        /// </summary>
        private Sequence _sequenceAnimation;

        public void Show(float value, ResultsViewConfig viewConfig, bool disableField = false)
        {
            gameObject.SetActive(true);
            _plate.gameObject.SetActive(true);

            // The rounded value decides the branch. For example, 0.004 becomes 0 and is shown as
            // the neutral 0.00 rather than +0.00.
            value = (float)Math.Round(value, 2);

            _field.SetActive(!disableField);

            if (value > 0)
            {
                _value.text = "+" + value.ToString("F2", CultureInfo.InvariantCulture);
                _valueBorder.color = viewConfig.excellentColor;

                _arrowMinus.SetActive(false);
                _arrowPlus.SetActive(true);

                // Positive: the plate starts at the outside mark and slides inward. The negative
                // branch is the mirror image.
                StartInstalling(_outsidePosition.localPosition.x, _insidePosition.localPosition.x, _arrowPlus);
            }
            else if (value < 0)
            {
                _value.text = value.ToString("F2", CultureInfo.InvariantCulture);
                _valueBorder.color = viewConfig.badColor;

                _arrowPlus.SetActive(false);
                _arrowMinus.SetActive(true);

                StartInstalling(_insidePosition.localPosition.x, _outsidePosition.localPosition.x, _arrowMinus);
            }
            else
            {
                _value.text = value.ToString("F2", CultureInfo.InvariantCulture);
                _valueBorder.color = Color.white;

                _arrowPlus.SetActive(false);
                _arrowMinus.SetActive(false);

                // Zero: the plate is hidden, so the pop-in still plays but its completion callback
                // returns before any loop starts. The arrow passed in only has its alpha reset.
                _plate.gameObject.SetActive(false);
                StartInstalling(_insidePosition.localPosition.x, _outsidePosition.localPosition.x, _arrowMinus);
            }
        }

        private void StartInstalling(float startPosX, float endPosX, GameObject arrow)
        {
            // Stops the loop from an earlier Show before the plate is repositioned, so that loop
            // cannot move it afterwards.
            _sequenceAnimation.Stop();
            _plate.localPosition = new Vector3(startPosX, _plate.localPosition.y, _plate.localPosition.z);
            // Renderer.material gives this renderer its own material instance, so the alpha
            // changes below affect only this arrow.
            Material arrowMaterial = arrow.GetComponent<MeshRenderer>().material;
            arrowMaterial.color = new Color(arrowMaterial.color.r, arrowMaterial.color.g, arrowMaterial.color.b, 0);

            Tween.Scale(gameObject.transform, Vector3.zero, Vector3.one, 1.5f)
                .OnComplete(() =>
                {
                    if (!_plate.gameObject.activeSelf)
                    {
                        return;
                    }

                    _sequenceAnimation.Stop();
                    // A cycle count of -1 makes the sequence repeat indefinitely. One pass is six
                    // yoyo fades of 0.45 s (0 to 1 and back, ending transparent, 2.7 s), a 0.2 s
                    // pause, a 0.7 s slide to endPosX, a 1 s hold, a 0.7 s slide back and a 0.3 s
                    // pause, 5.6 s in all.
                    _sequenceAnimation = Sequence.Create(-1)
                        .Chain(Tween.MaterialAlpha(arrowMaterial, 1, 0.45f, Ease.Default, 6, CycleMode.Yoyo))
                        .ChainDelay(0.2f)
                        .Chain(Tween.LocalPositionX(_plate, endPosX, 0.7f))
                        .ChainDelay(1f)
                        .Chain(Tween.LocalPositionX(_plate, startPosX, 0.7f))
                        .ChainDelay(0.3f);
                });
        }

        public void Hide()
        {
            // An already inactive panel is left alone, so the shrink does not replay.
            if (!gameObject.activeSelf)
            {
                return;
            }

            Tween.Scale(gameObject.transform, Vector3.one, Vector3.zero, 1.5f, Ease.InBack)
                .OnComplete(() =>
                {
                    // The loop is stopped only after the 1.5 s shrink ends, so the plate keeps
                    // moving while the panel shrinks.
                    _sequenceAnimation.Stop();
                    gameObject.SetActive(false);
                });
        }
    }
}
