/*
 * Holds a script command's named option values and moves them to and from XML. Enum values are
 * stored by name, and values round-trip through type-tagged Option elements. An older layout
 * without a Key attribute is read through a separate legacy path. Preprocess runs string options
 * through a script preprocessor and returns this instance when nothing changes, or otherwise a
 * copy with the replaced strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Xml;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
	public class CommandOptions : ICommandOptions
	{
		/// <summary>
		/// The new dictionary is separate from this one, but the values themselves are shared
		/// references.
		/// </summary>
		public ListDictionary CreateListDictionary()
		{
			var dict = new ListDictionary();
			foreach (var keyValue in optionList)
			{
				dict.Add(keyValue.Key, keyValue.Value);
			}
			return dict;
		}

        /// <summary>
        /// Counts are compared first, so a subset with matching values can't pass as equal; each
        /// value is then compared with Object.Equals.
        /// </summary>
        private bool Equals(CommandOptions other)
        {
            if (other == null)
            {
                return false;
            }

            if (other.optionList.Count != this.optionList.Count)
            {
                return false;
            }

            foreach (KeyValuePair<string, object> keyValuePair in other.optionList)
            {
                if (!this.optionList.TryGetValue(keyValuePair.Key, out object value))
                {
                    return false;
                }
                if (!Object.Equals(value, keyValuePair.Value))
                {
                    return false;
                }
            }

            return true;
        }

        public override Int32 GetHashCode()
        {
            return this.optionList.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CommandOptions);
        }

        public int Count { get { return optionList.Count; } }

		/// <summary>
		/// Replaces every current option with the source's options, read by enumerating its keys;
		/// values are copied as references.
		/// </summary>
		public void DeepCopy(ICommandOptions inSource)
		{
			optionList.Clear();
			foreach (string key in inSource)
			{
				optionList.Add(key, inSource.Get(key));
			}
		}

		public object Get(string key)
		{
			// A missing key returns null, the same as a key stored with null, so HasOption is
			// needed to tell them apart.
			optionList.TryGetValue(key, out object res);
			return res;
		}

		public void Set(string key, object value)
		{
			// Enums are stored by name, so a later Get returns a string rather than the enum.
			if (value is Enum enumValue)
			{
				optionList[key] = enumValue.ToString();
			}
			else
			{
				optionList[key] = value;
			}
		}

		public bool HasOption(string key)
		{
			return optionList.ContainsKey(key);
		}

		/// <summary>
		/// Expects the reader positioned on the Options element. Reading stops at the first node
		/// not named Option. A duplicate key throws, because entries are added rather than
		/// assigned.
		/// </summary>
		public void ReadXml(XmlReader reader, Version scriptVersion)
		{
			// An empty element has no end tag, so it is consumed in one read and nothing is added.
			if (reader.IsStartElement("Options") && reader.IsEmptyElement) // <Options />
			{
				reader.ReadStartElement("Options");
				return;
			}

			reader.ReadStartElement("Options");

			// Skips a single whitespace node between the start tag and the first Option.
			if (reader.NodeType == XmlNodeType.Whitespace)
			{
				reader.Read();
			}

			while (reader.Name == "Option")
			{
				string key = reader.GetAttribute("Key");
				object value;
				if (key == null)
				{
					value = ReadLegacyOption(reader, out key);
				}
				else
				{
					string isNull = reader.GetAttribute("IsNull");

					bool valueIsNull = false;
					if (isNull != null)
					{
						// bool.Parse accepts True or False in any case, and any other text throws
						// FormatException.
						valueIsNull = bool.Parse(isNull);
					}

					if (valueIsNull)
					{
						value = null;
					}
					else
					{
						Type type = AttributeXmlHelpers.GetTypeFromOptimizedString(reader.GetAttribute("Type"));
						value = AttributeXmlHelpers.ConvertValueFromXml(reader, type, false);
					}
				}

				optionList.Add(key, value);

				// Moves past this Option and on to the next Option or Options node, so the loop
				// ends on the closing Options tag.
				reader.Read();
				while (reader.Name != "Option" && reader.Name != "Options")
				{
					reader.Read(); // gracefully ignore unexpected nodes
				}
			}
		}

		/// <summary>
		/// Writes Key and then either IsNull=True or a Type tag plus the value, which is the keyed
		/// shape ReadXml reads back.
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("Options");
			foreach (var keyvalue in optionList)
			{
				writer.WriteStartElement("Option");
				writer.WriteAttributeString("Key", keyvalue.Key.ToString());
				bool isNull = keyvalue.Value == null;
				if (isNull)
				{
					writer.WriteAttributeString("IsNull", bool.TrueString);
				}
				if (!isNull)
				{
					Type valueType = keyvalue.Value.GetType();
					writer.WriteAttributeString("Type", AttributeXmlHelpers.GetOptimizedTypeString(valueType));
					AttributeXmlHelpers.ConvertValueToXmlAndWriteString(writer, valueType, keyvalue.Value);
				}
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Only string values go through the preprocessor. Example: with a="x", b="$v" and c="y" in
		/// enumeration order, where only b changes, both b and c are recorded and written over the
		/// clone's copied values.
		/// </summary>
		public ICommandOptions Preprocess(ScriptPreprocessor scriptPreprocessor)
		{
			var replacedStrings = new List<KeyValuePair<string, string>>();
			foreach (var kvp in this.optionList)
			{
				if (kvp.Value is string str)
				{
					var newStr = scriptPreprocessor.Process(str);
					if (replacedStrings.Count > 0 || newStr != str)
					{
						// Starts at first replaced string, include all after to write to clone.
						replacedStrings.Add(new KeyValuePair<string, string>(kvp.Key, newStr));
					}
				}
			}

			if (replacedStrings.Count == 0)
			{
				return this;
			}

			var cloned = new CommandOptions();
			cloned.DeepCopy(this);
			foreach (var kvp in replacedStrings)
			{
				cloned.optionList[kvp.Key] = kvp.Value;
			}

			return cloned;
		}

		public void Remove(string key)
		{
			optionList.Remove(key);
		}

		/// <summary>
		/// Reads the layout of Key and Value child elements, where the Value's xsi:type selects the
		/// CLR type, and the literal string "empty" becomes an empty string.
		/// </summary>
		private static object ReadLegacyOption(XmlReader reader, out string key)
		{
			reader.Read();
			reader.ReadStartElement("Key");
			key = reader.ReadString();
			reader.ReadEndElement();
			reader.Read();

			string typestr = reader.GetAttribute("xsi:type");

			reader.ReadStartElement("Value");
			Type type = GetXsdType(typestr);
			object value = reader.ReadContentAs(type, null);

			reader.ReadEndElement();

			if (type == typeof(string) && value.Equals("empty"))
			{
				value = string.Empty;
			}
			reader.ReadEndElement();
			return value;
		}

		/// <summary>
		/// Recognises six xsd type names, and anything else, including a missing xsi:type, throws.
		/// </summary>
		private static Type GetXsdType(string type)
		{
			if (type == "xsd:string")
			{
				return typeof(string);
			}

			if (type == "xsd:int")
			{
				return typeof(int);
			}

			if (type == "xsd:long")
			{
				return typeof(long);
			}

			if (type == "xsd:float")
			{
				return typeof(float);
			}

			if (type == "xsd:double")
			{
				return typeof(double);
			}

			if (type == "xsd:boolean")
			{
				return typeof(bool);
			}

			throw new Exception("Unexpected option type: " + type);
		}

		/// <summary>
		/// Enumerates the option keys, which DeepCopy relies on to read a source.
		/// </summary>
		public IEnumerator<string> GetEnumerator()
		{
			return optionList.Keys.GetEnumerator();
		}

		/// <summary>
		/// Writes one "key = value" line per option with the invariant culture, so 1.5 prints as
		/// 1.5 in any locale.
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			foreach (KeyValuePair<string, object> kvp in optionList)
			{
				sb.AppendLine(string.Format(CultureInfo.InvariantCulture,"{0} = {1}", kvp.Key, kvp.Value));
			}
			return sb.ToString();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Keys use the default ordinal comparer, so they are case-sensitive.
		/// </summary>
		private readonly Dictionary<string, object> optionList = new Dictionary<string, object>();
	}
}
