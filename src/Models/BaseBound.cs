/*
 * Tracks which feet of a base are locked, one bit per foot index in a BitVector32, under the rule
 * that exactly two feet are locked out of at least four. Initialize must run first because it
 * builds the per-index masks. Until it has run, SetFeetCount and SetLockedFoot return false and
 * GetLockedCount returns -1. Several paths that find a wrong number of locked feet fall back to
 * locking feet 0 and 1, and changes made through the setters raise OnChanged.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using UnityEngine;

namespace Models
{
    public class BaseBound
    {
        public const int MIN_FEET_COUNT = 4;
        public const int MAX_LOCKED = 2;
        public const int MIN_LOCKED = 2;

        public int FeetCount => _feetCount;
        private int _feetCount = MIN_FEET_COUNT;
        private int _lockedCount;

        /// <summary>
        /// Bit i is set when foot i is locked; the counting and scanning loops ignore bits at or
        /// above _feetCount.
        /// </summary>
        private BitVector32 _lockedFeetBitSet;
        /// <summary>
        /// Holds 32 masks, mask i being 1 &lt;&lt; i, so a foot index selects its bit directly.
        /// </summary>
        private int[] _bitMasks;
        private bool _initialized = false;

        public int BaseBoundBits => _lockedFeetBitSet.Data;
        public bool CustomizationEnabled { get; private set; }

        public Action OnChanged;

        public BaseBound() { }

        public void Initialize(int bits = 0, int feetCount = 0, bool customizationEnabled = false)
        {
            _initialized = true;
            CustomizationEnabled = customizationEnabled;
            _bitMasks = new int[32];
            _bitMasks[0] = BitVector32.CreateMask();
            for (int i = 1; i < 32; i++)
            {
                _bitMasks[i] = BitVector32.CreateMask(_bitMasks[i - 1]);
            }
            // With stored bits, _feetCount is taken from the argument first, so the locked count is
            // taken over all the given feet.
            if (bits > 0) { _feetCount = Math.Max(feetCount, MIN_FEET_COUNT); }
            // CreateBitSet counts the locked bits within _feetCount, then tries to lock feet 0 and
            // 1 when none are set or the count isn't two. That only succeeds while fewer than two
            // feet are locked, so with bits for three feet nothing changes here and the check
            // below resets to four feet.
            CreateBitSet(bits);
            if (bits <= 0) { return; }
            _feetCount = Math.Max(feetCount, MIN_FEET_COUNT);
            if (_lockedCount > MAX_LOCKED)
            {
                _lockedFeetBitSet = CreateBitSet(0);
                _feetCount = MIN_FEET_COUNT;
            }
        }

        public void RestoreFeet()
        {
            // Clears every bit and locks feet 0 and 1 again, raising OnChanged twice; the feet
            // count is kept.
            CreateBitSet(0);
        }

        /// <summary>
        /// Returns true only when it repaired the set: with customization enabled and a locked
        /// count other than two, it makes feet 0 and 1 the only locked feet and raises OnChanged
        /// once.
        /// </summary>
        public bool EnsureValidOrReset()
        {
            if (!CustomizationEnabled || IsValid())
            {
                return false;
            }

            _lockedFeetBitSet = new BitVector32(0);
            _lockedFeetBitSet[_bitMasks[0]] = true;
            _lockedFeetBitSet[_bitMasks[1]] = true;
            _lockedCount = MAX_LOCKED;
            OnChanged?.Invoke();
            return true;
        }

        private BitVector32 CreateBitSet(int bits)
        {
            _lockedFeetBitSet = new BitVector32(bits);
            _lockedCount = GetLockedCount();
            //Check if bits are invalid
            if (bits == 0 || !IsValid())
            {
                SetLockedFoot(0, true);
                SetLockedFoot(1, true);
            }

            return _lockedFeetBitSet;
        }

        public bool SetFeetCount(int count)
        {
            if(!_initialized) { return false; }
            if (count < MIN_FEET_COUNT) { return false; }

            // An unchanged count succeeds without raising OnChanged.
            if (_feetCount == count) { return true; }

            if (_feetCount > count)
            {
                // Shrinking recounts the feet that stay locked below count.
                _lockedCount = 0;
                // Starts at count, so only removed feet are cleared; for 6 to 4 this clears
                // indices 4 and 5.
                for (int j = count; j < _feetCount; j++)
                {
                    int mask = _bitMasks[j];
                    this._lockedFeetBitSet[mask] = false;
                }
                _lockedCount = GetLockedCount();
            }

            _feetCount = count;
            OnChanged?.Invoke();
            return true;
        }

        public bool SetLockedFoot(int footIndex, bool locked)
        {
            if (!_initialized) { return false; }
            // Locking is refused once two feet are locked, but unlocking is always allowed, so the
            // count can drop below MIN_LOCKED and IsValid then returns false.
            if (locked && _lockedCount >= MAX_LOCKED) { return false; }
            if (footIndex >= _feetCount) { return false; }

            int mask = _bitMasks[footIndex];

            bool prevValue = _lockedFeetBitSet[mask];
            _lockedFeetBitSet[mask] = locked;
            // The counter moves only on a real change, but OnChanged fires even when the bit
            // already had that value.
            if(locked && !prevValue) {  _lockedCount++; }
            else if (!locked && prevValue) { _lockedCount--; }
            OnChanged?.Invoke();
            return true;
        }
        public void ChangeCustomizationEnabled(bool enabled)
        {
            CustomizationEnabled = enabled;
        }

        /// <summary>
        /// Returns the two lowest locked indices, or null where fewer are locked. Finding a third
        /// locked foot resets to four feet with feet 0 and 1 locked and returns (0, 1), so this
        /// getter can change state and raise OnChanged.
        /// </summary>
        public (int? first, int? second) GetLockedFeet()
        {

            int? first, second;
            first = second = null;
            for (int i = 0; i < _feetCount; i++)
            {
                int mask = _bitMasks[i];
                if (_lockedFeetBitSet[mask])
                {
                    if (!first.HasValue)
                    {
                        first = i;
                        continue;
                    }

                    if (!second.HasValue) { second = i; continue; }

                    _feetCount = MIN_FEET_COUNT;
                    _lockedFeetBitSet = CreateBitSet(0);
                    first = 0; second = 1;
                    break;
                }
            }

            return (first, second);
        }

        public int GetLockedCount()
        {
            if(!_initialized) { return -1; }
            int count = 0;
            for (int i = 0; i < _feetCount; i++)
            {
                int mask = _bitMasks[i];
                if (_lockedFeetBitSet[mask])
                {
                    count++;
                }
            }
            return count;
        }

        public bool IsValid()
        {
            int count = GetLockedCount();
            // MIN_LOCKED and MAX_LOCKED are both 2, so this means exactly two locked feet; before
            // Initialize the count is -1, giving false.
            return (count >= MIN_LOCKED && count <= MAX_LOCKED);
        }
    }
}
