/*
 * Keeps a fixed-length array of optional angle sectors, each a (start, end) pair in degrees,
 * inside a UniMob mutable atom. Sectors fill the first empty slot, so filled entries stay
 * contiguous from index 0, and the scans treat the first null as the end of the data.
 * CheckBoundaries reports 0 for an angle inside any stored sector and 1 otherwise. Each in-place
 * write to the array is followed by Invalidate, because the atom's value reference itself is never
 * replaced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UniMob;
using UnityEngine;

namespace Models
{
    public class AtomFixedPointsBoundariesArray : IEnumerable<(float, float)?>
    {
        private readonly MutableAtom<(float, float)?[]> _arr;

        public AtomFixedPointsBoundariesArray(int length = 5)
        {
            _arr = Atom.Value(new (float, float)?[length]);
        }

        /// <summary>
        /// Accepts only an array whose length equals the slot count, and otherwise returns false
        /// with nothing added. Slots already filled stay filled, so angles beyond the free slots
        /// are dropped while the result is still true.
        /// </summary>
        public bool AddBounadriesFromArray(float[] angles, float sectorHalfLength)
        {
            if (angles == null) return false;
            if (angles.Length != _arr.Value.Length) return false;
            foreach (var angle in angles)
            {
                AddSectorBounadries(angle, sectorHalfLength);
            }
            return true;
        }

        /// <param name="angle">Position of measured point</param>
        /// <param name="sectorHalfLength">Half length of sector</param>
        public void AddSectorBounadries(float angle, float sectorHalfLength)
        {
            for (int i = 0; i < _arr.Value.Length; i++)
            {
                if (_arr.Value[i] == null)
                {
                    // Bounds wrap through 0°: angle 10 with half-length 20 gives start -10, which
                    // becomes 350, and end 30. The stored (350, 30) has start greater than end,
                    // and CheckBoundaries reads that as a wrapped sector.
                    float spinStart = angle - sectorHalfLength;
                    if (spinStart < 0f) spinStart += 360f;
                    float spinEnd = angle + sectorHalfLength;
                    if (spinEnd > 360f) spinEnd -= 360f;

                    _arr.Value[i] = (spinStart, spinEnd);
                    _arr.Invalidate();
                    // Only the first free slot is filled; when every slot is taken the call
                    // changes nothing.
                    return;
                }
            }
        }

        /// <summary>
        /// Compares angle with boundaries of each tuple in array
        /// </summary>
        /// <param name="angle">Device rotation angle</param>
        /// <returns>Proximity: 1 (outside every boundary) or 0 (inside a boundary)</returns>
        public float CheckBoundaries(float angle)
        {
            float proximity = 1f;
            foreach (var v in _arr.Value)
            {
                // Stopping at the first null relies on the filled slots being contiguous.
                if (v == null) break;
                // For a wrapped sector such as (350, 30), both 355 and 5 count as inside.
                if (v.Value.Item1 > v.Value.Item2)
                {
                    if (angle <= v.Value.Item2 || angle >= v.Value.Item1)
                    {
                        proximity = 0f;
                    }
                }
                else if (angle <= v.Value.Item2 && angle >= v.Value.Item1)
                {
                    proximity = 0f;
                }
            }
            return proximity;
        }

        public bool RemoveClearedPoints(int pointsCount)
        {
            if (pointsCount >= _arr.Value.Length) return false;

            bool isCleared = false;
            // Nulls every filled slot from index pointsCount onward and returns true if at least
            // one was removed.
            for (int i = pointsCount; i < _arr.Value.Length; i++)
            {
                if (_arr.Value[i] == null) break;
                isCleared = true;
                _arr.Value[i] = null;
                _arr.Invalidate();
            }
            return isCleared;
        }

        public bool IsEmpty()
        {
            // Checking slot 0 alone is enough because slots fill from the front.
            return _arr.Value[0] == null;
        }

        public void Clear()
        {
            Array.Clear(_arr.Value, 0, _arr.Value.Length);
            _arr.Invalidate();
        }

        public IEnumerator<(float, float)?> GetEnumerator()
        {
            // Yields every slot, including the trailing nulls.
            return ((IEnumerable<(float, float)?>)_arr.Value).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
