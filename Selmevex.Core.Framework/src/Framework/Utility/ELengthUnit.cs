/*
 * Length units as plain enum members, numbered by position with Centimeter as 0; singular and
 * plural spellings are separate values, so Inch and Inches never compare equal.
 */
namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Units of length used by models and annotations.
    /// </summary>
    public enum ELengthUnit
    {
        Centimeter,
        Centimeters,
        Decimeters,
        Feet,
        Foot,
        Inch,
        Inches,
        Kilometer,
        Kilometers,
        Meter,
        Meters,
        Microinch,
        Microinches,
        Micrometers,
        Micron,
        Mil,
        Mile,
        Miles,
        Millimeter,
        Millimeters,
        NanoMeter,
        Nanometers,
        /// <summary>
        /// Undefined, Unknown, UnknownUnit and eUndefined are four distinct values.
        /// </summary>
        Undefined,
        Unknown,
        UnknownUnit,
        eUndefined
    }
}
