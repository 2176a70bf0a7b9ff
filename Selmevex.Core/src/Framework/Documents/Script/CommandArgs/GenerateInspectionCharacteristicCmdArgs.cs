/*
 * Holds the settings for a command that generates an inspection characteristic, together with the
 * fingerprint of the entity it targets. The fingerprint and settings are read from and written to
 * a recipe's XML, with the fingerprint stored as a catalog key under "ID". PrepareForQuery decides
 * which entities the command runs on. It selects the GD&T occurrences in a query result when there
 * are any, and otherwise the product's root occurrence with an empty fingerprint. It also supplies
 * a delegate that fills each per-entity copy of the args and a factory for the command itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    public class GenerateInspectionCharacteristicCmdArgs : FingerprintBasedCommandArgs, IGenerateInspectionCharacteristicCmdArgs
    {
        public GenerateInspectionCharacteristicCmdArgs(string commandName) : base(commandName)
        {
        }

        #region IGenerateInspectionCharacteristicCmdArgs Members

        public string InspectionClass { get; set; }
        public bool SplitIntoChildCharacteristics { get; set; }

        public bool IsKeyCharacteristic { get; set; }

        public bool IsRequirementTextEnabled { get; set; }

        public string RequirementText { get; set; }

        #endregion

        public override ICommandArgs Clone()
        {
            // MemberwiseClone copies every field reference, then DeepCopy is handed the original
            // so the base class can rebuild whatever it owns instead of sharing it.
            GenerateInspectionCharacteristicCmdArgs args = (GenerateInspectionCharacteristicCmdArgs)MemberwiseClone();
            args.DeepCopy(this);
            return args;
        }

        /// <summary>
        /// Equality covers the five characteristic settings only; the Fingerprint is not compared,
        /// so two args aimed at different entities with identical settings are equal.
        /// </summary>
        private bool Equals(GenerateInspectionCharacteristicCmdArgs other)
        {
            return Equals(InspectionClass, other.InspectionClass) &&
                   SplitIntoChildCharacteristics.Equals(other.SplitIntoChildCharacteristics) &&
                   IsKeyCharacteristic.Equals(other.IsKeyCharacteristic) &&
                   IsRequirementTextEnabled == other.IsRequirementTextEnabled &&
                   RequirementText == other.RequirementText;

        }

        public override bool Equals(object obj)
        {
            // A null or a different type fails the cast and yields false before the typed
            // comparison runs.
            GenerateInspectionCharacteristicCmdArgs inspectionCmdArgs = obj as GenerateInspectionCharacteristicCmdArgs;

            return inspectionCmdArgs != null && Equals(inspectionCmdArgs);
        }

        public override int GetHashCode()
        {
            return ActionId;
        }

        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            // The ID element is mandatory: its text is a catalog key that the fingerprint catalog
            // turns back into the fingerprint OnWriteXml stored.
            if (reader.ReadToDescendant("ID"))
            {
                Fingerprint = fingerprintCatalog.GetFingerprint(reader.ReadElementContentAsString());
            }
            else
            {
                throw new Exception("Error parsing recipe: ID element for GenerateInspectionCharacteristicCmdArgs not found.");
            }

            // After ReadElementContentAsString the reader may already sit on the next element, so
            // the current node is checked first and only then are later siblings searched for
            // Settings.
            if (reader.IsStartElement("Settings") || reader.ReadToNextSibling("Settings"))
            {
                // InspectionClass is optional and stays null when the attribute is absent.
                InspectionClass = reader.GetAttribute("InspectionClass");

                // SplitIntoChildCharacteristics and IsKeyCharacteristic are required; a missing
                // attribute throws, and Boolean.Parse throws FormatException for anything other
                // than a case-insensitive "True" or "False".
                string splitIntoChildCharacteristics = reader.GetAttribute("SplitIntoChildCharacteristics");
                if (splitIntoChildCharacteristics == null)
                {
                    throw new Exception("Missing SplitIntoChildCharacteristics attribute!");
                }
                SplitIntoChildCharacteristics = Boolean.Parse(splitIntoChildCharacteristics);

                string keyCharacteristic = reader.GetAttribute("IsKeyCharacteristic");
                if (keyCharacteristic == null)
                {
                    throw new Exception("Missing IsKeyCharacteristic attribute!");
                }
                IsKeyCharacteristic = Boolean.Parse(keyCharacteristic);

                // IsRequirementTextEnabled is optional, so recipes written without it still load;
                // a missing attribute means false.
                string isRequirementTextEnabled = reader.GetAttribute("IsRequirementTextEnabled");
                IsRequirementTextEnabled = isRequirementTextEnabled != null && Boolean.Parse(isRequirementTextEnabled);
                
                // RequirementText stays null when the attribute is absent.
                RequirementText = reader.GetAttribute("RequirementText");
            }
            else
            {
                throw new Exception("Error parsing recipe: Settings element for GenerateInspectionCharacteristicCmdArgs not found.");
            }
        }

        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteStartElement("ID");
            // AddToOrUpdateCatalog registers the fingerprint and returns the key written here,
            // which OnReadXml passes to GetFingerprint to restore it.
            writer.WriteString(fingerprintCatalog.AddToOrUpdateCatalog(Fingerprint));
            writer.WriteEndElement();

            writer.WriteStartElement("Settings");
            writer.WriteAttributeString("InspectionClass", InspectionClass);
            // Boolean values are written with bool.ToString, giving "True" or "False", which
            // Boolean.Parse in OnReadXml reads back.
            writer.WriteAttributeString("SplitIntoChildCharacteristics", SplitIntoChildCharacteristics.ToString());
            writer.WriteAttributeString("IsKeyCharacteristic", IsKeyCharacteristic.ToString());
            writer.WriteAttributeString("IsRequirementTextEnabled", IsRequirementTextEnabled.ToString());
            writer.WriteAttributeString("RequirementText", RequirementText);
            writer.WriteEndElement();
        }

        /// <summary>
        /// The three out values are used together: targetedEntities lists what the command runs on,
        /// setupArgsAction fills one args copy per entity, and createCommandFunc builds the
        /// command.
        /// </summary>
        public override void PrepareForQuery(ICadProduct product, ICadEntity[] resultSet, out IEnumerable<ICadEntity> targetedEntities
                                             , out Action<ICommandArgs, ICadEntity> setupArgsAction, out Func<ICadCommand> createCommandFunc)
        {
            // Only GD&T occurrences in the result set are targeted, and each gets its own
            // fingerprint; for example, a result of two occurrences and one other entity targets
            // the two occurrences.
            ICadGdtOccurrence[] gdtOccurrences = resultSet.OfType<ICadGdtOccurrence>().ToArray();
            if (gdtOccurrences.Length > 0)
            {
                targetedEntities = gdtOccurrences;

                setupArgsAction = delegate (ICommandArgs args, ICadEntity entity)
                {
                    var firArgs = (IGenerateInspectionCharacteristicCmdArgs)args;
                    firArgs.Fingerprint = entity.Fingerprint;
                };
            }
            else
            {
                // With no GD&T occurrence in the result, the command runs once on the root
                // occurrence and its args carry an EmptyFingerprint instead of an entity
                // fingerprint.
                targetedEntities = new [] { product.RootOccurrence };

                setupArgsAction = delegate (ICommandArgs args, ICadEntity entity)
                {
                    var firArgs = (IGenerateInspectionCharacteristicCmdArgs)args;
                    firArgs.Fingerprint = new EmptyFingerprint();
                };
            }

            // A new command instance is created on each call of this factory.
            createCommandFunc = () => new GenerateInspectionCharacteristicCmd();
        }
    }
}
