/*
 * Nine dimension fields numbered 0 to 8 in the order declared. Reordering them changes their
 * integer values.
 */
namespace Models
{
    public enum DimensionsFields
        {
            BetweenUnits,
            CouplingToVLM,
            SpacerShaft,
            CouplingToFirstFootM,
            FirstToMidM,
            BetweenFeetM,
            CouplingToFirstFootS,
            FirstToMidS,
            BetweenFeetS
        }
}
