/*
 * A three-state selection stage. None is 0, so a fresh field starts at None.
 */
namespace APP.Geometry.Models
{
    public enum BasePointSelectionStage
    {
        None,
        SelectNewBasePoints,
        SelectBasePointsToReplace
    }
}
