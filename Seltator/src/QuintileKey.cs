namespace Seltator
{
    /// <summary>
    /// Key of one material in the quintile rankings: the cache key fields and the absolute result.
    /// Keys with equal fields are equal.
    /// </summary>
    public class QuintileKey : CacheKey
    {
        public QuintileKey(string category, string @class, string name, string type, string unit, double thickness, double absolute)
            : base(category, @class, name, type, unit, thickness)
        {
            this.Absolute = absolute;
        }

        public double Absolute { get; }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && ((QuintileKey)obj).Absolute == this.Absolute;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ this.Absolute.GetHashCode();
        }
    }
}
