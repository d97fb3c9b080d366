namespace Tekla_MIVITIX_export
{
    /// <summary>
    /// Units a settings file's property can be converted to from the model's base units (mm, mm2,
    /// mm3, kg). NONE keeps the base unit.
    /// </summary>
    public enum Unit
    {
        NONE,
        M3,
        CU_FT,
        CU_YD,
        M2,
        SQ_FT,
        FT,
        IN,
        M,
        LB,
        T
    }
}
