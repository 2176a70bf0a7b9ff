using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Writes attribute and option values as the text content of an XML element and reads them
    /// back, given the value's type. Numbers and dates use the invariant culture, tables are
    /// stored as their XML with schema, images as PNG and other serializable values as base64.
    /// Types are written as short strings for the common types and full names otherwise.
    /// </summary>
    public static class AttributeXmlHelpers
    {
        private static readonly Dictionary<string, Type> TypesByShortName = new Dictionary<string, Type>
        {
            // Recipes write S, B, I, F, C and T (see the add-in's recipes); the codes are case-sensitive.
            { "S", typeof(string) },
            { "B", typeof(bool) },
            { "I", typeof(int) },
            { "ui", typeof(uint) },
            { "l", typeof(long) },
            { "ul", typeof(ulong) },
            { "sh", typeof(short) },
            { "ush", typeof(ushort) },
            { "by", typeof(byte) },
            { "F", typeof(float) },
            { "d", typeof(double) },
            { "m", typeof(decimal) },
            { "T", typeof(DateTime) },
            { "C", typeof(Color) },
            { "g", typeof(Guid) },
            { "t", typeof(DataTable) },
            { "ba", typeof(byte[]) },
            { "img", typeof(Image) },
            { "bmp", typeof(Bitmap) }
        };

        private static readonly Dictionary<Type, string> ShortNamesByType = TypesByShortName.ToDictionary(pair => pair.Value, pair => pair.Key);

        /// <summary>
        /// True for null and DBNull.
        /// </summary>
        public static bool IsNull(object value)
        {
            return value == null || value is DBNull;
        }

        public static string GetOptimizedTypeString(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (ShortNamesByType.TryGetValue(type, out string shortName))
            {
                return shortName;
            }
            return type.Assembly == typeof(object).Assembly ? type.FullName : type.AssemblyQualifiedName;
        }

        /// <summary>
        /// The type for a string written by GetOptimizedTypeString. A full name is also looked
        /// for in the loaded assemblies when the assembly version has changed.
        /// </summary>
        public static Type GetTypeFromOptimizedString(string typeString)
        {
            if (typeString == null)
            {
                throw new ArgumentNullException(nameof(typeString));
            }
            if (TypesByShortName.TryGetValue(typeString, out Type type))
            {
                return type;
            }
            type = Type.GetType(typeString, false);
            if (type != null)
            {
                return type;
            }
            string fullName = typeString.Split(',')[0].Trim();
            type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType(fullName, false))
                .FirstOrDefault(t => t != null);
            return type ?? throw new TypeLoadException("Unknown attribute type '" + typeString + "'.");
        }

        /// <summary>
        /// Writes the value as the content of the element the writer is in. A null value writes
        /// nothing.
        /// </summary>
        public static void ConvertValueToXmlAndWriteString(XmlWriter writer, Type dataType, object value)
        {
            if (IsNull(value))
            {
                return;
            }
            writer.WriteString(ToText(dataType ?? value.GetType(), value));
        }

        /// <summary>
        /// Reads the content of the element the reader is on as a value of the given type. The
        /// reader is left on the element's end tag, or on the element itself when it is empty.
        /// </summary>
        public static object ConvertValueFromXml(XmlReader reader, Type dataType, bool isNull)
        {
            reader.MoveToElement();
            string text = reader.IsEmptyElement ? string.Empty : reader.ReadString();
            if (isNull)
            {
                return null;
            }
            return FromText(dataType, text);
        }

        /// <summary>
        /// Reads a value of the given type from its text, as ConvertValueFromXml reads an
        /// element's content: null when isNull, the empty text when isEmptyElement.
        /// </summary>
        public static object ConvertValueFromXml(Type dataType, string text, bool isNull, bool isEmptyElement)
        {
            if (isNull)
            {
                return null;
            }
            return FromText(dataType, isEmptyElement ? string.Empty : text);
        }

        internal static string ToText(Type type, object value)
        {
            if (type == typeof(string) || type == typeof(object))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (value is DataTable table)
            {
                return TableToText(table);
            }
            if (value is byte[] bytes)
            {
                return Convert.ToBase64String(bytes);
            }
            if (value is Image image)
            {
                using (var stream = new MemoryStream())
                {
                    image.Save(stream, ImageFormat.Png);
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
            if (value is Color color)
            {
                return ColorToText(color);
            }
            if (value is DateTime date)
            {
                return XmlConvert.ToString(date, XmlDateTimeSerializationMode.RoundtripKind);
            }
            if (value is double number)
            {
                return number.ToString("R", CultureInfo.InvariantCulture);
            }
            if (value is float single)
            {
                return single.ToString("R", CultureInfo.InvariantCulture);
            }
            if (value is Enum || value is Guid || value is IConvertible)
            {
                if (type != value.GetType() && value is IConvertible && typeof(IConvertible).IsAssignableFrom(type) && !type.IsEnum)
                {
                    value = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                }
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            TypeConverter converter = TypeDescriptor.GetConverter(value.GetType());
            if (converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string)) && !value.GetType().IsSerializable)
            {
                return converter.ConvertToInvariantString(value);
            }
            if (value.GetType().IsSerializable)
            {
                using (var stream = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(stream, value);
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
            return value.ToString();
        }

        internal static object FromText(Type type, string text)
        {
            if (type == null || type == typeof(string) || type == typeof(object))
            {
                return text;
            }
            if (type == typeof(DataTable))
            {
                return TableFromText(text);
            }
            if (type == typeof(byte[]))
            {
                return Convert.FromBase64String(text);
            }
            if (typeof(Image).IsAssignableFrom(type))
            {
                using (var stream = new MemoryStream(Convert.FromBase64String(text)))
                using (Image image = Image.FromStream(stream))
                {
                    return new Bitmap(image);
                }
            }
            if (type == typeof(Color))
            {
                return (Color)new ColorConverter().ConvertFromInvariantString(text);
            }
            if (type == typeof(DateTime))
            {
                return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            if (type == typeof(Guid))
            {
                return new Guid(text);
            }
            if (typeof(IConvertible).IsAssignableFrom(type))
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            TypeConverter converter = TypeDescriptor.GetConverter(type);
            if (converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string)) && !type.IsSerializable)
            {
                return converter.ConvertFromInvariantString(text);
            }
            if (type.IsSerializable)
            {
                using (var stream = new MemoryStream(Convert.FromBase64String(text)))
                {
                    return new BinaryFormatter().Deserialize(stream);
                }
            }
            return text;
        }

        /// <summary>
        /// A colour as "R, G, B" (alpha left out when opaque), the way recipes write colours.
        /// </summary>
        private static string ColorToText(Color color)
        {
            return color.A == 255
                ? string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", color.R, color.G, color.B)
                : string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}", color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// The table's schema and rows as XML text; an unnamed table is written under a name.
        /// </summary>
        private static string TableToText(DataTable table)
        {
            DataTable named = table;
            if (string.IsNullOrEmpty(table.TableName))
            {
                named = table.Copy();
                named.TableName = "Table";
            }
            using (var text = new StringWriter(CultureInfo.InvariantCulture))
            {
                named.WriteXml(text, XmlWriteMode.WriteSchema);
                return text.ToString();
            }
        }

        private static DataTable TableFromText(string text)
        {
            var table = new DataTable();
            if (!string.IsNullOrEmpty(text))
            {
                using (var reader = new StringReader(text))
                {
                    table.ReadXml(reader);
                }
            }
            return table;
        }
    }
}
