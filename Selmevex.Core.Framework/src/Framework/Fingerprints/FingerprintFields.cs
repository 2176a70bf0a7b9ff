/*
 * Turns a fingerprint's values into one line of text and back. On the writing side, the Add
 * overloads turn each value into invariant text and leave out null, false or missing values, so no
 * pair is written for them. ToString then joins the kind word and the escaped pairs. On the
 * reading side, Parse splits the text into the kind and the pairs, and each Get method finds a
 * pair by name and converts it back, or returns a default when it is absent. Nested fingerprints
 * go through the same catalog on both sides, so writer and reader must agree on catalog and key
 * names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The text form of one fingerprint: a kind word followed by name="value" pairs, for example
    /// <c>occurrence name="root"</c>. Values are escaped like XML attribute values. A nested
    /// fingerprint is written as its catalog key ("#12") when a catalog is given, or inline
    /// otherwise; both forms are read back through the catalog.
    /// </summary>
    internal sealed class FingerprintFields
    {
        /// <summary>
        /// Pairs keep their insertion order; a name may appear more than once, but lookups only see
        /// the first one.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// May be null; nested fingerprints are then written with ToString and read with
        /// CoreFingerprint.FromString.
        /// </summary>
        private readonly IFingerprintCatalog catalog;

        public FingerprintFields(string kind, IFingerprintCatalog catalog)
        {
            Kind = kind;
            this.catalog = catalog;
        }

        public string Kind { get; }

        #region Writing

        public void Add(string name, string value)
        {
            // A null value adds no pair, so the reader finds the key absent and falls back to its
            // default.
            if (value != null)
            {
                fields.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        public void Add(string name, int value)
        {
            // Invariant culture keeps the text the same whatever the machine's culture is.
            Add(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public void Add(string name, int? value)
        {
            if (value.HasValue)
            {
                Add(name, value.Value);
            }
        }

        public void Add(string name, bool value)
        {
            // False writes nothing; GetBool reads an absent key as false, so both values survive a
            // round trip.
            if (value)
            {
                Add(name, "true");
            }
        }

        public void Add(string name, CadGeometricSignature signature)
        {
            if (signature != null)
            {
                Add(name, signature.ToString());
            }
        }

        public void Add(string name, ICoreFingerprint fingerprint)
        {
            if (fingerprint == null)
            {
                return;
            }
            // With a catalog, the stored value is the string the catalog returns for the
            // fingerprint; GetFingerprint hands that same string back to the catalog.
            Add(name, catalog != null ? catalog.AddToOrUpdateCatalog(fingerprint) : fingerprint.ToString());
        }

        public void Add(string name, IEnumerable<int> ids)
        {
            if (ids != null)
            {
                // Ids 3, 14 and 7 become "3,14,7"; an empty sequence becomes an empty value, which
                // GetIds reads back as an empty list.
                Add(name, string.Join(",", EnumerateInvariant(ids)));
            }
        }

        public void Add(string name, Matrix4x4 matrix)
        {
            if (matrix == null)
            {
                return;
            }
            // Row by row, M11 to M44; GetMatrix assigns the 16 values back in the same order.
            double[] values =
            {
                matrix.M11, matrix.M12, matrix.M13, matrix.M14,
                matrix.M21, matrix.M22, matrix.M23, matrix.M24,
                matrix.M31, matrix.M32, matrix.M33, matrix.M34,
                matrix.M41, matrix.M42, matrix.M43, matrix.M44
            };
            // The "R" format writes each double so that it parses back to the same value.
            Add(name, string.Join(" ", Array.ConvertAll(values, v => v.ToString("R", CultureInfo.InvariantCulture))));
        }

        /// <summary>
        /// Each trail is written as its ids joined by '.', trails separated by ','.
        /// </summary>
        public void Add(string name, IEnumerable<SourceCadIdTrail> trails)
        {
            if (trails == null)
            {
                return;
            }
            List<string> parts = new List<string>();
            foreach (SourceCadIdTrail trail in trails)
            {
                // Trails [1,2] and [5] become "1.2,5"; GetTrails splits on ',' and then on '.'.
                string[] ids = new string[trail.Depth];
                for (int i = 0; i < trail.Depth; i++)
                {
                    ids[i] = trail[i].ToString(CultureInfo.InvariantCulture);
                }
                parts.Add(string.Join(".", ids));
            }
            Add(name, string.Join(",", parts));
        }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder(Kind);
            foreach (KeyValuePair<string, string> field in fields)
            {
                // Only values are escaped; names are written as they are.
                text.Append(' ').Append(field.Key).Append("=\"").Append(Escape(field.Value)).Append('"');
            }
            return text.ToString();
        }

        #endregion

        #region Reading

        /// <summary>
        /// Splits the text into kind and fields. The catalog resolves nested fingerprints later.
        /// </summary>
        public static FingerprintFields Parse(string text, IFingerprintCatalog catalog)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }
            // The kind is everything up to the first whitespace, so `occurrence name="root"` gives
            // the kind "occurrence" and one pair.
            text = text.Trim();
            int position = 0;
            while (position < text.Length && !char.IsWhiteSpace(text[position]))
            {
                position++;
            }
            FingerprintFields result = new FingerprintFields(text.Substring(0, position), catalog);
            while (position < text.Length)
            {
                while (position < text.Length && char.IsWhiteSpace(text[position]))
                {
                    position++;
                }
                if (position >= text.Length)
                {
                    break;
                }
                // A name runs up to the next '=', and a quote must follow it at once, or a
                // FormatException is thrown.
                int equals = text.IndexOf('=', position);
                if (equals < 0 || equals + 1 >= text.Length || text[equals + 1] != '"')
                {
                    throw new FormatException("Malformed fingerprint text: " + text);
                }
                string name = text.Substring(position, equals - position);
                // The value ends at the next quote; Escape has turned every quote inside a value
                // into &quot;, so the first quote found is the closing one.
                int end = text.IndexOf('"', equals + 2);
                if (end < 0)
                {
                    throw new FormatException("Unterminated value in fingerprint text: " + text);
                }
                result.fields.Add(new KeyValuePair<string, string>(name, Unescape(text.Substring(equals + 2, end - equals - 2))));
                // Scanning resumes after the closing quote, where whitespace or the end of the
                // text is expected.
                position = end + 1;
            }
            return result;
        }

        public bool Has(string name)
        {
            return GetString(name) != null;
        }

        public string GetString(string name)
        {
            // Linear scan in which the first pair with the name wins.
            foreach (KeyValuePair<string, string> field in fields)
            {
                if (field.Key == name)
                {
                    return field.Value;
                }
            }
            return null;
        }

        public int GetInt(string name, int defaultValue)
        {
            string value = GetString(name);
            // The default is only used when the key is absent; text that is not an integer makes
            // int.Parse throw.
            return value == null ? defaultValue : int.Parse(value, CultureInfo.InvariantCulture);
        }

        public int? GetNullableInt(string name)
        {
            string value = GetString(name);
            return value == null ? null : int.Parse(value, CultureInfo.InvariantCulture);
        }

        public uint? GetNullableUInt(string name)
        {
            string value = GetString(name);
            return value == null ? null : uint.Parse(value, CultureInfo.InvariantCulture);
        }

        public bool GetBool(string name)
        {
            // Only the exact text "true" counts, which is the only value Add(string, bool) writes.
            return GetString(name) == "true";
        }

        public CadGeometricSignature GetSignature(string name)
        {
            // Never returns null: an absent key gives a new default signature, so callers can use
            // the result without checking.
            CadGeometricSignature signature = new CadGeometricSignature();
            string value = GetString(name);
            if (value != null)
            {
                signature.FromString(value);
            }
            return signature;
        }

        public ICoreFingerprint GetFingerprint(string name)
        {
            string value = GetString(name);
            if (value == null)
            {
                return null;
            }
            // Without a catalog the value is read as inline fingerprint text, which matches what
            // Add writes when there is no catalog.
            return catalog != null ? catalog.GetFingerprint(value) : CoreFingerprint.FromString(value, null);
        }

        public List<int> GetIds(string name)
        {
            List<int> ids = new List<int>();
            string value = GetString(name);
            // A null or empty value gives an empty list; "3,14,7" gives [3, 14, 7].
            if (!string.IsNullOrEmpty(value))
            {
                foreach (string id in value.Split(','))
                {
                    ids.Add(int.Parse(id, CultureInfo.InvariantCulture));
                }
            }
            return ids;
        }

        public Matrix4x4 GetMatrix(string name)
        {
            string value = GetString(name);
            if (value == null)
            {
                // Absent gives null, matching Add, which writes nothing for a null matrix.
                return null;
            }
            // Empty entries are dropped, so extra spaces are tolerated, but exactly 16 numbers
            // must remain.
            string[] parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 16)
            {
                throw new FormatException("A fingerprint matrix needs 16 values: " + value);
            }
            double[] m = Array.ConvertAll(parts, p => double.Parse(p, CultureInfo.InvariantCulture));
            return new Matrix4x4
            {
                M11 = m[0], M12 = m[1], M13 = m[2], M14 = m[3],
                M21 = m[4], M22 = m[5], M23 = m[6], M24 = m[7],
                M31 = m[8], M32 = m[9], M33 = m[10], M34 = m[11],
                M41 = m[12], M42 = m[13], M43 = m[14], M44 = m[15]
            };
        }

        public List<SourceCadIdTrail> GetTrails(string name)
        {
            string value = GetString(name);
            if (value == null)
            {
                // Absent gives null, unlike GetIds; "1.2,5" gives two trails, [1,2] and [5], and
                // each id is parsed as a uint.
                return null;
            }
            List<SourceCadIdTrail> trails = new List<SourceCadIdTrail>();
            foreach (string trailText in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                SourceCadIdTrail trail = new SourceCadIdTrail();
                foreach (string id in trailText.Split('.'))
                {
                    trail.AddId(uint.Parse(id, CultureInfo.InvariantCulture));
                }
                trails.Add(trail);
            }
            return trails;
        }

        /// <summary>
        /// Nested fingerprints stored under name0, name1, ... until the first missing index.
        /// </summary>
        public IEnumerable<ICoreFingerprint> GetFingerprintList(string name)
        {
            // Lazy: keys are checked as the result is enumerated, and the list stops at the first
            // gap, so with items0, items1 and items3 only two are yielded.
            for (int i = 0; Has(name + i.ToString(CultureInfo.InvariantCulture)); i++)
            {
                yield return GetFingerprint(name + i.ToString(CultureInfo.InvariantCulture));
            }
        }

        #endregion

        private static IEnumerable<string> EnumerateInvariant(IEnumerable<int> ids)
        {
            foreach (int id in ids)
            {
                yield return id.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string Escape(string value)
        {
            // '&' is replaced first so that the '&' in each &quot; is not escaped again.
            return value.Replace("&", "&amp;").Replace("\"", "&quot;");
        }

        private static string Unescape(string value)
        {
            // Reverses Escape: the value &quot; escapes to &amp;quot;, which contains no &quot;
            // match, so only &amp; is replaced and the result is &quot; again.
            return value.Replace("&quot;", "\"").Replace("&amp;", "&");
        }
    }
}
