/*
 * Turns each watermark into a private flat record holding its kind name, placement, and the
 * settings for its kind, then writes the array as UTF-8 JSON with one shared serializer. Parsing
 * runs the other way: the kind name is read back as a PdfWatermarkType, and that kind decides
 * which watermark class is built and which settings it gets.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Turns the watermarks of a watermark step into JSON text and back, so that they can be
    /// handled as one text setting, e.g. by find and replace over a recipe.
    /// </summary>
    public static class PdfWatermarkJsonMapper
    {
        /// <summary>
        /// One serializer built for the record array type serves both directions, so written and
        /// read text is always a JSON array of records.
        /// </summary>
        private static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(WatermarkJson[]));

        public static string CreateJson(PdfWatermarkInformation[] watermarks)
        {
            // A null array is treated as empty, so the output is still a JSON array, "[]".
            WatermarkJson[] items = (watermarks ?? new PdfWatermarkInformation[0]).Select(ToJson).ToArray();
            using (var stream = new MemoryStream())
            {
                Serializer.WriteObject(stream, items);
                // ToArray copies only the bytes written, and they are decoded as UTF-8, the
                // serializer's default encoding.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Reads text made by <see cref="CreateJson"/>; empty text gives no watermarks.
        /// </summary>
        public static PdfWatermarkInformation[] ParseJson(string json)
        {
            // Null, empty or whitespace-only text gives no watermarks instead of a parse error.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new PdfWatermarkInformation[0];
            }

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var items = (WatermarkJson[])Serializer.ReadObject(stream);
                // A JSON null reads as a null array, which is also mapped to no watermarks.
                return (items ?? new WatermarkJson[0]).Select(FromJson).ToArray();
            }
        }

        private static WatermarkJson ToJson(PdfWatermarkInformation watermark)
        {
            // The kind is stored as its name, e.g. "Text", not its number. The as-casts leave the
            // other kind's settings null, and EmitDefaultValue false then omits them from the
            // text.
            return new WatermarkJson
            {
                Type = watermark.Type.ToString(),
                Params = watermark.Params,
                TextParams = (watermark as PdfTextWatermarkInformation)?.TextParams,
                FileParams = (watermark as PdfFileWatermarkInformation)?.FileParams,
            };
        }

        private static PdfWatermarkInformation FromJson(WatermarkJson item)
        {
            // Enum.Parse is case-sensitive and throws on a name that is not a member, so such text
            // fails here, before the switch.
            var type = (PdfWatermarkType)Enum.Parse(typeof(PdfWatermarkType), item.Type);
            switch (type)
            {
                case PdfWatermarkType.Text:
                    return new PdfTextWatermarkInformation(item.TextParams, item.Params);
                case PdfWatermarkType.File:
                    return new PdfFileWatermarkInformation(item.FileParams, item.Params);
                default:
                    // Reached for a numeric string naming no member, e.g. "5", because Enum.Parse
                    // accepts numbers and returns an undefined value.
                    throw new InvalidOperationException("Unknown watermark type: " + item.Type);
            }
        }

        /// <summary>
        /// One watermark as it appears in the JSON text.
        /// </summary>
        [DataContract]
        private sealed class WatermarkJson
        {
            /// <summary>
            /// Order fixes the member order in the text: Type, Params, then the kind's settings.
            /// </summary>
            [DataMember(Order = 0)]
            public string Type { get; set; }

            [DataMember(Order = 1)]
            public PdfAddWatermarkParams Params { get; set; }

            [DataMember(Order = 2, EmitDefaultValue = false)]
            public PdfWatermarkTextParams TextParams { get; set; }

            [DataMember(Order = 3, EmitDefaultValue = false)]
            public PdfWatermarkFileParams FileParams { get; set; }
        }
    }
}
