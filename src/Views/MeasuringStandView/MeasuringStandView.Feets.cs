using System;
using System.Collections.Generic;
using PrimeTween;
using Results;
using UnityEngine;

namespace Views.MeasuringStandView
{
    public partial class MeasuringStandView
    {
        /// <summary>
        /// The machine feet: whether this stand has any, the shim plates shown under the first and
        /// last foot during live alignment, and one bolt per foot for the soft foot check.
        /// </summary>
        [Serializable]
        public class Feets
        {
            /// <summary>
            /// Soft foot, base-bound feet and the spacer shaft are offered only for a stand with
            /// feet. The plain machine stand has them.
            /// </summary>
            [SerializeField]
            private bool _isAvailable = true;

            [SerializeField]
            private PlateCorrection _firstPlate;

            [SerializeField]
            private PlateCorrection _lastPlate;

            [SerializeField]
            private ResultsViewConfig _viewConfig;

            [SerializeField]
            private GameObject[] _bolts = Array.Empty<GameObject>();

            private readonly Dictionary<int, Tween> _hidingBolts = new Dictionary<int, Tween>();
            private readonly Dictionary<int, Vector3> _boltScales = new Dictionary<int, Vector3>();

            public bool IsAvailable => _isAvailable;

            public void ShowInstallingPlates(float firstCorrection, float lastCorrection)
            {
                // A stand without a colour config still shows the plates, with default colours.
                if (!_viewConfig)
                {
                    _viewConfig = ScriptableObject.CreateInstance<ResultsViewConfig>();
                }

                if (_firstPlate)
                {
                    _firstPlate.Show(firstCorrection, _viewConfig);
                }

                if (_lastPlate)
                {
                    _lastPlate.Show(lastCorrection, _viewConfig);
                }
            }

            public void HideInstallingPlates()
            {
                if (_firstPlate)
                {
                    _firstPlate.Hide();
                }

                if (_lastPlate)
                {
                    _lastPlate.Hide();
                }
            }

            /// <summary>
            /// Shows the bolt of the selected foot being loosened and tightened.
            /// </summary>
            public void ShowLoopingBolting(int index)
            {
                GameObject bolt = GetBolt(index);
                if (!bolt)
                {
                    return;
                }

                // A bolt still shrinking away is shown again at its full size.
                if (_hidingBolts.TryGetValue(index, out Tween hiding) && hiding.isAlive)
                {
                    hiding.Stop();
                    bolt.transform.localScale = _boltScales[index];
                }

                bolt.SetActive(true);
            }

            public void HideLoopingBolting(int index)
            {
                HideUnbolting(index, false);
            }

            /// <summary>
            /// Without immediately the bolt shrinks away first; its scale is restored once hidden.
            /// </summary>
            public void HideUnbolting(int index, bool immediately)
            {
                GameObject bolt = GetBolt(index);
                if (!bolt || !bolt.activeSelf)
                {
                    return;
                }

                bool isHiding = _hidingBolts.TryGetValue(index, out Tween hiding) && hiding.isAlive;
                if (immediately)
                {
                    if (isHiding)
                    {
                        hiding.Stop();
                        bolt.transform.localScale = _boltScales[index];
                    }

                    bolt.SetActive(false);
                    return;
                }

                if (isHiding)
                {
                    return;
                }

                _boltScales[index] = bolt.transform.localScale;
                _hidingBolts[index] = Tween.Scale(bolt.transform, Vector3.zero, 0.3f).OnComplete(() =>
                {
                    bolt.SetActive(false);
                    bolt.transform.localScale = _boltScales[index];
                });
            }

            private GameObject GetBolt(int index)
            {
                return index >= 0 && index < _bolts.Length ? _bolts[index] : null;
            }
        }
    }
}
