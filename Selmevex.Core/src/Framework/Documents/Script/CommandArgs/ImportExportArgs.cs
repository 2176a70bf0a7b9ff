/*
 * Shared arguments for import and export commands: a file name that may encode several files, an
 * optional format id, a set of keyed options, and a list of suppressed attributes per object type.
 * Subclasses pick the import or export preferences of a format and may rewrite old format ids on
 * read. The options are pushed into a format's preferences whenever those preferences are visited
 * or asked for attribute usages, and in AcceptVisitor they are pulled back afterwards. The options
 * and suppressed attributes are owned per instance, so Clone and DeepCopy rebuild both rather than
 * share them. XML is read in a fixed element order, with some elements present only from given
 * script versions on.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;

using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Interfaces;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    public abstract class ImportExportArgs : CadCommandArgs, IImportExportCmdArgs
    {
        /// <summary>
        /// Each subclass chooses which preference set of the format applies; ImportCmdArgs returns
        /// the format's import preferences.
        /// </summary>
        protected abstract ICoreApplicationSettings GetCorrectPreferencesForThisAction(IFormat format);
        /// <summary>
        /// Each entry pairs a dynamic object type id with an attribute name; Clone and DeepCopy
        /// copy every entry into a new list so instances never share it.
        /// </summary>
        private List<SuppressedAttributeRecipeInfo> suppressedAttributes = new List<SuppressedAttributeRecipeInfo>();
        /// <summary>
        /// Keyed option values for this action; they are mirrored into a format's preferences by
        /// PreferenceOptionMapper.
        /// </summary>
        private ICommandOptions options = new CommandOptions();

        protected ImportExportArgs(string commandName)
            : base(commandName)
        {
        }

        #region IImportExportCmdArgs Members

        public string Filename { get; set; }

        /// <summary>
        /// The display text comes from the file name without its path; if the helper throws
        /// ArgumentException, the raw Filename is shown instead.
        /// </summary>
        public string Description
        {
            get
            {
                try
                {
                    return MultiFilenameHelpers.GetFilenameTextForUserPresentationNoPath(Filename);
                }
                catch (ArgumentException)
                {
                    return Filename;
                }
            }
        }

        /// <summary>
        /// Starts as FormatId.InvalidId, which is also what scripts older than the
        /// SpecifiedFormatId element get on read.
        /// </summary>
        public FormatId SpecifiedFormatId { get; set; } = FormatId.InvalidId;

        public override void AcceptVisitor(IRecipeVisitor visitor)
        {
            // The visitor may replace the file name through the callback before the format is
            // looked up.
            visitor.VisitImportExportAction(
                ActionInfo,
                SpecifiedFormatId,
                Filename,
                newFilename =>
                    {
                        Filename = newFilename;
                    }
                );


            // Preferences are only visited when the specified format resolves; with an invalid or
            // unknown id nothing more happens.
            IFormat format = CoreToolkitFactory.Instance.GetFormat(SpecifiedFormatId);

            if (format != null)
            {
                try
                {
                    PreferencesAcceptVisitor(this.GetCorrectPreferencesForThisAction(format), visitor, format.Id);
                }
                catch(Exception e)
                {
                    // The wrapped message names the format id and its popular name, followed by
                    // the original exception's message.
                    throw new Exception(string.Format("Error visiting import/export action for format id '{0}' and format '{1}'. ", SpecifiedFormatId, format.GetPopularName()) + e.Message);
                }
            }
        }

        /// <summary>
        /// The visitor can only see and edit preferences, so the options are copied in first and
        /// copied back after the visit; skipping the last step would lose any change the visitor
        /// made.
        /// </summary>
        private void PreferencesAcceptVisitor(ICoreApplicationSettings preferences, IRecipeVisitor visitor, FormatId formatId)
        {
            // A format without preferences for this action skips the visit entirely.
            if (preferences == null)
            {
                return;
            }

            PreferenceOptionMapper.SetPreferencesFromOptions(this, preferences);
            preferences.AcceptVisitor(ActionInfo, formatId, visitor);
            PreferenceOptionMapper.SetOptionsFromPreferences(this, preferences);
        }

        public IEnumerable<SuppressedAttributeRecipeInfo> SuppressedAttributes
        {
            get { return suppressedAttributes.AsReadOnly(); }
        }

        public void ClearSuppressedAttributes()
        {
            suppressedAttributes.Clear();
        }

        public void AddSuppressedAttribute(SuppressedAttributeRecipeInfo suppressedAttribute)
        {
            suppressedAttributes.Add(suppressedAttribute);
        }

        /// <summary>
        /// Returns a read-only list of the names suppressed for one object type, in the order they
        /// were added; an unknown type gives an empty list.
        /// </summary>
        public IList<string> GetSuppressedAttributes(DynamicObjectTypeId objectTypeId)
        {
            return (from a in suppressedAttributes
                    where a.ObjectTypeID == objectTypeId
                    select a.AttributeName).ToList().AsReadOnly();
        }

        #endregion

        #region Options implementation

        public int OptionsCount
        {
            get { return options.Count; }
        }

        public object GetOption(string key)
        {
            return options.Get(key);
        }

        public void SetOption(string key, object value)
        {
            options.Set(key, value);
        }

        public bool HasOption(string key)
        {
            return options.HasOption(key);
        }

        public ListDictionary GetOptionsListDictionary()
        {
            return options.CreateListDictionary();
        }

        public void RemoveOption(string key)
        {
            options.Remove(key);
        }

        #endregion

        /// <summary>
        /// Copies the file name, format id and execute mode from the source, builds a fresh options
        /// object, and adds a new SuppressedAttributeRecipeInfo for each suppressed attribute of
        /// the source.
        /// </summary>
        protected override void DeepCopy(ICadCommandArgs inSource)
        {
            ImportExportArgs other = (ImportExportArgs)inSource;

            Filename = other.Filename;
            SpecifiedFormatId = other.SpecifiedFormatId;
            ExecuteMode = other.ExecuteMode;

            // deep copy our options
            options = new CommandOptions();
            options.DeepCopy(other.options);

            // deep copy our suppressed attributes.
            foreach (SuppressedAttributeRecipeInfo suppressedAttribute in other.SuppressedAttributes)
            {
                AddSuppressedAttribute(new SuppressedAttributeRecipeInfo(suppressedAttribute.ObjectTypeID, suppressedAttribute.AttributeName));
            }
        }

        public override ICommandArgs Clone()
        {
            // MemberwiseClone leaves the clone sharing the options object and the
            // suppressed-attribute list, so both are replaced with independent copies next.
            ImportExportArgs clonedArgs = (ImportExportArgs)MemberwiseClone();
            clonedArgs.options = new CommandOptions();
            clonedArgs.options.DeepCopy(options);

            // deep copy our suppressed attributes.
            clonedArgs.suppressedAttributes = new List<SuppressedAttributeRecipeInfo>();
            foreach (SuppressedAttributeRecipeInfo suppressedAttribute in SuppressedAttributes)
            {
                clonedArgs.AddSuppressedAttribute(new SuppressedAttributeRecipeInfo(suppressedAttribute.ObjectTypeID, suppressedAttribute.AttributeName));
            }

            return clonedArgs;
        }

        /// <summary>
        /// Applies the preprocessor variables to the file name and the options. For a multi-file
        /// string, each file name is decoded, processed and encoded again as a whole.
        /// </summary>
        public override ICommandArgs Preprocess(IDictionary<string, string> preprocessorVariables)
        {
            var preprocessor = new ScriptPreprocessor(preprocessorVariables);
            string newFilename;
            if (MultiFilenameHelpers.IsMultiFileEncodedString(Filename))
            {
                IEnumerable<string> filenames = MultiFilenameHelpers.DecodeMultipleFilenames(Filename);
                newFilename = MultiFilenameHelpers.EncodeMultipleFilenames(filenames.Select(fn => preprocessor.Process(fn)).ToList());
            }
            else
            {
                newFilename = preprocessor.Process(Filename);
            }

            ICommandOptions newOptions = options.Preprocess(preprocessor);

            // When the file name text is unchanged and options.Preprocess handed back the very
            // same object, this instance itself is returned instead of a copy.
            if (newFilename == Filename && ReferenceEquals(newOptions, options))
            {
                return this;
            }

            // Only preprocess the filename and options
            var newArgs = (ImportExportArgs)Clone();
            newArgs.Filename = newFilename;
            newArgs.options = newOptions;
            return newArgs;
        }

        /// <summary>
        /// Expected child order is ID, Description, SpecifiedFormatId, Options,
        /// SuppressedAttributes. Each lookup first accepts the reader's current node, because
        /// reading the previous element's content can leave the reader on the next element, and
        /// only then searches later siblings.
        /// </summary>
        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            if (!reader.ReadToDescendant("ID"))
            {
                throw new Exception("Error parsing CAX file: ID element for import/export command args not found.");
            }
            // The ID element holds the file name, not a fingerprint key.
            Filename = reader.ReadElementContentAsString();

            if (!(reader.NodeType == XmlNodeType.Element && reader.Name == "Description") && !reader.ReadToNextSibling("Description"))
            {
                throw new Exception("Error parsing CAX file: Description element for import/export command args not found.");
            }
            reader.ReadElementContentAsString();
            // ignore description element, description always comes from filename at run-time

            if (scriptVersion > new Version(2,2,2,2983))
            {
                if (!(reader.NodeType == XmlNodeType.Element && reader.Name == "SpecifiedFormatId") && !reader.ReadToNextSibling("SpecifiedFormatId"))
                {
                    throw new Exception("Error parsing CAX file: SpecifiedFormatId element for import/export command args not found.");
                }
                // The id is passed through UpgradeFormatId so a subclass can map an old id to its
                // current one.
                SpecifiedFormatId = UpgradeFormatId(new FormatId(reader.ReadElementContentAsString()));
            }
            else
            {
                SpecifiedFormatId = FormatId.InvalidId;
            }
            
            if (!(reader.NodeType == XmlNodeType.Element && reader.Name == "Options") && !reader.ReadToNextSibling("Options"))
            {
                throw new Exception("Error parsing CAX file: Options element for import/export command args not found.");
            }
            // The options object reads its own element content from the reader.
            options.ReadXml(reader, scriptVersion);

            if (scriptVersion > new Version(3, 2, 0, 5232))
            {
                // backwards-compatible: script version < 3.2.0.5232 does not have suppression of attributes
                if (!(reader.NodeType == XmlNodeType.Element && reader.Name == "SuppressedAttributes"))
                    reader.ReadToNextSibling("SuppressedAttributes");

                if (reader.ReadToDescendant("SuppressedAttribute"))
                {
                    do
                    {
                        // The object type comes from the attribute and must be read before
                        // ReadStartElement moves the reader past the start tag; the element text
                        // is the attribute name.
                        string objectTypeID = reader.GetAttribute("ObjectType");
                        reader.ReadStartElement("SuppressedAttribute");
                        string attributeName = reader.ReadString();
                        AddSuppressedAttribute(new SuppressedAttributeRecipeInfo(new DynamicObjectTypeId(objectTypeID), attributeName));
                        reader.ReadEndElement();
                    }
                    while ((reader.NodeType == XmlNodeType.Element && reader.Name == "SuppressedAttribute") || (reader.NodeType != XmlNodeType.EndElement && reader.ReadToNextSibling("SuppressedAttribute")));
                }
            }
        }

        /// <summary>
        /// Convert older "bad" format options to new default one if possible. This method is overridden by subclasses.
        /// </summary>
        /// <param name="formatId"></param>
        /// <returns></returns>
        protected virtual FormatId UpgradeFormatId(FormatId formatId)
        {
            return formatId;
        }

        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteElementString("ID", Filename);
            // Description is written for readers of the file only; OnReadXml discards it.
            writer.WriteElementString("Description", Description);
            // SpecifiedFormatId and SuppressedAttributes are always written, so a saved file
            // passes the version checks in OnReadXml when read as a newer script.
            writer.WriteElementString("SpecifiedFormatId", SpecifiedFormatId.ToString());

            options.WriteXml(writer);

            writer.WriteStartElement("SuppressedAttributes");
            foreach (SuppressedAttributeRecipeInfo attr in SuppressedAttributes)
            {
                writer.WriteStartElement("SuppressedAttribute");
                writer.WriteAttributeString("ObjectType", attr.ObjectTypeID.ToString());
                writer.WriteString(attr.AttributeName);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Matching compares the file name and the options only; the format id and the suppressed
        /// attributes are not considered.
        /// </summary>
        public override bool Matches(ICommandArgs arg)
        {
            ImportExportArgs impArgs = arg as ImportExportArgs;
            return impArgs != null && Filename == impArgs.Filename && options.Equals(impArgs.options);
        }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0} Filename='{1}'", GetType().Name, Filename ?? "");
        }

        /// <summary>
        /// Collects usages from both the import and the export preferences of the specified format,
        /// whichever subclass this is; an unresolved format gives an empty read-only list.
        /// </summary>
        public override IEnumerable<AttributeUsage> GetAttributeUsages()
        {
            List<AttributeUsage> attributeUsages = new List<AttributeUsage>();
            IFormat format = CoreToolkitFactory.Instance.GetFormat(SpecifiedFormatId);
            if (format != null)
            {
                AddAttributeUsagesFromPreferences(format.ImportPreferences, attributeUsages);
                AddAttributeUsagesFromPreferences(format.ExportPreferences, attributeUsages);
            }
            return attributeUsages.AsReadOnly();
        }

        private void AddAttributeUsagesFromPreferences(ICoreApplicationSettings preferences, List<AttributeUsage> attributeUsages)
        {
            if (preferences == null)
            {
                return;
            }

            // The options are pushed into the preferences first, so the reported usages reflect
            // this action's settings rather than the format's stored ones.
            PreferenceOptionMapper.SetPreferencesFromOptions(this, preferences);
            attributeUsages.AddRange(preferences.GetAttributeUsages());
        }
    }
}
