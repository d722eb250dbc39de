/*
 * Holds the measurements for a two-machine layout in three arrays: shared base values, the M
 * machine's feet and the S machine's feet. It also keeps an ordered list of the fields currently
 * offered. SetFeetCount and SetCouplingType keep that list and the array lengths in step by
 * inserting or removing the optional fields. GetFirstUnfilledField, GetDimensions and GetValuesMap
 * walk the list and read each value through GetField, and SetFieldValue writes through the same
 * mapping before raising OnDimensionsChanged. IsFilled checks the arrays directly against the
 * active lengths.
 */
using Libraries.TelmeZaAlgorithms;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Models
{
    public class Dimensions
    {
        public const int BASE_DIMENSIONS_LENGTH = 2;
        public const int EXTENDED_DIMENSIONS_LENGTH = 3;
        public const int SPACER_SHAFT_INDEX = 2;
        private const int ERROR_NOT_EXIST = -100;
        /// <summary>
        /// Index 0 is BetweenUnits, 1 is CouplingToVLM and 2 is SpacerShaft; it is always three
        /// long, and _currentLengthBase says whether the third counts.
        /// </summary>
        private double[] _dimensionsBase;
        private int _currentLengthBase;

        /// <summary>
        /// Holds one value per M foot: index 0 is coupling to first foot, the last is between feet,
        /// and index 1 is first to mid only with three feet.
        /// </summary>
        private double[] _dimensionsM;

        /// <summary>
        /// Backing store for S values; SetFeetCount only enlarges it, so it can be longer than
        /// _currentLengthS and keep values past it.
        /// </summary>
        private double[] _dimensionsS;
        public int LengthS => _currentLengthS;
        private int _currentLengthS;

        /// <summary>
        /// True while the S fields are in _availableFields; switching off or changing count removes
        /// exactly _currentLengthS entries, so the two must stay in step.
        /// </summary>
        private bool _isSActive;
        private List<DimensionsFields> _availableFields;

        public int LengthM => _dimensionsM.Length;
        public Action OnDimensionsChanged;

        public Dimensions()
        {
            _dimensionsBase = new double[EXTENDED_DIMENSIONS_LENGTH];
            _dimensionsM = new double[BASE_DIMENSIONS_LENGTH];
            _dimensionsS = new double[BASE_DIMENSIONS_LENGTH];

            _currentLengthBase = BASE_DIMENSIONS_LENGTH;
            _currentLengthS = BASE_DIMENSIONS_LENGTH;

            _isSActive = false;

            ResetAvailableFields();
        }

        /// <summary>
        /// Returns the live list, not a copy, so a caller's changes alter the layout every method
        /// here sees.
        /// </summary>
        public List<DimensionsFields> GetAvailableFields()
        {
            return _availableFields;
        }

        public void SetFeetCount(MachineType type, int count)
        {
            switch (type)
            {
                case MachineType.M:
                    if (count < BASE_DIMENSIONS_LENGTH) { return; }
                    // Three M feet add FirstToMidM right after CouplingToFirstFootM; any other
                    // count removes the entry in that slot when FirstToMidM is listed.
                    if (count == 3 && !_availableFields.Contains(DimensionsFields.FirstToMidM))
                    {
                        int index = _availableFields.FindIndex(0, v => v == DimensionsFields.CouplingToFirstFootM);
                        _availableFields.Insert(index + 1, DimensionsFields.FirstToMidM);
                    }
                    else if (count != 3 && _availableFields.Contains(DimensionsFields.FirstToMidM))
                    {
                        int index = _availableFields.FindIndex(0, v => v == DimensionsFields.CouplingToFirstFootM);
                        _availableFields.RemoveAt(index + 1);
                    }
                    // Every M value but the first is cleared, even when count matches the current
                    // length: two feet [120, 300] set to three give [120, 0, 0].
                    double firstFoot = _dimensionsM[0];
                    Array.Resize(ref _dimensionsM, count);
                    Array.Clear(_dimensionsM, 0, _dimensionsM.Length);
                    _dimensionsM[0] = firstFoot;
                    break;
                case MachineType.S:
                    // Zero or less switches S off and removes its fields starting at
                    // CouplingToFirstFootS; the S values and _currentLengthS are kept.
                    if (count <= 0)
                    {
                        int index = _availableFields.FindIndex(0, v => v == DimensionsFields.CouplingToFirstFootS);
                        if (index >= 0 && _isSActive)
                        {
                            _availableFields.RemoveRange(index, _currentLengthS);
                        }
                        _isSActive = false;
                        return;
                    }
                    if (count < BASE_DIMENSIONS_LENGTH) { return; }
                    // Counts of two or three rebuild the S fields at the end of the list; higher
                    // counts skip the list and only size the values.
                    if (count <= EXTENDED_DIMENSIONS_LENGTH)
                    {
                        if (_isSActive && count == _currentLengthS) { return; }
                        if (_isSActive)
                        {
                            int oldIndex = _availableFields.FindIndex(0, v => v == DimensionsFields.CouplingToFirstFootS);
                            if (oldIndex >= 0) { _availableFields.RemoveRange(oldIndex, _currentLengthS); }
                        }
                        // Fields are taken as offsets from CouplingToFirstFootS: three feet add
                        // offsets 0, 1 and 2, while two feet jump from 0 to 2, so the S entries
                        // must be consecutive in the enum.
                        int firstFootIndex = (int)DimensionsFields.CouplingToFirstFootS;
                        for (int i = 0; i < count; i++)
                        {
                            if (i == 1 && count == 2)
                            {
                                i++;
                            }
                            _availableFields.Add((DimensionsFields)(i + firstFootIndex));

                        }
                    }

                    // The array is only enlarged, then cleared except its first value; a smaller
                    // count keeps the old values beyond the active length.
                    if (count > _dimensionsS.Length)
                    {
                        double firstFootS = _dimensionsS[0];
                        Array.Resize(ref _dimensionsS, count);
                        Array.Clear(_dimensionsS, 0, _dimensionsS.Length);
                        _dimensionsS[0] = firstFootS;
                    }
                    _currentLengthS = count;
                    _isSActive = true;
                    break;
            }

        }

        /// <summary>
        /// Returns the S count first, then M. The S part is the last count set for S and is not
        /// zeroed when S is switched off, so a new instance reports (2, 2).
        /// </summary>
        public (int, int) GetMachinesFeetCount()
        {
            return (_currentLengthS, _dimensionsM.Length);
        }
        public int GetTotalFeet()
        {
            return (_currentLengthS + _dimensionsM.Length);
        }

        public void SetCouplingType(CouplingType couplingType)
        {
            // SpacerShaft sits at list index 2, right after BetweenUnits and CouplingToVLM, so
            // removal by index relies on those two staying first; the stored spacer value is kept
            // either way.
            bool isSpacerShaftExist = _availableFields.Contains(DimensionsFields.SpacerShaft);

            switch (couplingType)
            {
                case CouplingType.Standard:
                    _currentLengthBase = BASE_DIMENSIONS_LENGTH;
                    if (isSpacerShaftExist)
                    {
                        _availableFields.RemoveAt(SPACER_SHAFT_INDEX);
                    }
                    break;
                case CouplingType.SpacerShaft:
                    _currentLengthBase = EXTENDED_DIMENSIONS_LENGTH;
                    if (!isSpacerShaftExist)
                    {
                        _availableFields.Insert(SPACER_SHAFT_INDEX, DimensionsFields.SpacerShaft);
                    }
                    break;
            }
        }

        /// <summary>
        /// A field counts as unfilled only when its value is exactly 0, so the -100 read for an
        /// absent mid field is never chosen; with nothing unfilled the result is BetweenUnits.
        /// </summary>
        public DimensionsFields GetFirstUnfilledField()
        {
            for (int i = 0; i < _availableFields.Count; i++)
            {
                DimensionsFields field = _availableFields[i];
                if (GetField(field) == 0)
                {
                    return field;
                }
            }
            return DimensionsFields.BetweenUnits;
        }

        public bool IsFilled()
        {
            // Base values are checked only up to _currentLengthBase, so the spacer value matters
            // only with a spacer coupling.
            for (int i = 0; i < _currentLengthBase; i++)
            {
                if (_dimensionsBase[i] == 0) { return false; }
            }
            // Skipped when Settings.Instance is null; otherwise the between-units value must also
            // pass HasValidResultGeometry for the current unit type.
            if (Settings.Instance != null && !TelmeZaAlgorithms
                    .HasValidResultGeometry(_dimensionsBase[0], Settings.Instance.UnitType))
            {
                return false;
            }

            // When either M field is missing from the list, M and S values are not checked at all.
            if (!_availableFields.Contains(DimensionsFields.CouplingToFirstFootM) ||
                !_availableFields.Contains(DimensionsFields.BetweenFeetM))
            {
                return true;
            }

            // M values must be positive, while base and S values only need to be non-zero.
            foreach (double fieldValue in _dimensionsM)
            {
                if (fieldValue <= 0) { return false; }
            }

            if (!_isSActive) { return true; }

            for (int i = 0; i < _currentLengthS; i++)
            {
                if (_dimensionsS[i] == 0) { return false; }
            }
            return true;
        }

        public (double[], double[], double[]) GetAllValues(bool includeInactive)
        {
            // Base and M are the live arrays, so a caller's writes change this object. S is the
            // live backing array when includeInactive is true, and otherwise a trimmed copy of the
            // active entries.
            return (_dimensionsBase, _dimensionsM, includeInactive ? _dimensionsS : _dimensionsS.Take(_currentLengthS).ToArray());
        }

        public int GetFieldIndex(DimensionsFields fieldName)
        {
            return _availableFields.FindIndex(0, v => v == fieldName);
        }

        public DimensionsFields GetFieldAtIndex(int index)
        {
            if (index < 0 || index >= _availableFields.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Index is out of range.");
            }
            return _availableFields[index];
        }
        public double[] GetDimensions()
        {
            // Produces one value per listed field in list order, so its indices match
            // GetFieldIndex and GetFieldAtIndex.
            double[] result = new double[_availableFields.Count];

            for (int i = 0; i < _availableFields.Count; i++)
            {
                result[i] = GetField(_availableFields[i]);
            }
            return result;
        }

        public Dictionary<DimensionsFields, double> GetValuesMap()
        {
            double[] values = GetDimensions();
            var map = new Dictionary<DimensionsFields, double>(values.Length);
            for (var i = 0; i < values.Length; i++)
            {
                // A field listed twice keeps the later value.
                map[_availableFields[i]] = values[i];
            }
            return map;
        }

        public void Fill(double[] dimensionsBase, double[] dimensionsM, double[] dimensionsS = null)
        {
            // Non-empty inputs are copied into the current arrays without resizing them, so
            // lengths set by SetFeetCount decide how many values are taken.
            if (dimensionsBase == null || dimensionsBase.Length == 0)
            {
                _dimensionsBase = new double[EXTENDED_DIMENSIONS_LENGTH];
            }
            // A null or empty M resets M to two zeros and returns before any copying. A given base
            // and S are then ignored, and the M feet count drops to two.
            if (dimensionsM == null || dimensionsM.Length == 0)
            {
                _dimensionsM = new double[BASE_DIMENSIONS_LENGTH];
                return;
            }
            // Inputs longer than the arrays are cut short and shorter ones leave the remaining
            // entries unchanged; a null base reads as an empty one.
            for (int i = 0; i < (dimensionsBase?.Length ?? 0); i++)
            {
                if (i >= _dimensionsBase.Length) { break; }
                _dimensionsBase[i] = dimensionsBase[i];
            }

            for (int i = 0; i < dimensionsM.Length; i++)
            {
                if (i >= _dimensionsM.Length) { break; }
                _dimensionsM[i] = dimensionsM[i];
            }

            // A null or empty S becomes three zeros, while _currentLengthS is kept.
            if (dimensionsS == null || dimensionsS.Length == 0)
            {
                _dimensionsS = new double[EXTENDED_DIMENSIONS_LENGTH];
                return;
            }

            for (int i = 0; i < dimensionsS.Length; i++)
            {
                if (i >= _dimensionsS.Length) { break; }
                _dimensionsS[i] = dimensionsS[i];
            }
        }

        public double GetField(DimensionsFields name)
        {
            // Fields that don't fit the current layout read as ERROR_NOT_EXIST (-100) instead of
            // throwing, and BetweenFeetS reads 0 when the active S length is zero.
            return name switch
            {
                DimensionsFields.BetweenUnits => _dimensionsBase[0],
                DimensionsFields.CouplingToVLM => _dimensionsBase[1],
                DimensionsFields.SpacerShaft => _dimensionsBase[SPACER_SHAFT_INDEX],
                DimensionsFields.CouplingToFirstFootM => _dimensionsM[0],
                DimensionsFields.FirstToMidM => _dimensionsM.Length == EXTENDED_DIMENSIONS_LENGTH ? _dimensionsM[1] : ERROR_NOT_EXIST,
                DimensionsFields.BetweenFeetM => _dimensionsM[_dimensionsM.Length - 1],
                DimensionsFields.CouplingToFirstFootS => _dimensionsS[0],
                DimensionsFields.FirstToMidS => _currentLengthS == EXTENDED_DIMENSIONS_LENGTH ? _dimensionsS[1] : ERROR_NOT_EXIST,
                DimensionsFields.BetweenFeetS => _currentLengthS > 0 ? _dimensionsS[_currentLengthS - 1] : 0,
                _ => ERROR_NOT_EXIST,
            };
        }

        public string FormatField(DimensionsFields name)
        {
            // Rounds to four decimals with midpoints away from zero and prints with a dot and no
            // trailing zeros: 1.23456 gives "1.2346" and 3.0 gives "3".
            double value = GetField(name);
            value = Math.Round(value, 4, MidpointRounding.AwayFromZero);
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public void SetFieldValue(DimensionsFields name, float value)
        {
            switch (name)
            {
                // Setting BetweenUnits also sets CouplingToVLM to half of it, so 500 gives 250;
                // CouplingToVLM must be set afterwards to keep a different value.
                case DimensionsFields.BetweenUnits:
                    _dimensionsBase[0] = value;
                    _dimensionsBase[1] = value / 2f;
                    break;
                case DimensionsFields.CouplingToVLM:
                    _dimensionsBase[1] = value;
                    break;
                case DimensionsFields.CouplingToFirstFootM:
                    _dimensionsM[0] = value;
                    break;
                case DimensionsFields.FirstToMidM:
                    // Writes index 1 whatever the M length; with two M feet that is the same slot
                    // as BetweenFeetM.
                    _dimensionsM[1] = value;
                    break;
                case DimensionsFields.BetweenFeetM:
                    _dimensionsM[_dimensionsM.Length - 1] = value;
                    break;
                case DimensionsFields.CouplingToFirstFootS:
                    _dimensionsS[0] = value;
                    break;
                case DimensionsFields.FirstToMidS:
                    _dimensionsS[1] = value;
                    break;
                case DimensionsFields.BetweenFeetS:
                    // Uses the active S length, so the slot follows the current S feet count,
                    // index 1 for two feet and 2 for three.
                    _dimensionsS[_currentLengthS - 1] = value;
                    break;
                case DimensionsFields.SpacerShaft:
                    _dimensionsBase[SPACER_SHAFT_INDEX] = value;
                    break;
            }
            // Raised on every call, including names the switch doesn't handle.
            OnDimensionsChanged?.Invoke();
        }


        /// <summary>
        /// Replaces the list with the four fields for M with no spacer and no S; array values,
        /// lengths and _isSActive are left as they are.
        /// </summary>
        public void ResetAvailableFields()
        {
            _availableFields = new List<DimensionsFields>
            {
                DimensionsFields.BetweenUnits,
                DimensionsFields.CouplingToVLM,
                DimensionsFields.CouplingToFirstFootM,
                DimensionsFields.BetweenFeetM
            };
        }
        public void SetAvailableFields(List<DimensionsFields> fields)
        {
            // Keeps the caller's list itself, so later changes here edit that list and changes by
            // the caller show up here.
            this._availableFields = fields;
        }

        public override string ToString()
        {
            return string.Join(", ", GetDimensions());
        }
    }
}
