namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The length unit a publication shows its measurements in.</summary>
    public enum UnitOfMeasurement
    {
        Millimeter,
        Centimeter,
        Meter,
        Inch,
        Foot
    }
}
