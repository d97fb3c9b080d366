namespace Seltator
{
    /// <summary>
    /// One material of the building model with its quantities, as the plug-in sends it to the LCA
    /// service. Unit names the quantity that the result is computed from (M3, M2, M, KG or UNIT).
    /// </summary>
    public class MaterialInfo
    {
        public string Category { get; set; }

        public string Class { get; set; }

        public string Material { get; set; }

        public string Type { get; set; }

        public string Family { get; set; }

        public string Unit { get; set; }

        public double Thickness { get; set; }

        public double Volume { get; set; }

        public double Area { get; set; }

        public double Length { get; set; }

        public double Mass { get; set; }

        public int Pcs { get; set; }

        public double Quantity { get; set; }

        public bool IsValidThickness { get; set; }

        public string ResourceId { get; set; }

        public bool Composite { get; set; }

        public string UserClassification { get; set; }
    }
}
