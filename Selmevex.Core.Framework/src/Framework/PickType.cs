namespace Selmevex.Core.Framework
{
    /// <summary>What a pick in the scene hit (the viewer sends these numbers).</summary>
    public enum PickType
    {
        None = 0,
        Occurrence = 1,
        Gdt = 2,
        SupplementalGeometry = 3,
        CrossSectionClippingPlane = 4,
        OverlayTextBox = 5
    }
}
