using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Utility;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Documents.Script.Commands;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    /// <summary>
    /// Arguments for a command used to delete a part from an assembly document
    /// </summary>
    public class DeleteCmdArgs : FingerprintBasedCommandArgs, IDeleteCmdArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeleteCmdArgs"/> class.
        /// </summary>
        /// <param name="commandName"></param>
        public DeleteCmdArgs(string commandName) : base(commandName)
        {
        }

        /// <summary>
        /// The Part Deletion Action.
        /// </summary>
        /// <value>The delete action.</value>
        public EPartDeletionMode DeleteAction { get; set; }

        /// <summary>
        /// Gets the Size Threshold.
        /// </summary>
        /// <value>The delete action.</value>
        public double SizeThreshold { get; private set; }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public override ICommandArgs Clone()
        {
            DeleteCmdArgs clone = (DeleteCmdArgs)this.MemberwiseClone();
            clone.DeepCopy(this);
            return clone;
        }

        /// <summary>
        /// Called by CreoCommandArgs when it is time to read specific commandargs data from the XML file. <see cref="M:CreoCommandArgs.ReadXml"/>.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="scriptVersion">Script file version.</param>
        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            // skip-down to ID element
            if (reader.ReadToDescendant("ID"))
            {
                string fileVersion = reader.GetAttribute("v");

                // get the entity-specific fingerprint
                this.Fingerprint = fingerprintCatalog.GetFingerprint(reader.ReadElementContentAsString());
                // A fingerprint whose text is the occurrence named root is swapped for a
                // root-assembly fingerprint, so the delete targets the root assembly whatever the
                // catalog held.
                if (this.Fingerprint.ToString() == @"occurrence name=""root""")
                {
                    // Replace the root fingerprint that we use in scriipts when making
                    // reconnect on SaaS recipe it can handle it.
                    this.Fingerprint = new RootAssemblyFingerprint();
                }

                // get command-specific parameters
                if (reader.IsStartElement("DeleteAction") || reader.ReadToNextSibling("DeleteAction"))
                {
                    this.DeleteAction = (EPartDeletionMode)Enum.Parse(typeof(EPartDeletionMode), reader.ReadElementContentAsString());

                    // Only an ID without a version attribute carries SizeThreshold and requires
                    // it; OnWriteXml writes v="1" and no threshold, so scripts it writes skip this
                    // read.
                    if (fileVersion == null)
                    {
                        if (reader.ReadToNextSibling("SizeThreshold"))
                        {
                            this.SizeThreshold = reader.ReadElementContentAsDouble();
                        }
                        else
                        {
                            // An unversioned ID without SizeThreshold is rejected rather than
                            // defaulted.
                            throw new Exception("Error parsing CAX file: SizeThreshold element for delete command args not found.");
                        }
                    }

                }
                else
                {
                    throw new Exception("Error parsing CAX file: DeleteAction element for delete command args not found.");
                }
            }
            else
            {
                throw new Exception("Error parsing CAX file: ID element for delete command args not found.");
            }
        }

        /// <summary>
        /// Called by CreoCommandArgs when it is time to write specific commandargs data to the XML file. <see cref="M:CreoCommandArgs.WriteXml"/>.
        /// </summary>
        /// <param name="writer"></param>
        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            // write entity-specific fingerprint
            writer.WriteStartElement("ID");
            writer.WriteAttributeString("v", "1");
            writer.WriteString(fingerprintCatalog.AddToOrUpdateCatalog(this.Fingerprint));
            writer.WriteEndElement();

            // write command specific parameters
            writer.WriteElementString("DeleteAction", DeleteAction.ToString());
        }

        /// <summary>
        /// Prepares for query.
        /// </summary>
        public override void PrepareForQuery(ICadProduct product, ICadEntity[] resultSet, out IEnumerable<ICadEntity> targetedEntities, out Action<ICommandArgs, ICadEntity> setupArgsAction, out Func<ICadCommand> createCommandFunc)
        {
            List<ICadEntity> result = new List<ICadEntity>();
            // components or instances
            foreach(var entity in resultSet)
            {
                var asComponent = entity as ICadComponentOccurrence;
                if(asComponent != null)
                {
                    // Component occurrences are deleted through their instance and child
                    // occurrences through their referenced entity; any other entity type is not
                    // targeted.
                    result.Add(asComponent.Instance);
                    continue;
                }
                var asChild = entity as ICadChildOccurrence;
                if(asChild != null)
                {
                    result.Add(asChild.ReferencedEntity);
                }
            }
            targetedEntities = result;
            setupArgsAction = (args, entity) =>
                 ((IDeleteCmdArgs)args).Fingerprint = new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(entity));

            createCommandFunc = () => new DeleteCmd();
        }
    }
}
