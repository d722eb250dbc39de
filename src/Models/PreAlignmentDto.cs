/*
 * Serializable saved state: soft-foot values, one runout value per position, and a bitmask of
 * measured positions.
 */
using System;
using System.Collections.Generic;
using API;

namespace Models
{
    [Serializable]
    public class PreAlignmentDto : IPersistentMemoryDto
    {
        public List<float> Feet = new();
        public List<float> ShaftRunoutPositions = new();
        public int ShaftRunoutMeasuredMask;
    }
}
