namespace Seltator
{
    /// <summary>
    /// The unit system of the thicknesses sent to the LCA service.
    /// </summary>
    public enum UnitTypes
    {
        METRIC,
        IMPERIAL,
    }
}
