/*
 * Holds a user-defined inspection plan as a flat list of records, each with its own Guid and the
 * Guid of its parent, so parent links form a tree within the list. Characteristics are added with
 * a new id and later found by id to be updated, reordered or removed; removal also removes every
 * descendant. The list order is the plan order and is kept through XML writing and reading. The
 * update counters and the two migration methods run over every record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    public class InspectionPlanningCmdArgs : CadCommandArgs, IInspectionPlanningCmdArgs
    {
        /// <summary>
        /// Plan records in plan order; Clone gives each copy its own list, but the record objects
        /// themselves are the same instances in both.
        /// </summary>
        List<Documents.InspectionPlanningRecord> records = new List<Documents.InspectionPlanningRecord>();

        public InspectionPlanningCmdArgs(string commandName)
            : base(commandName)
        {
        }

        public bool IsAutomation { get; set; }
        
        public void Clear()
        {
            records.Clear();
        }
        
        /// <summary>
        /// Both ids must exist: an unknown source makes records[-1] throw, and an unknown target
        /// throws on insert. Moving forward places the source just after the target, for example
        /// moving A onto C in [A,B,C,D] inserts at 3 giving [A,B,C,A,D], then removes index 0
        /// giving [B,C,A,D]. Moving backward places it just before, for example moving D onto B:
        /// insert at 1 gives [A,D,B,C,D], then removing index 4 gives [A,D,B,C].
        /// </summary>
        public void ReorderInspectionCharacteristics(Guid sourceCharacteristicId, Guid targetCharacteristicId)
        {
            int srcIdx = records.FindIndex(r => r.Id == sourceCharacteristicId);
            var src = records[srcIdx];
            
            int targetIdx = records.FindIndex(r => r.Id == targetCharacteristicId);
            
            if (srcIdx < targetIdx)
            {
                records.Insert(targetIdx + 1, src);
                records.RemoveAt(srcIdx);
            }
            else
            {
                // Inserting at or before the source shifts the original one place right, hence the
                // removal at srcIdx + 1; when source and target are the same, the list ends up
                // unchanged.
                records.Insert(targetIdx, src);
                records.RemoveAt(srcIdx+ 1);
            }
        }

        public IEnumerable<Documents.InspectionPlanningRecord> UserDefinedInspectionPlan
        {
            get { return records.AsReadOnly(); }
        }

        public int UserDefinedInspectionPlanCount
        {
            get { return records.Count; }
        }

        /// <summary>
        /// The new record is appended at the end of the plan with a newly generated id, which is
        /// returned so callers can update or remove it later; its fifth constructor argument is
        /// passed as null.
        /// </summary>
        public Guid AddInspectionCharacteristic(Guid parentId, IEnumerable<Documents.InspectionPlanningRecordAssociation> associations, Documents.InspectionPlanningDetails details, ICameraSettings capturedCameraSettings)
        {
            Guid id = Guid.NewGuid();
            records.Add(new Documents.InspectionPlanningRecord(id, parentId, associations, details, null, capturedCameraSettings));
            return id;
        }
        
        private Documents.InspectionPlanningRecord GetRecordById(Guid id)
        {
            // First throws InvalidOperationException when no record has the id, so every update
            // method needs an existing id.
            return records.First(r => r.Id == id);
        }
        
        public void RemoveCharacteristic(Guid id)
        {
            // Removes the record together with all of its descendants.
            records.RemoveAll(r => r.Id == id);
            // Child ids are materialized with ToList before recursing, because each recursive call
            // modifies the list being queried.
            foreach (var childId in records.Where(r => r.ParentId == id).Select(r => r.Id).ToList())
            {
                RemoveCharacteristic(childId);
            }
        }
        
        public void UpdateCharacteristicAssociations(Guid id, IEnumerable<Documents.InspectionPlanningRecordAssociation> associations, ICameraSettings cameraSettings)
        {
            var rec = GetRecordById(id);
            rec.Associations = associations;
            rec.CapturedCameraSettings = cameraSettings;
        }
        
        public void UpdateCharacteristicDetails(Guid id, Documents.InspectionPlanningDetails details)
        {
            var rec = GetRecordById(id);
            rec.Details = details;
        }

        /// <summary>
        /// The lightweight counter of every record always increases by one; the heavyweight counter
        /// increases only when includeHeavyUpdates is true.
        /// </summary>
        public void IncrementAllRecordsUpdateCounter(bool includeHeavyUpdates)
        {
            foreach (var r in records)
            {
                r.LightweightUpdateCounter++;
                if (includeHeavyUpdates)
                {
                    r.HeavyweightUpdateCounter++;
                }
            }
        }

        public void UpdateCharacteristicBalloonLocation(IBalloon balloon)
        {
            // The balloon's Id is used as the record id, and its position is copied into a new
            // vector on that record.
            var rec = GetRecordById(balloon.Id);
            rec.UserSpecifiedPosition = new Utility.Math.Vector3d(balloon.Position);
        }

        /// <summary>
        /// This action reports no attribute usages, so the list is always empty.
        /// </summary>
        public override IEnumerable<AttributeUsage> GetAttributeUsages()
        {
            return new List<AttributeUsage>().AsReadOnly();
        }

        public override ICommandArgs Clone()
        {
            // The copy gets its own records list, so adding, removing or reordering records on one
            // instance does not affect the other.
            InspectionPlanningCmdArgs clonedArgs = (InspectionPlanningCmdArgs)MemberwiseClone();
            clonedArgs.records = new List<Documents.InspectionPlanningRecord>(records);
            return clonedArgs;
        }

        /// <summary>
        /// Records read here are appended to whatever the list already holds, in file order. An
        /// empty UserDefinedRecords element has no end tag, so the reader simply moves past it
        /// instead of calling ReadEndElement.
        /// </summary>
        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            reader.ReadToDescendant("InspectionPlan");
            //************************************
            // User defined records 
            //************************************
            reader.ReadToDescendant("UserDefinedRecords");
            
            if (!reader.IsEmptyElement)
            {
                if (reader.ReadToDescendant("Record"))
                {
                    do
                    {
                        // Id and ParentId attributes are required; Guid.Parse throws when either
                        // is missing or malformed.
                        var id = Guid.Parse(reader.GetAttribute("Id"));
                        var parentId = Guid.Parse(reader.GetAttribute("ParentId"));
                        var record = Documents.InspectionPlanningRecord.ReadXml(id, parentId, reader, fingerprintCatalog);
                        records.Add(record);
                        // The record reads its own content, then this call closes its Record
                        // element so the loop can look for the next sibling.
                        reader.ReadEndElement();
                    }
                    while (reader.IsStartElement("Record") || (reader.NodeType != XmlNodeType.EndElement && reader.ReadToNextSibling("Record")));
                }
                // Closes UserDefinedRecords after the last record.
                reader.ReadEndElement();
            }
            else
            {
                reader.Read();
            }

            // close InspectionPlan
            reader.ReadEndElement();
        }

        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteStartElement("InspectionPlan");
            //************************************
            // User defined records 
            //************************************
            writer.WriteStartElement("UserDefinedRecords");
            
            // Records are written in list order, so the plan order survives a round trip through
            // OnReadXml.
            foreach (var record in records)
            {
                writer.WriteStartElement("Record");
                writer.WriteAttributeString("Id", record.Id.ToString());
                writer.WriteAttributeString("ParentId", record.ParentId.ToString());
                record.WriteXml(writer, fingerprintCatalog);
                writer.WriteEndElement();
            }

            // End Records
            writer.WriteEndElement();
            
            // End InspectionPlan
            writer.WriteEndElement();
        }

        /// <summary>
        /// Any other InspectionPlanningCmdArgs matches, whatever records it holds.
        /// </summary>
        public override bool Matches(ICommandArgs arg)
        {
            var args = arg as InspectionPlanningCmdArgs;
            return args != null;
        }

        /// <summary>
        /// Fingerprint Migration: Version >= 4.6.2
        /// </summary>
        public void AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
            // Each record completes its own fingerprint data against the given product.
            foreach (var rec in records)
            {
                rec.AddMissingFingerprintInformation(cadProduct);
            }
        }

        /// <summary>
        /// Fingerprint Migration: Version >= 4.6.2
        /// </summary>
        public void FixFingerprintEntityIds(ICadProduct cadProduct)
        {
            // Each record corrects its own fingerprint entity ids against the given product.
            foreach (var rec in records)
            {
                rec.FixFingerprintEntityIds(cadProduct);
            }
        }
    }
}
