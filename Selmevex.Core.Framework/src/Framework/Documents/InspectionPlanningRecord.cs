using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// One characteristic of the user-defined inspection plan as stored in the recipe: what it is
    /// associated with, its details, where its balloon goes and the camera captured with it. The
    /// update counters tell the evaluation which parts of the characteristic changed since it was
    /// last evaluated.
    /// </summary>
    public class InspectionPlanningRecord
    {
        public InspectionPlanningRecord(
            Guid id,
            Guid parentId,
            IEnumerable<InspectionPlanningRecordAssociation> associations,
            InspectionPlanningDetails details,
            Vector3d userSpecifiedPosition,
            ICameraSettings capturedCameraSettings)
        {
            Id = id;
            ParentId = parentId;
            Associations = associations;
            Details = details;
            UserSpecifiedPosition = userSpecifiedPosition;
            CapturedCameraSettings = capturedCameraSettings;
        }

        public Guid Id { get; }

        /// <summary>
        /// Gets the id of the parent characteristic, or Guid.Empty for a top-level one.
        /// </summary>
        public Guid ParentId { get; }

        private IEnumerable<InspectionPlanningRecordAssociation> associations;
        private InspectionPlanningDetails details;

        /// <summary>
        /// Setting them raises the heavyweight counter, so the next evaluation resolves them again.
        /// They are kept as a list: callers hand in queries over the live selection.
        /// </summary>
        public IEnumerable<InspectionPlanningRecordAssociation> Associations
        {
            get { return associations; }
            set
            {
                associations = value?.ToList();
                HeavyweightUpdateCounter++;
            }
        }

        /// <summary>
        /// Setting them raises the lightweight counter, so the next evaluation takes them over.
        /// </summary>
        public InspectionPlanningDetails Details
        {
            get { return details; }
            set
            {
                details = value;
                LightweightUpdateCounter++;
            }
        }

        /// <summary>
        /// Gets or sets the balloon position the user chose, or null to place it automatically.
        /// </summary>
        public Vector3d UserSpecifiedPosition { get; set; }

        public ICameraSettings CapturedCameraSettings { get; set; }

        /// <summary>
        /// Gets or sets the counter raised by changes that only need the balloon rebuilt.
        /// </summary>
        public int LightweightUpdateCounter { get; set; }

        /// <summary>
        /// Gets or sets the counter raised by changes that need the associations and image
        /// evaluated again.
        /// </summary>
        public int HeavyweightUpdateCounter { get; set; }

        /// <summary>
        /// Re-points the association fingerprints at the entity ids of the given product.
        /// </summary>
        public void FixFingerprintEntityIds(ICadProduct cadProduct)
        {
            foreach (var association in Associations ?? Enumerable.Empty<InspectionPlanningRecordAssociation>())
            {
                (association.Fingerprint as EntityFingerprint)?.FixEntityId(cadProduct);
            }
        }

        /// <summary>
        /// Fills in association fingerprint details that older recipes did not store.
        /// </summary>
        public void AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
            foreach (var association in Associations ?? Enumerable.Empty<InspectionPlanningRecordAssociation>())
            {
                (association.Fingerprint as EntityFingerprint)?.AddMissingFingerprintInformation(cadProduct);
            }
        }

        /// <summary>
        /// Writes the content of the record into the element the caller has opened.
        /// </summary>
        public void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteStartElement("Counters");
            writer.WriteAttributeString("Lightweight", LightweightUpdateCounter.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Heavyweight", HeavyweightUpdateCounter.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            // Absent values get no attribute, so they read back as null.
            writer.WriteStartElement("Details");
            if (Details != null)
            {
                WriteOptionalAttribute(writer, "Type", Details.Type);
                WriteOptionalAttribute(writer, "InspectionClass", Details.InspectionClass);
                WriteOptionalAttribute(writer, "NominalValue", Details.NominalValue);
                WriteOptionalAttribute(writer, "UpperSpecificationLimit", Details.UpperSpecificationLimit);
                WriteOptionalAttribute(writer, "LowerSpecificationLimit", Details.LowerSpecificationLimit);
                WriteOptionalAttribute(writer, "UpperAllowance", Details.UpperAllowance);
                WriteOptionalAttribute(writer, "LowerAllowance", Details.LowerAllowance);
                WriteOptionalAttribute(writer, "UnitDescription", Details.UnitDescription);
                writer.WriteAttributeString("IsKeyCharacteristic", XmlConvert.ToString(Details.IsKeyCharacteristic));
                WriteOptionalAttribute(writer, "SpecialNote", Details.SpecialNote);
                WriteOptionalAttribute(writer, "RequirementText", Details.RequirementText);
            }
            writer.WriteEndElement();

            writer.WriteStartElement("Associations");
            foreach (var association in Associations ?? Enumerable.Empty<InspectionPlanningRecordAssociation>())
            {
                writer.WriteStartElement("A");
                writer.WriteAttributeString("FP", fingerprintCatalog.AddToOrUpdateCatalog(association.Fingerprint));
                writer.WriteAttributeString("Index", association.EntityFragmentIndex.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            if (UserSpecifiedPosition != null)
            {
                writer.WriteStartElement("Position");
                writer.WriteAttributeString("X", XmlConvert.ToString(UserSpecifiedPosition.X));
                writer.WriteAttributeString("Y", XmlConvert.ToString(UserSpecifiedPosition.Y));
                writer.WriteAttributeString("Z", XmlConvert.ToString(UserSpecifiedPosition.Z));
                writer.WriteEndElement();
            }

            if (CapturedCameraSettings != null)
            {
                // The camera writes itself as attributes of the element that is open.
                var cameraSettings = CapturedCameraSettings as CameraSettings;
                if (cameraSettings == null)
                {
                    cameraSettings = new CameraSettings();
                    cameraSettings.CopySettingsFrom(CapturedCameraSettings);
                }
                writer.WriteStartElement("Camera");
                cameraSettings.WriteXml(writer);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads a record written by <see cref="WriteXml"/>. The reader starts on the record's
        /// element and is left on its end tag.
        /// </summary>
        public static InspectionPlanningRecord ReadXml(Guid id, Guid parentId, XmlReader reader, IFingerprintCatalog fingerprintCatalog)
        {
            var associations = new List<InspectionPlanningRecordAssociation>();
            InspectionPlanningDetails details = null;
            Vector3d position = null;
            ICameraSettings cameraSettings = null;
            int lightweight = 0;
            int heavyweight = 0;

            if (reader.IsEmptyElement)
            {
                return new InspectionPlanningRecord(id, parentId, associations, details, position, cameraSettings);
            }

            int recordDepth = reader.Depth;
            reader.Read();
            while (!(reader.NodeType == XmlNodeType.EndElement && reader.Depth == recordDepth) && !reader.EOF)
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    continue;
                }

                switch (reader.Name)
                {
                    case "Counters":
                        lightweight = ReadIntAttribute(reader, "Lightweight");
                        heavyweight = ReadIntAttribute(reader, "Heavyweight");
                        break;
                    case "Details":
                        string isKey = reader.GetAttribute("IsKeyCharacteristic");
                        details = new InspectionPlanningDetails(
                            reader.GetAttribute("Type"),
                            reader.GetAttribute("InspectionClass"),
                            reader.GetAttribute("NominalValue"),
                            reader.GetAttribute("UpperSpecificationLimit"),
                            reader.GetAttribute("LowerSpecificationLimit"),
                            reader.GetAttribute("UpperAllowance"),
                            reader.GetAttribute("LowerAllowance"),
                            reader.GetAttribute("UnitDescription"),
                            isKey != null && XmlConvert.ToBoolean(isKey),
                            reader.GetAttribute("SpecialNote"),
                            reader.GetAttribute("RequirementText"));
                        break;
                    case "A":
                        var fingerprint = fingerprintCatalog.GetFingerprint(reader.GetAttribute("FP"));
                        associations.Add(new InspectionPlanningRecordAssociation(fingerprint, ReadIntAttribute(reader, "Index")));
                        break;
                    case "Position":
                        position = new Vector3d(
                            XmlConvert.ToDouble(reader.GetAttribute("X")),
                            XmlConvert.ToDouble(reader.GetAttribute("Y")),
                            XmlConvert.ToDouble(reader.GetAttribute("Z")));
                        break;
                    case "Camera":
                        var camera = new CameraSettings();
                        camera.ReadXml(reader);
                        cameraSettings = camera;
                        break;
                }

                // Associations holds its A elements, so it is entered; every other element is
                // passed over whole.
                reader.MoveToElement();
                if (reader.Name == "Associations" && !reader.IsEmptyElement)
                {
                    reader.Read();
                }
                else
                {
                    reader.Skip();
                }
            }

            return new InspectionPlanningRecord(id, parentId, associations, details, position, cameraSettings)
            {
                LightweightUpdateCounter = lightweight,
                HeavyweightUpdateCounter = heavyweight
            };
        }

        private static void WriteOptionalAttribute(XmlWriter writer, string name, string value)
        {
            if (value != null)
            {
                writer.WriteAttributeString(name, value);
            }
        }

        private static int ReadIntAttribute(XmlReader reader, string name)
        {
            string text = reader.GetAttribute(name);
            return text == null ? 0 : int.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
