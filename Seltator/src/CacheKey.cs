/*
 * Immutable key for the carbon-factor cache: its six fields are set once in the constructor and
 * compared as a whole. Equals and GetHashCode both build a Tuple of the same six values, so equal
 * keys always share a hash code.
 */
namespace Seltator
{
    using System;

    /// <summary>
    /// Key of the carbon-factor cache. Keys with equal fields are equal.
    /// </summary>
    public class CacheKey
    {
        public CacheKey(string category, string @class, string name, string type, string unit, double thickness)
        {
            this.Category = category;
            this.Class = @class;
            this.Name = name;
            this.Type = type;
            this.Unit = unit;
            this.Thickness = thickness;
        }

        public string Category { get; }

        public string Class { get; }

        public string Name { get; }

        public string Type { get; }

        public string Unit { get; }

        public double Thickness { get; }

        public override bool Equals(object obj)
        {
            var other = obj as CacheKey;
            // The GetType test keeps a CacheKey from equaling a QuintileKey with the same fields;
            // Thickness is compared exactly, so 0.2 and 0.20001 give different keys.
            return other != null && other.GetType() == this.GetType() && Tuple.Create(this.Category, this.Class, this.Name, this.Type, this.Unit, this.Thickness).Equals(Tuple.Create(other.Category, other.Class, other.Name, other.Type, other.Unit, other.Thickness));
        }

        public override int GetHashCode()
        {
            return Tuple.Create(this.Category, this.Class, this.Name, this.Type, this.Unit, this.Thickness).GetHashCode();
        }
    }
}
