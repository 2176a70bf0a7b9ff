/*
 * Serves as the base for graph entities, adding a process-wide timestamp, a geometric signature
 * and a published name that remembers its first non-null value. Timestamps come from a static
 * counter that is incremented atomically. When a stamp is loaded from XML, the counter is pushed
 * up to at least that stamp, so stamps issued after loading are larger than any loaded one.
 * ReadXml requires both name attributes and treats the timestamp and action id as optional.
 * WriteXml always writes all four except on a fingerprint-only pass.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Primitives;

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public abstract class CadDocDagBase : CadDocEntity, ICadDagBase
    {
        internal CadDocDagBase(ICadDocument ownerDocument, int? id = null)
            : base(ownerDocument, id)
        {
            this.timestamp = CadDocDagBase.MakeTimestamp();
        }

        /// <summary>
        /// Shared by every instance across all documents, so stamps are unique within the process
        /// rather than per document.
        /// </summary>
        private static int timestampCounter = 1;

        private int timestamp;

        private static int MakeTimestamp()
        {
            return Interlocked.Increment(ref timestampCounter);
        }

        /// <summary>
        /// A compare-and-swap loop raises the counter only when it is lower than the loaded value.
        /// If another thread changes it in between, the loop retries with the observed value. For
        /// example, with the counter at 10 and a loaded stamp of 50, the counter becomes 50 and the
        /// next stamp is 51. With a loaded stamp of 5, nothing changes.
        /// </summary>
        private static void AdvanceTimestampCounter(int loaded)
        {
            int current = timestampCounter;
            while (current < loaded)
            {
                int observed = Interlocked.CompareExchange(ref timestampCounter, loaded, current);
                if (observed == current)
                {
                    break;
                }
                current = observed;
            }
        }

        public int Timestamp => timestamp;

        public void UpdateTimestamp() => this.timestamp = CadDocDagBase.MakeTimestamp();

        public CadGeometricSignature GeometricSignature
        {
            get => this.signature;

            set
            {
                // The check runs before the assignment, and the stored signature is a new object
                // built from the value.
                this.ValidateFingerprintModification();
                this.signature = new CadGeometricSignature(value);
            }
        }

        public string PublishedName
        {
            get => publishedName;

            // Only the first assignment made while the original name is null fixes
            // OriginalPublishedName. For example, setting "A" and then "B" leaves the original as
            // "A". Observers are notified on every set, even if the value is unchanged.
            set
            {
                this.publishedName = value;
                if (OriginalPublishedName == null)
                {
                    this.OriginalPublishedName = this.publishedName;
                }
                NotifyObservers(null, Utility.CustomEventArgs.DocUpdateType.NameChange);
            }
        }

        /// <summary>
        /// Unlike the setter, this always overwrites the original name as well.
        /// </summary>
        public void ResetPublishedName(string name)
        {
            publishedName = name;
            OriginalPublishedName = publishedName;
            NotifyObservers(null, Utility.CustomEventArgs.DocUpdateType.NameChange);
        }

        public string OriginalPublishedName { get; private set; }

        public override void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog,
            AttributeIdAndType[] attributeIds)
        {
            base.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);

            if (!reader.MoveToAttribute("publishedName"))
            {
                throw new CoreException("publishedName attribute not found!");
            }
            // Both names are assigned to the fields directly, so loading bypasses the setter's
            // first-value rule and raises no notification.
            this.publishedName = reader.ReadContentAsString();

            if (!reader.MoveToAttribute("originalPublishedName"))
            {
                throw new CoreException("originalPublishedName attribute not found!");
            }
            this.OriginalPublishedName = reader.ReadContentAsString();

            // Older files may lack a timestamp, so a fresh stamp is issued in that case. A stamp
            // read from a file advances the counter to at least that stamp.
            if (reader.MoveToAttribute("timestamp"))
            {
                this.timestamp = reader.ReadContentAsInt();
                CadDocDagBase.AdvanceTimestampCounter(this.timestamp);
            }
            else
            {
                this.timestamp = CadDocDagBase.MakeTimestamp();
            }

            // If the attribute is missing, ActionId keeps whatever value it already had.
            if (reader.MoveToAttribute("actionId"))
            {
                ActionId = reader.ReadContentAsInt();
            }
        }

        public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            base.WriteXml(writer, fingerprintCatalog, idToIndexMap);
            // A fingerprint-only pass writes just the base attributes.
            if (fingerprintCatalog.IsFingerprintOnlyPass)
            {
                return;
            }

            writer.WriteAttributeString("publishedName", publishedName);
            writer.WriteAttributeString("originalPublishedName", this.OriginalPublishedName);

            writer.WriteStartAttribute("timestamp");
            writer.WriteValue(this.timestamp);
            writer.WriteEndAttribute();

            writer.WriteStartAttribute("actionId");
            writer.WriteValue(this.ActionId);
            writer.WriteEndAttribute();
        }

        private string publishedName = string.Empty;

        private CadGeometricSignature signature = new CadGeometricSignature();
    }
}
