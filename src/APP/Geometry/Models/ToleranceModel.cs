/*
 * Keeps the active tolerance as an atom and turns a deviation into a status, then into a color.
 * The absolute deviation is compared with Excellent and with Acceptable, which is twice Excellent.
 * The sign then picks an Up or Down variant for the non-excellent cases. Instance is set in
 * Initialize.
 */
using UnityEngine;
using System;
using Models;
using UniMob;

namespace APP.Geometry.Models
{
    public class ToleranceModel : UniMobModelMB
    {
        [Header("Tolerance Colors")]
        [SerializeField] private Color _excellentColor = new Color32(76, 212, 58, 255);
        [SerializeField] private Color _acceptableUpColor = new Color32(244, 151, 45, 255);
        [SerializeField] private Color _badUpColor = new Color32(244, 45, 45, 255);
        [SerializeField] private Color _acceptableDownColor = new Color32(45, 231, 244, 255);
        [SerializeField] private Color _badDownColor = new Color32(53, 95, 234, 255);

        public enum VisualState
        {
            Excellent,
            AcceptableUp,
            BadUp,
            AcceptableDown,
            BadDown,
        }

        public static ToleranceModel Instance { get; private set; }

        /// <summary>
        /// Always replaced as a whole Tolerance and never mutated, so the atom sees every change.
        /// </summary>
        [Atom]
        public Tolerance Current { get; set; } = new Tolerance();

        public override void Initialize()
        {
            Instance = this;
        }

        /// <summary>
        /// Builds a new Tolerance that keeps the name and stores the absolute value; Acceptable
        /// follows as double.
        /// </summary>
        public void SetExcellent(float excellent)
        {
            var current = Current ?? new Tolerance();
            Current = new Tolerance
            {
                Name = current.Name,
                Excellent = Mathf.Abs(excellent)
            };
        }

        public void SetTolerance(Tolerance tolerance)
        {
            // Null falls back to defaults: Excellent 0.5 and Acceptable 1.0.
            Current = tolerance ?? new Tolerance();
        }

        /// <summary>
        /// Reads the static Instance, not this object. Both bounds are inclusive: with Excellent
        /// 0.5, dz = -0.7 gives 0.7 ≤ 1.0, which is Acceptable.
        /// </summary>
        public Tolerance.Status GetStatus(float dz)
        {
            var tolerance = ToleranceModel.Instance.Current;
            float absValue = Mathf.Abs(dz);
            if (absValue <= tolerance.Excellent) return Tolerance.Status.Excellent;
            if (absValue <= tolerance.Acceptable) return Tolerance.Status.Acceptable;
            return Tolerance.Status.Bad;
        }

        public VisualState GetVisualState(Tolerance.Status status, float signedValue)
        {
            // Only negatives count as Down, so zero maps to Up; Excellent ignores the sign.
            bool isOut = signedValue < 0f;

            return status switch
            {
                Tolerance.Status.Excellent => VisualState.Excellent,
                Tolerance.Status.Acceptable => isOut ? VisualState.AcceptableDown : VisualState.AcceptableUp,
                _ => isOut ? VisualState.BadDown : VisualState.BadUp,
            };
        }

        public Color GetStatusColor(Tolerance.Status status, float signedValue)
        {
            return GetStatusColor(GetVisualState(status, signedValue));
        }

        public Color GetStatusColor(VisualState visualState)
        {
            return visualState switch
            {
                VisualState.Excellent => _excellentColor,
                VisualState.AcceptableUp => _acceptableUpColor,
                VisualState.BadUp => _badUpColor,
                VisualState.AcceptableDown => _acceptableDownColor,
                _ => _badDownColor
            };
        }
    }

    [Serializable]
    public class Tolerance
    {
        public enum Status
        {
            Excellent,
            Acceptable,
            Bad
        }

        public float Acceptable => Excellent * 2f;

        public string Name = "default";
        public float Excellent = 0.5f;
    }
}
