using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Conversions between length units. The singular and plural names of a unit are the same
    /// unit.
    /// </summary>
    public static class MeasuresAndUnits
    {
        /// <summary>
        /// The number a length in <paramref name="fromUnit"/> is multiplied by to give it in
        /// <paramref name="toUnit"/>; e.g. meters to millimeters gives 1000. A unit without a
        /// known length (undefined, unknown) throws ArgumentOutOfRangeException.
        /// </summary>
        public static double ConversionFactor(ELengthUnit fromUnit, ELengthUnit toUnit)
        {
            return MetersPerUnit(fromUnit) / MetersPerUnit(toUnit);
        }

        /// <summary>
        /// The length of one unit in meters.
        /// </summary>
        public static double MetersPerUnit(ELengthUnit unit)
        {
            switch (unit)
            {
                case ELengthUnit.Kilometer:
                case ELengthUnit.Kilometers:
                    return 1000.0;
                case ELengthUnit.Meter:
                case ELengthUnit.Meters:
                    return 1.0;
                case ELengthUnit.Decimeters:
                    return 0.1;
                case ELengthUnit.Centimeter:
                case ELengthUnit.Centimeters:
                    return 0.01;
                case ELengthUnit.Millimeter:
                case ELengthUnit.Millimeters:
                    return 0.001;
                case ELengthUnit.Micron:
                case ELengthUnit.Micrometers:
                    return 1e-6;
                case ELengthUnit.NanoMeter:
                case ELengthUnit.Nanometers:
                    return 1e-9;
                case ELengthUnit.Mile:
                case ELengthUnit.Miles:
                    return 1609.344;
                case ELengthUnit.Foot:
                case ELengthUnit.Feet:
                    return 0.3048;
                case ELengthUnit.Inch:
                case ELengthUnit.Inches:
                    return 0.0254;
                case ELengthUnit.Mil:
                    return 0.0254e-3;
                case ELengthUnit.Microinch:
                case ELengthUnit.Microinches:
                    return 0.0254e-6;
                default:
                    throw new ArgumentOutOfRangeException(nameof(unit), unit, "The unit has no known length.");
            }
        }
    }
}
