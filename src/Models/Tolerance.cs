/*
 * Holds a serializable tolerance set: a name, an id, rpm values, offsets and fissures. Offsets are
 * stored and read directly. Fissures are stored raw in serialized fields and passed through
 * MeasurementSetup.RecalcFissure on every read.
 */
using System;
using UnityEngine;
using Libraries.TelmeZaAlgorithms;

namespace Models
{
    [Serializable]
    public class Tolerance
    {
        public string Id;
        public string Name;
        public float Rpm;
        public int MinRpm;
        public int MaxRpm;
        [SerializeField] internal float _acceptableFissure;
        public float AcceptableOffset;
        [SerializeField] private float _excellentFissure;
        public float ExcellentOffset;
        /// <summary>
        /// The setter stores the raw value and the getter recalculates it on each read, so the
        /// value read back may differ from the value assigned.
        /// </summary>
        public float AcceptableFissure { get => (float)MeasurementSetup.RecalcFissure(_acceptableFissure); set => _acceptableFissure = value; }
        public float ExcellentFissure { get => (float)MeasurementSetup.RecalcFissure(_excellentFissure); set => _excellentFissure = value; }

        public static Tolerance BaseCustomToleranceFactory()
        {
            return new Tolerance("base", 0, 0, 0, 0, 0, "", 0, 0);
        }

        public Tolerance(string name, float rpm, float acceptableOffset, float acceptableFissure,
            float excellentOffset, float excellentFissure, string id = "", int minRpm = 0, int maxRpm = 0)
        {
            // An empty id is replaced by a new GUID, so each base tolerance from the factory gets
            // a distinct id.
            Id = id == "" ? Guid.NewGuid().ToString() : id;
            Rpm = rpm;
            Name = name;
            AcceptableOffset = acceptableOffset;
            AcceptableFissure = acceptableFissure;
            ExcellentOffset = excellentOffset;
            ExcellentFissure = excellentFissure;
            MinRpm = minRpm;
            MaxRpm = maxRpm;
        }
    }
}
