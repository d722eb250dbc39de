/*
 * Ranks tolerance zones from bad low to bad high, with None as -1.
 */
using UnityEngine;

namespace APP.BasicAlignment.Modules.SmartControl
{
    public enum ToleranceRangeZone
    {
        None = -1,
        BadLow = 0,
        AcceptableLow = 1,
        Excellent = 2,
        AcceptableHigh = 3,
        BadHigh = 4
    }
}
