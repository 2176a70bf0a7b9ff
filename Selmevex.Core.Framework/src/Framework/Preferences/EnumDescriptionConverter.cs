/*
 * Converts enum values to and from display text. ConvertTo and ConvertFrom both go through
 * Describe, which gives a value's Description attribute text or, without one, its name. Whatever
 * they don't handle falls through to EnumConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Selmevex.Core.Framework.Preferences
{
    /// <summary>
    /// Shows an enum preference by the [Description] of each value (its name where it has none) and
    /// reads such a text, or a value name, back.
    /// </summary>
    public class EnumDescriptionConverter : EnumConverter
    {
        public EnumDescriptionConverter(Type enumType)
            : base(enumType)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only a value of exactly this enum type becomes a description; other values and
            // target types use the base conversion.
            if (destinationType == typeof(string) && value != null && value.GetType() == EnumType)
            {
                return Describe(value.ToString());
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                // Match is exact, case included. A text matching no description, such as the name
                // of a value that has a description, goes on to the base converter, which parses
                // value names.
                string name = Enum.GetNames(EnumType).FirstOrDefault(n => Describe(n) == text);
                if (name != null)
                {
                    return Enum.Parse(EnumType, name);
                }
            }
            return base.ConvertFrom(context, culture, value);
        }

        private string Describe(string name)
        {
            FieldInfo field = EnumType.GetField(name);
            var description = field?.GetCustomAttribute<DescriptionAttribute>();
            return description?.Description ?? name;
        }
    }
}
