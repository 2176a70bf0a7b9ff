namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The length unit a published 3D PDF measures in.
    /// </summary>
    public enum PdfLengthUnit
    {
        Millimeters,
        Centimeters,
        Meters,
        Inches,
        Feet
    }
}
