using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Holds the orientation of the GD&T object.  In CATIA annotations, this is the normal direction
    /// of the annotation, and the "up" direction... the direction towards the top of the
    /// annotation
    /// </summary>
    [Serializable]
    public class GdtOrientation : IGdtOrientation
    {
        /// <summary>
        /// performs a deepcopy of this instance of GdtOrientation
        /// </summary>
        /// <returns></returns>
        public IGdtOrientation DeepCopy()
        {
            // The constructor copies both vectors again, so this yields vectors independent of
            // this instance without any extra copying here.
            return new GdtOrientation(new Vector3d(PlaneNormal), new Vector3d(PlaneUpDirection));
        }
        
        /// <summary>
        /// Constructs a new instance of GdtOrientation
        /// </summary>
        /// <param name="planeNormal"></param>
        /// <param name="planeUpDirection"></param>
        public GdtOrientation(Vector3d planeNormal, Vector3d planeUpDirection)
        {
            // Both vectors are copied so that later changes to the caller's vectors do not alter
            // this orientation, and changes made here do not reach the caller.
            PlaneNormal = new Vector3d(planeNormal);
            PlaneUpDirection = new Vector3d(planeUpDirection);
        }

        /// <summary>
        /// The plane normal
        /// </summary>
        public Vector3d PlaneNormal
        {
            get; set;
        }

        /// <summary>
        /// The plane up direction
        /// </summary>
        public Vector3d PlaneUpDirection
        {
            get; set;
        }
    }
    
    /// <summary>
    /// Represents an individual GD&T, such as a datum feature symbol or
    /// a flatness symbol 
    /// </summary>
    [Serializable]
    public class CadDocGdtAnnotation : CadDocDisplayableChild, ICadGdtAnnotation
    {
        #region Private Members
        private GdtType gdtType;
        /// <summary>
        /// Starts empty so a new annotation reports a count of zero and can be written before any
        /// association is added.
        /// </summary>
        private CoreEntityIdCollection gdtAssociations = new CoreEntityIdCollection();
        #endregion
        /// <summary>
        /// Constructs a new instance of CadDocGdtAnnotation
        /// </summary>
        /// <param name="gdtSourceId"> </param>
        /// <param name="gdtType">  </param>
        /// <param name="ownerComponent"> </param>
        public CadDocGdtAnnotation(string gdtSourceId, GdtType gdtType, ICadDagComponent ownerComponent)
            :
            base(ownerComponent)
        {
            SourceCadId = gdtSourceId;
            this.gdtType = gdtType;
            // These two defaults are the values WriteXml leaves out ("dimType" and "lengthUnit"),
            // so an instance that was never set round-trips to the same state.
            this.DimensionType = DimensionType.DIM_UNKNOWN;
            LengthUnit = ELengthUnit.eUndefined;
        }

        /// <summary>
        /// returns true if the annotation is a 3D annotation.
        /// </summary>
        public bool IsAnnotation3D
        {
            get { return this.GdtType == GdtType.GDT_3D; }
        }

        /// <summary>
        /// Returns true if the annotation is clippable
        /// </summary>
        public bool IsClippable
        {
            // Only the three markup kinds count as clippable; every other GdtType, including
            // balloons and 3D annotations, returns false.
            get { return gdtType == GdtType.GDT_MARKUP || gdtType == GdtType.GDT_MARKUP_TEXT || gdtType == GdtType.GDT_MARKUP_LEADER; }
        }

        /// <inheritdoc />
        public IGdtOrientation Orientation { get; set;}

        /// <summary>
        /// Returns true if the annotation represents a balloon
        /// </summary>
        public bool IsBalloon
        {
            get { return this.GdtType == GdtType.GDT_BALLOON || this.GdtType == GdtType.GDT_AUXILIARY_BALLOON; }
         }

        /// <summary>
        /// The value of the height of the text in meters
        /// </summary>
        public double TextHeightInMeters { get; set; }

        /// <summary>
        /// A string representation of the nominal value, examples are
        /// 100.00, or 1/2
        /// </summary>
        public string NominalValue { get; set; }

        /// <summary>
        /// A string representation of the upper tolerance, 
        /// examples are .05, or 1/2
        /// </summary>
        public string UpperTolerance { get; set; }

        /// <summary>
        /// A string representation of the lower tolerance, 
        /// examples are .05, or 1/2
        /// </summary>
        public string LowerTolerance { get; set; }

        /// <summary>
        /// The number of lines for MBD text fields.
        /// </summary>
        public int NumberOfLines { get; set; }
        
        /// <summary>
        /// Length unit value on the gdt
        /// </summary>
        public ELengthUnit LengthUnit { get; set; }

        /// <summary>
        /// The position (XYZ) of the text annotation.  This is the center point of the BBOX on the text.
        /// </summary>
        public Vector3d QipTextLocation { get; set; }

        /// <summary>
        /// The tip of the arrow at the first point
        /// </summary>
        public Vector3d QipArrow1Location { get; set; }

        /// <summary>
        /// The tip of the arrow at the second point
        /// </summary>
        public Vector3d QipArrow2Location { get; set; }

        /// <summary>
        /// The first witness line argument.  If null, then this gdt does not have a witness line.
        /// </summary>
        public Vector3d QipWitness1Location { get; set; }

        /// <summary>
        /// The second witness line location
        /// </summary>
        public Vector3d QipWitness2Location { get; set; }

        /// <summary>
        /// The location of the first extension line end
        /// </summary>
        public Vector3d QipZExtLineEnd1 { get; set; }

        /// <summary>
        /// The location of the second extension line end.
        /// </summary>
        public Vector3d QipZExtLineEnd2 { get; set; }

        /// <summary>
        /// The normal direction of the Dimension
        /// </summary>
        public Vector3d QipDimensionNormal { get; set; }

        /// <summary>
        /// The texture envelope rectangles associated with the GD&T.  This list will be empty
        /// if there are no enveloped text entities for this GD&T.
        /// </summary>
        public List<Vector3d[]> QipEnvelope { get; set; }

        /// <summary>
        /// The names of the texture envelopes associated with the GD&T.  This list will be empty
        /// if there are no enveloped text entities for this GD&T.
        /// </summary>
        public List<string> QipEnvelopeName { get; set; }

        /// <summary>
        /// The dimension type of the linear dimension
        /// </summary>
        public DimensionType DimensionType { get; set; }

        /// <summary>
        /// The location of the surface finiish symbol as an XYZ position.
        /// </summary>
        public Vector3d QipSurfaceFinishLocation { get; set; }

        /// <summary>
        /// The leader positions associated with the finish texture symbol.
        /// </summary>
        public List<Vector3d> QipSurfaceFinishLeaders { get; set; }

        /// <summary>
        /// The group this GD&T belongs to (Guid.Empty indicates this 
        /// GD&T is not assigned to any group).
        /// </summary>
        public Guid GroupID { get; set; }

        /// <summary>
        /// Makes a deep copy of this instance
        /// </summary>
        /// <param name="newOwner"></param>
        public ICadGdtAnnotation DeepCopy(ICadDagComponent newOwner)
        {
            // MemberwiseClone is shallow: the Qip vectors, the QipEnvelope and
            // QipSurfaceFinishLeaders lists and the name list stay shared with the original until
            // they are replaced. Only the members reassigned below are given their own copies.
            CadDocGdtAnnotation copy = (CadDocGdtAnnotation)MemberwiseClone();
            // The owner is set before BranchFromOriginal and the id change, so that later steps
            // see the new owner and not the source one.
            copy.OwnerComponent = newOwner;
            copy.BranchFromOriginal();
            // The "NoUpdate" variant is used because the copy is not yet fully built, with its new
            // id and associations, when the document is set.
            copy.SetOwnerCadDocNoUpdate(newOwner.OwnerCadDoc); //The owner is currently a DAG component and not an occurrence.  This will need to change if tooling ever has a reason to query for parents.

            // we have to construct a new ID because we have potentially moved this CAD across documents,
            // (import, workcells) and we need to guarantee the ID is unique
            copy.MakeNewId();
            copy.VisualRepresentation = VisualRepresentation.DeepCopy();

            // The associations are rebased from the old owner's id to the new owner's id, so
            // references that pointed into the source component now point into the target
            // component.
            copy.gdtAssociations = this.gdtAssociations.DeepCopy(OwnerComponentId, newOwner.Id);

            // Orientation is optional. A null orientation stays null on the copy instead of being
            // shared.
            if (Orientation != null)
                copy.Orientation = Orientation.DeepCopy();
            return copy;
        }

        /// <summary>
        /// Makes a deep copy of this instance, but creates a new source ID.
        /// </summary>
        /// <param name="newSourceId"></param>
        public ICadGdtAnnotation DeepCopy(String newSourceId)
        {
            // Copies into the same owner, so the copy still gets a fresh Id from MakeNewId. Only
            // SourceCadId differs from the one-argument overload.
            CadDocGdtAnnotation copy = (CadDocGdtAnnotation)(DeepCopy(OwnerComponent));
            copy.SourceCadId = newSourceId;
            return copy;
        }

        /// <summary>
        /// Adds a GD&T association to this instance of a GD&T
        /// </summary>
        /// <param name="coreId"></param>
        public void AddGdtAssociation(CoreEntityId coreId)
        {
            gdtAssociations.Add(coreId);
        }

        /// <summary>
        /// Removes a GD&T association to this instance of a GD&T
        /// </summary>
        /// <param name="coreId"></param>
        public void RemoveGdtAssociation(CoreEntityId coreId)
        {
            gdtAssociations.Remove(coreId);
        }

        /// <summary>
        /// Removes all GD&T associations associated with this instance.
        /// </summary>
        public void ClearGdtAssociations()
        {
            gdtAssociations.Clear();
        }

        /// <summary>
        /// Returns the number of GD&T associations associated with this instance
        /// of GD&T
        /// </summary>
        public int GdtAssociationCount
        {
            get { return gdtAssociations.Count; }
        }

        /// <summary>
        /// Enumerates all GD&T associations
        /// </summary>
        public IEnumerable<CoreEntityId> GdtAssociations 
        {
            get { return gdtAssociations; }
        }

        /// <summary>
        /// returns the dynamic object type for this instance of CadDocGdtAnnotation.
        /// </summary>
        public override IDynamicObjectType ObjectType
        {
            get { return StandardDynamicObjectTypes.GdtType; }
        }

        /// <summary>
        /// Returns the type of the GD&T (EntityType::Gdt)
        /// </summary>
        public override EntityType TypeOfEntity
        {
            get { return EntityType.Gdt; }
        }

        /// <summary>
        /// Returns the GD&T entity type.
        /// </summary>
        public GdtType GdtType
        {
            get { return gdtType; }
            set { gdtType = value; }
        }

        /// <summary>
        /// The ID read from the source cad, this can contain strings, text, numbers
        /// and other random alpha numeric data.  Only guaranteed to be unique vs. other
        /// GD&T annotations on the same part.
        /// </summary>
        public string SourceCadId { get; private set; }
        #region Serialization

        /// <summary>
        /// Writes the current instance to the XML writer
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="fingerprintCatalog">The catalog used to contain the fingerprint information of all CAD docs that are to be
        /// serialized.</param>
        /// <param name="idToIndexMap">A map that can be filled that maps DynamicAttributeId entries to the indices that the are
        /// assigned.  This must not be null or it will cause a NullReferenceException.</param>
        public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            // During a fingerprint-only pass nothing at all is written for an annotation, not even
            // an empty element.
            if (fingerprintCatalog.IsFingerprintOnlyPass)
                return;

            writer.WriteStartElement("PmiAnnotation");

            if (SourceCadId != null)
                writer.WriteAttributeString("gdtId", SourceCadId);
            // -1 is the "no action" marker. When the attribute is absent, ReadXml leaves the field
            // unchanged.
            if (actionId != -1)
                writer.WriteAttributeString("actionId", ActionId.ToString(CultureInfo.InvariantCulture));
            // "name" and "publishedName" are always written because ReadXml throws when either one
            // is missing.
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("publishedName", PublishedName);
            if (OriginalPublishedName != null)
            {
                writer.WriteAttributeString("originalPublishedName", OriginalPublishedName);
            }
            writer.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("isNew", IsNew.ToString(CultureInfo.InvariantCulture));
            // The enum is stored by its integer value, so renumbering GdtType members would change
            // the meaning of existing files.
            writer.WriteAttributeString("type", ((int)GdtType).ToString(CultureInfo.InvariantCulture));
            if (DimensionType != DimensionType.DIM_UNKNOWN)
                writer.WriteAttributeString("dimType", ((int)DimensionType).ToString(CultureInfo.InvariantCulture));
            if (LengthUnit != ELengthUnit.eUndefined)
                writer.WriteAttributeString("lengthUnit", ((int)LengthUnit).ToString(CultureInfo.InvariantCulture));
            // "isDeleted" is required on read, so it must always be written.
            writer.WriteAttributeString("isDeleted", IsDeleted.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("textHeight", TextHeightInMeters.ToString(CultureInfo.InvariantCulture));
            if (NominalValue != null)
                writer.WriteAttributeString("nominalValue", NominalValue);
            if (UpperTolerance != null)
                writer.WriteAttributeString("upperTolerance", UpperTolerance);
            if (LowerTolerance != null)
                writer.WriteAttributeString("lowerTolerance", LowerTolerance);
            writer.WriteAttributeString("numberOfLines", NumberOfLines.ToString(CultureInfo.InvariantCulture));
            // Each vector is written through Vector3d.ToString. ReadXml parses it as a
            // whitespace-separated list of doubles and uses the first three numbers, so that
            // format must stay space-separated and culture-neutral.
            if (QipTextLocation != null)
            {
                writer.WriteStartAttribute("qipTextLocation");
                writer.WriteString(QipTextLocation.ToString());
                writer.WriteEndAttribute();
            }
            if (QipArrow1Location != null)
            {
                writer.WriteStartAttribute("qipArrow1Location");
                writer.WriteString(QipArrow1Location.ToString());
                writer.WriteEndAttribute();
            }
            if (QipArrow2Location != null)
            {
                writer.WriteStartAttribute("qipArrow2Location");
                writer.WriteString(QipArrow2Location.ToString());
                writer.WriteEndAttribute();
            }
            if (QipWitness1Location != null)
            {
                writer.WriteStartAttribute("qipWitness1Location");
                writer.WriteString(QipWitness1Location.ToString());
                writer.WriteEndAttribute();
            }
            if (QipWitness2Location != null)
            {
                writer.WriteStartAttribute("qipWitness2Location");
                writer.WriteString(QipWitness2Location.ToString());
                writer.WriteEndAttribute();
            }
            if (QipZExtLineEnd1 != null)
            {
                writer.WriteStartAttribute("qipZExtLineEnd1");
                writer.WriteString(QipZExtLineEnd1.ToString());
                writer.WriteEndAttribute();
            }
            if (QipZExtLineEnd2 != null)
            {
                writer.WriteStartAttribute("qipZExtLineEnd2");
                writer.WriteString(QipZExtLineEnd2.ToString());
                writer.WriteEndAttribute();
            }
            if (QipDimensionNormal != null)
            {
                writer.WriteStartAttribute("qipDimensionNormal");
                writer.WriteString(QipDimensionNormal.ToString());
                writer.WriteEndAttribute();
            }
            // An empty or null envelope list writes neither attribute. The count is written first
            // because ReadXml needs it to slice the flat number list.
            if (QipEnvelope != null && QipEnvelope.Count > 0)
            {
                writer.WriteStartAttribute("qipEnvelopeNum");
                writer.WriteString(QipEnvelope.Count.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndAttribute();
                // The data is a flat list of 12 numbers per envelope: 4 corner vectors of 3
                // coordinates each. For example, 2 envelopes give 24 numbers, and envelope 1,
                // corner 2 starts at index 1*12 + 2*3 = 18. Every array must hold exactly four
                // vectors to match what ReadXml expects.
                string envelopes = "";
                foreach (var rect in QipEnvelope)
                    foreach (var v in rect)
                        envelopes += v + " ";
                envelopes = envelopes.Trim(); // Get rid of unwanted spaces

                writer.WriteStartAttribute("qipEnvelopeData"); //XML does not allow us to have an attribute of type array, so we save and array as a string with number of items equal to qipEnvelopeNum * 4 * 3
                writer.WriteString(envelopes);
                writer.WriteEndAttribute();
            }
            if (QipSurfaceFinishLocation != null)
            {
                writer.WriteStartAttribute("qipSurfaceFinishLocation");
                writer.WriteString(QipSurfaceFinishLocation.ToString());
                writer.WriteEndAttribute();
            }
            // Unlike the envelopes, an empty leader list is still written, with a count of 0 and
            // empty data. ReadXml then leaves QipSurfaceFinishLeaders untouched.
            if (QipSurfaceFinishLeaders != null)
            {
                writer.WriteStartAttribute("qipSurfaceFinishLeaderNum");
                writer.WriteString(QipSurfaceFinishLeaders.Count.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndAttribute();
                // Holds 3 numbers per leader. For example, 3 leaders give 9 numbers, and leader i
                // begins at index i*3.
                string surfaceLeaders = "";
                foreach (var v in QipSurfaceFinishLeaders)
                    surfaceLeaders += v + " ";
                surfaceLeaders = surfaceLeaders.Trim();

                writer.WriteStartAttribute("qipLeaderData"); //Save array as a string with number of items equal to qipSurfaceFinishLeaderNum * 3
                writer.WriteString(surfaceLeaders);
                writer.WriteEndAttribute();
            }

            // Guid.Empty means "no group", so it is omitted. On read, a missing groupId leaves
            // GroupID at whatever value it already had.
            if (GroupID != Guid.Empty)
            {
                writer.WriteStartAttribute("groupId");
                writer.WriteString(GroupID.ToString());
                writer.WriteEndAttribute();
            }

            if (Orientation != null)
            {
                writer.WriteStartAttribute("orientation");
                // Six numbers: the normal first, then the up direction. ReadXml takes indices 0–2
                // as the normal and 3–5 as the up direction.
                string str = Orientation.PlaneNormal + " " + Orientation.PlaneUpDirection;
                writer.WriteString(str);
                writer.WriteEndAttribute();
            }

            // The child sections must keep this order: visual representation, GdtAssociations,
            // offline attribute values, original attribute values. ReadXml consumes them in the
            // same sequence.
            VisualRepresentation.WriteXml(writer);


            writer.WriteStartElement("GdtAssociations");
            // The "v" attribute marks the current association format. ReadXml falls back to the
            // older per-child "CoreId" layout when it is absent.
            writer.WriteAttributeString("v", "1");
            gdtAssociations.WriteXml(writer);
            writer.WriteEndElement();

            WriteOfflineAttributeValues(writer, idToIndexMap);

            WriteOriginalAttributeValues(writer, idToIndexMap);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads into the current instance from the cadDocumentReader
        /// </summary>
        /// <param name="reader"> The reader that is going to read from the stream output by the writeXml</param>
        /// <param name="documentVersion"></param>
        /// <param name="fingerprintCatalog"></param>
        /// <param name="attributeIds"></param>
        /// <returns> </returns>
        public override void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // Attributes are read by name, so their order in the element does not matter. Missing
            // optional attributes leave the current values unchanged, except textHeight, which
            // resets to 0.
            SourceCadId = reader.GetAttribute("gdtId");
            string actionID = reader.GetAttribute("actionId");
            if (actionID != null)
                actionId = Int32.Parse(actionID, CultureInfo.InvariantCulture);            
            Name = reader.GetAttribute("name");
            
            // name, publishedName, type and isDeleted are mandatory. A missing one aborts the
            // whole read with a CoreException.
            if (Name == null)
                throw new CoreException("name attribute not found!");

            PublishedName = reader.GetAttribute("publishedName");
            if (PublishedName == null)
                throw new CoreException("publishedName attribute not found!");
            OriginalPublishedName = reader.GetAttribute("originalPublishedName");

            if (reader.MoveToAttribute("id"))
            {
                // ChangeId is used instead of a plain assignment so the id read from the file
                // replaces the one assigned at construction.
                ChangeId(reader.ReadContentAsInt());
            }
            string isNew = reader.GetAttribute("isNew");
            if (isNew != null)
                IsNew = Boolean.Parse(isNew);
            string rawType = reader.GetAttribute("type");

            if (rawType == null)
                throw new CoreException("type attribute not found!");
            // The number is converted through GdtTypeHelpers rather than by a cast, so the numeric
            // form matches what WriteXml produced from (int)GdtType.
            gdtType = GdtTypeHelpers.ConvertFromNumber(rawType);


            string rawDimType = reader.GetAttribute("dimType");
            if (rawDimType != null)
                DimensionType = (DimensionType)Int32.Parse(rawDimType, CultureInfo.InvariantCulture);

            string rawLenUnit = reader.GetAttribute("lengthUnit");
            if (rawLenUnit != null)
                LengthUnit = (ELengthUnit)Int32.Parse(rawLenUnit, CultureInfo.InvariantCulture);


            string isDeleted = reader.GetAttribute("isDeleted");
            if (isDeleted == null)
                throw new CoreException("isDeleted attribute not found!");
            IsDeleted = Boolean.Parse(isDeleted);

            string textHeight = reader.GetAttribute("textHeight");
            if (textHeight == null)
                TextHeightInMeters = 0.0;
            else TextHeightInMeters = Double.Parse(textHeight, CultureInfo.InvariantCulture);
            NominalValue = reader.GetAttribute("nominalValue");
            LowerTolerance = reader.GetAttribute("lowerTolerance");
            UpperTolerance = reader.GetAttribute("upperTolerance");
            string text = reader.GetAttribute("numberOfLines");
            if (text != null)
                NumberOfLines = Int32.Parse(text);
            if (reader.MoveToAttribute("qipTextLocation"))
            {
                // Each location needs at least three numbers. Fewer numbers cause an
                // IndexOutOfRangeException; any numbers beyond the third are ignored.
                double[] loc = (double[])reader.ReadContentAs(typeof(double[]), null);
                QipTextLocation = new Vector3d(loc[0], loc[1], loc[2]);
            }
            if (reader.MoveToAttribute("qipArrow1Location"))
            {
                double[] loc = (double[])reader.ReadContentAs(typeof(double[]), null);
                QipArrow1Location = new Vector3d(loc[0], loc[1], loc[2]);
            }
            if (reader.MoveToAttribute("qipArrow2Location"))
            {
                double[] loc = (double[])reader.ReadContentAs(typeof(double[]), null);
                QipArrow2Location = new Vector3d(loc[0], loc[1], loc[2]);
            }
            if (reader.MoveToAttribute("qipWitness1Location"))
            {
                double[] loc = (double[])reader.ReadContentAs(typeof(double[]), null);
                QipWitness1Location = new Vector3d(loc[0], loc[1], loc[2]);
            }
            if (reader.MoveToAttribute("qipWitness2Location"))
            {
                double[] loc = (double[])reader.ReadContentAs(typeof(double[]), null);
                QipWitness2Location = new Vector3d(loc[0], loc[1], loc[2]);
            }
            if (reader.MoveToAttribute("qipZExtLineEnd1"))
            {
                double[] loc = (double[])reader.ReadContentAs(typeof(double[]), null);
                QipZExtLineEnd1 = new Vector3d(loc[0], loc[1], loc[2]);
            }
            if (reader.MoveToAttribute("qipZExtLineEnd2"))
            {
                double[] loc = (double[])reader.ReadContentAs(typeof(double[]), null);
                QipZExtLineEnd2 = new Vector3d(loc[0], loc[1], loc[2]);
            }
            if (reader.MoveToAttribute("qipDimensionNormal"))
            {
                double[] loc = (double[])reader.ReadContentAs(typeof(double[]), null);
                QipDimensionNormal = new Vector3d(loc[0], loc[1], loc[2]);
            }
            if (reader.MoveToAttribute("qipEnvelopeNum"))
            {
                int num = reader.ReadContentAsInt();
                // Envelopes are rebuilt only when the count is positive and the data attribute
                // exists. The data must contain at least count*12 numbers.
                if (num > 0 && reader.MoveToAttribute("qipEnvelopeData"))
                {
                    double[] loc = (double[])reader.ReadContentAs(typeof(double[]), null);
                    QipEnvelope = new List<Vector3d[]>();
                    for (int i = 0; i < num; i++)
                    {
                        Vector3d[] rect = new Vector3d[4];
                        for (int j = 0; j < 4; j++)
                        {
                            rect[j] = new Vector3d();
                            // Index = envelope*12 + corner*3 + axis, which is the inverse of the
                            // flattening in WriteXml.
                            rect[j].X = loc[i * 4 * 3 + j * 3];
                            rect[j].Y = loc[i * 4 * 3 + j * 3 + 1];
                            rect[j].Z = loc[i * 4 * 3 + j * 3 + 2];
                        }
                        QipEnvelope.Add(rect);
                    }
                }
            }
            if (reader.MoveToAttribute("qipSurfaceFinishLocation"))
            {
                double[] loc = (double[])reader.ReadContentAs(typeof(double[]), null);
                QipSurfaceFinishLocation = new Vector3d(loc[0], loc[1], loc[2]);
            }
            if (reader.MoveToAttribute("qipSurfaceFinishLeaderNum"))
            {
                int num = reader.ReadContentAsInt();
                if (num > 0 && reader.MoveToAttribute("qipLeaderData"))
                {
                    // The data must contain at least count*3 numbers. A count of 0 leaves the list
                    // as it was.
                    double[] loc = (double[])reader.ReadContentAs(typeof(double[]), null);
                    QipSurfaceFinishLeaders = new List<Vector3d>();
                    for (int i = 0; i < num; i++)
                    {
                        QipSurfaceFinishLeaders.Add(new Vector3d(loc[i * 3], loc[i * 3 + 1], loc[i * 3 + 2]));
                    }
                }
            }

            if (reader.MoveToAttribute("groupId"))
            {
                GroupID = new Guid(reader.ReadContentAsString());
            }

            if (reader.MoveToAttribute("orientation"))
            {
                // Needs at least six numbers. A new GdtOrientation is always built, replacing any
                // existing one.
                double[] loc = (double[])reader.ReadContentAs(typeof(double[]), null);
                Vector3d planeNormal = new Vector3d(loc[0], loc[1], loc[2]);
                Vector3d planeUpDir = new Vector3d(loc[3], loc[4], loc[5]);
                Orientation = new GdtOrientation(planeNormal, planeUpDir);
            }

            // This is read after all attributes, because it moves the reader into the child
            // content of the element.
            VisualRepresentation.ReadXml(reader);


            // Without this element, the associations keep their current contents.
            if (reader.ReadToNextSibling("GdtAssociations"))
            {
                if (reader.GetAttribute("v") != null)
                {
                    // Current format: the collection reads its own contents up to the matching end
                    // element.
                    gdtAssociations.ReadXml(reader, "GdtAssociations");
                }
                else
                {
                    reader.MoveToElement(); // xml writer logically move back to the element
                                            // before, but the XmlReader incorrectly keeps going
                                            // so we need to fix the positioning

                    // Old file. skip type interpretation as there's only one type in the file anyway
                    if (reader.ReadToDescendant("GdtAssociation"))
                    {
                        do
                        {
                            // In the old format, each child carries its id in a "CoreId"
                            // attribute. Duplicates are added as the collection's Add handles
                            // them.
                            CoreEntityId associationId = CoreEntityId.FromString(reader.GetAttribute("CoreId"));
                            gdtAssociations.Add(associationId);
                        } while (reader.ReadToNextSibling("GdtAssociation"));
                    }
                }
            }

            // Reads the offline and original attribute sections that WriteXml emits after the
            // associations.
            ReadOptionalAttributeSections(reader, attributeIds, "PmiAnnotation");
            // Skips anything left, so the reader ends on the closing PmiAnnotation node; the
            // caller relies on this positioning to continue with the next sibling.
            while ((reader.NodeType != XmlNodeType.EndElement && !reader.IsEmptyElement) || (reader.Name != "PmiAnnotation"))
                reader.Read();
        }
        #endregion
        /// <summary>
        /// Creates the fingerprint based on the internal data of the instance.
        /// </summary>
        /// <returns> </returns>
        protected override ICoreFingerprint CreateFingerprint()
        {
            // Besides the ids and the name, the fingerprint includes the owner's fingerprint and
            // this annotation's position among the owner's matching geometric signatures. Moving
            // or reordering the annotation within its owner therefore changes the fingerprint.
            return new GdtFingerprint(Id, SourceCadId, GdtType, Name, GeometricSignature, OwnerComponent.Fingerprint, OwnerComponent.FindIndexOfGeometricSignature(this));
        }

        /// <summary>
        /// Notifies all observer of the instance that the instance has changed.
        /// </summary>
        /// <param name="docUpdateType"> </param>
        protected override void NotifyObservers(DocUpdateType docUpdateType)
        {
            // Observers are reached through every product occurrence that contains this entity,
            // not through the annotation itself.
            foreach (var occ in OwnerCadDoc.GetProduct().GetChildOccurrencesForEntity(Id))
            {
                occ.NotifyObservers(null, docUpdateType);
            }
        }

        /// <summary>
        /// A temporary fingerprint used internally only, not to be exposed to the public
        /// API.
        /// </summary>
        public ICoreFingerprint TemporaryFingerprint
        {
            get
            {
                // Unlike CreateFingerprint, this leaves out Id and uses only the owner's id, so it
                // stays the same when MakeNewId assigns a new Id.
                return new TemporaryGdtFingerprint(SourceCadId, GdtType, Name, GeometricSignature, OwnerComponentId);
            }
        }

        /// <summary>
        /// The CoreEntityId fingerprint of the instane
        /// </summary>
        public ICoreFingerprint EntityIdFingerprint
        {
            get
            {
                // A new fingerprint is built on every access, from the entity id created for this
                // instance.
                return new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(this));
            }
        }

        /// <summary>
        /// Returns a string representation of the instance
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return String.Format("GD&T {0} '{1}'", GdtType, PublishedName);
        }
    }
}
