/*
 * Represents a GD&T (PMI) annotation owned by a CAD component and stores it as a "PmiAnnotation"
 * XML element. The annotation holds dimension values and tolerances, QIP placement points,
 * envelope quads, surface-finish leaders, an optional orientation plane, and a collection of
 * associated entity ids. WriteXml and ReadXml must agree on attribute names and on the
 * space-separated number layout, because the reader parses each point attribute back as a flat
 * list of doubles, three per point. DeepCopy starts from a shallow memberwise clone, then replaces
 * identity, owner, visual representation, associations and orientation so these are not shared
 * with the original.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Formats;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Interfaces.Utility.Math;
using GdtType = Selmevex.Core.Component.Cad.Interfaces.Documents.GdtType;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{

  /// <summary>
  /// Stores an annotation plane as a normal and an up direction. The constructor wraps each
  /// argument in a new Vector3d, but the property setters store whatever they are given.
  /// </summary>
  [Serializable()]
  public class GdtOrientation : IGdtOrientation
  {

    public GdtOrientation(Vector3d planeNormal, Vector3d planeUpDirection)
    {
      PlaneNormal = new Vector3d(planeNormal);
      PlaneUpDirection = new Vector3d(planeUpDirection);
    }
    public Vector3d PlaneNormal { get; set; }
    public Vector3d PlaneUpDirection { get; set; }

    /// <summary>
    /// Builds fresh Vector3d instances for both members, so changing the copy's vectors leaves this
    /// instance untouched.
    /// </summary>
    public IGdtOrientation DeepCopy()
    {
      return new GdtOrientation(new Vector3d(PlaneNormal), new Vector3d(PlaneUpDirection));
    }
  }

  /// <summary>
  /// Gives a PMI entity its GD&amp;T data, its XML persistence, and its fingerprints within the CAD
  /// document model.
  /// </summary>
  [Serializable()]
  public class CadDocGdtAnnotation : CadDocDisplayableChild, ICadGdtAnnotation
  {
    private GdtType gdtType;

    /// <summary>
    /// Identifier of the annotation in the source CAD data. SourceCadId exposes it, and XML stores
    /// it as "gdtId".
    /// </summary>
    private string gdtSourceId;
    /// <summary>
    /// Starts non-null, so the add, remove, count and XML methods never need a null check.
    /// </summary>
    private CoreEntityIdCollection gdtAssociations = new CoreEntityIdCollection();

    public CadDocGdtAnnotation(string gdtSourceId, GdtType gdtType, ICadDagComponent ownerComponent)
      : base(ownerComponent)
    {
      this.gdtSourceId = gdtSourceId;
      this.gdtType = gdtType;

      // NULL acts as "unset": WriteXml leaves out dimType and lengthUnit while they keep this
      // value.
      DimensionType = DimensionType.NULL;
      LengthUnit = ELengthUnit.NULL;
    }
    /// <summary>
    /// Only OUTLINE_LEADER counts as 3D; every other GdtType returns false.
    /// </summary>
    public bool IsAnnotation3D
    {
      get { return (GdtType == GdtType.OUTLINE_LEADER); }
    }

    public IGdtOrientation Orientation { get; set; }

    /// <summary>
    /// True for both BALLOON and SYMBOL types.
    /// </summary>
    public bool IsBalloon
    {
      get { return (GdtType == GdtType.BALLOON || GdtType == GdtType.SYMBOL); }
    }

    /// <summary>
    /// InvalidId means "not imported from a known format", and WriteXml then leaves out
    /// importFormatId.
    /// </summary>
    private FormatId importFormatId = FormatId.InvalidId;
    public FormatId ImportFormatId
    {
      get { return importFormatId; }
      set { importFormatId = value; }
    }


    /// <summary>
    /// Written and read as an invariant-culture double. Files without it load as 0.
    /// </summary>
    public double TextHeightInMeters { get; set; }


    public string NominalValue { get; set; }
    public string UpperTolerance { get; set; }
    public string LowerTolerance { get; set; }
    public int NumberOfLines { get; set; }
    public ELengthUnit LengthUnit { get; set; }
    public Point3d QipTextLocation { get; set; }
    public Point3d QipArrow1Location { get; set; }
    public Point3d QipArrow2Location { get; set; }
    public Point3d QipWitness1Location { get; set; }
    public Point3d QipWitness2Location { get; set; }
    public Point3d QipZExtLineEnd1 { get; set; }
    public Point3d QipZExtLineEnd2 { get; set; }
    public Point3d QipDimensionNormal { get; set; }
    /// <summary>
    /// Each entry is one envelope. ReadXml rebuilds every entry as exactly four points, so
    /// envelopes of other sizes do not round-trip.
    /// </summary>
    public List<Point3d[]> QipEnvelope { get; set; }
    public List<string> QipEnvelopeName { get; set; }

    public DimensionType DimensionType { get; set; }

    //surface finish specific info
    public Point3d QipSurfaceFinishLocation { get; set; }

    /// <summary>
    /// ReadXml leaves this null when the stored count is 0, so an empty list written out loads back
    /// as null.
    /// </summary>
    public List<Point3d> QipSurfaceFinishLeaders { get; set; }

    /// <summary>
    /// Guid.Empty means "no group", and WriteXml then leaves out groupId.
    /// </summary>
    public Guid GroupID { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow, so reference-typed members that are not reassigned here, such as
    /// the envelope and leader lists, stay shared with the original. The owner is set first because
    /// the later steps take the new owner's document, and MakeNewId gives the clone its own Id.
    /// </summary>
    public ICadGdtAnnotation DeepCopy(ICadDagComponent newOwner)
    {
      CadDocGdtAnnotation clone = (CadDocGdtAnnotation)MemberwiseClone();

      clone.OwnerComponent = newOwner;
      clone.BranchFromOriginal();
      clone.SetOwnerCadDocNoUpdate(newOwner.OwnerCadDoc);
      clone.MakeNewId();
      clone.VisualRepresentation = VisualRepresentation.DeepCopy();
      clone.gdtAssociations = gdtAssociations.DeepCopy(OwnerComponentId, newOwner.Id);  // The associations are relative to the "parent assembly"
      // A null Orientation needs no copy, since the clone already holds the same null.
      if(Orientation != null)
      {
        clone.Orientation = Orientation.DeepCopy();
      }
      return clone;
    }
    /// <summary>
    /// Copies onto the current owner, so the clone still gets a new Id and remapped associations,
    /// then receives the new source id.
    /// </summary>
    public ICadGdtAnnotation DeepCopy(string newSourceId)
    {
      CadDocGdtAnnotation clone = (CadDocGdtAnnotation)DeepCopy(OwnerComponent);
      clone.gdtSourceId = newSourceId;
      return clone;
    }

    public void AddGdtAssociation(CoreEntityId coreId)
    {
      gdtAssociations.Add(coreId);
    }
    public void RemoveGdtAssociation(CoreEntityId coreId)
    {
      gdtAssociations.Remove(coreId);
    }
    public void ClearGdtAssociations()
    {
      gdtAssociations.Clear();
    }
    public int GdtAssociationCount
    {
      get { return gdtAssociations.Count; }
    }
    public IEnumerable<CoreEntityId> GdtAssociations
    {
      get { return gdtAssociations; }
    }

    public override IDynamicObjectType ObjectType
    {
      get { return StandardDynamicObjectTypes.GdtType; }
    }
    public override EntityType TypeOfEntity
    {
      get { return EntityType.PMI_; }
    }
    public GdtType GdtType
    {
      get { return gdtType; }
      set { gdtType = value; }
    }

    public string SourceCadId
    {
      get { return gdtSourceId; }
    }

    /// <summary>
    /// Nothing is written during a fingerprint-only pass. Attribute order and names here must match
    /// what ReadXml looks for.
    /// </summary>
    public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
    {
      if (fingerprintCatalog.IsFingerprintOnlyPass)
        return;

      // gdtId, actionId and importFormatId are optional and are written only when set.
      writer.WriteStartElement("PmiAnnotation");
      if (gdtSourceId != null)
        writer.WriteAttributeString("gdtId", gdtSourceId);
      if (actionId != -1)
        writer.WriteAttributeString("actionId", ActionId.ToString(CultureInfo.InvariantCulture));

      if (importFormatId != FormatId.InvalidId)
      {
        writer.WriteAttributeString("importFormatId", ImportFormatId.ToString());
      }

      writer.WriteAttributeString("name", Name);
      writer.WriteAttributeString("publishedName", PublishedName);
      writer.WriteAttributeString("originalPublishedName", OriginalPublishedName);
      writer.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
      writer.WriteAttributeString("isNew", IsNew.ToString(CultureInfo.InvariantCulture));

      // Enums are written as their integer values. ReadXml casts dimType and lengthUnit back
      // directly and converts type through GdtTypeHelpers.
      writer.WriteAttributeString("type", ((int)GdtType).ToString(CultureInfo.InvariantCulture));
      if (DimensionType != DimensionType.NULL)
        writer.WriteAttributeString("dimType", ((int)DimensionType).ToString(CultureInfo.InvariantCulture));
      
      if (LengthUnit != ELengthUnit.NULL)
        writer.WriteAttributeString("lengthUnit", ((int)LengthUnit).ToString(CultureInfo.InvariantCulture));
      
      writer.WriteAttributeString("isDeleted", IsDeleted.ToString(CultureInfo.InvariantCulture));
      writer.WriteAttributeString("textHeight", TextHeightInMeters.ToString(CultureInfo.InvariantCulture));
      if (NominalValue != null)
        writer.WriteAttributeString("nominalValue", NominalValue);

      if (UpperTolerance != null)
        writer.WriteAttributeString("upperTolerance", UpperTolerance);

      if (LowerTolerance != null)
        writer.WriteAttributeString("lowerTolerance", LowerTolerance);

      writer.WriteAttributeString("numberOfLines", NumberOfLines.ToString(CultureInfo.InvariantCulture));

      // Each QIP point is written as its string form, which ReadXml parses as a list of doubles,
      // taking the first three as X, Y, Z.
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

      // The count goes in qipEnvelopeNum, and every vertex of every envelope goes into one
      // space-separated string. With two four-point envelopes, ReadXml expects 24 doubles.
      if ((null != QipEnvelope) && (QipEnvelope.Count > 0))
      {
        writer.WriteStartAttribute("qipEnvelopeNum");
        writer.WriteString(QipEnvelope.Count.ToString(CultureInfo.InvariantCulture));
        writer.WriteEndAttribute();

        string envelopeString = "";
        foreach (Point3d[] envelope in QipEnvelope)
        {
          foreach (Point3d vertex in envelope)
          {
            envelopeString = envelopeString + vertex + " ";
          }
        }
        // Trim removes the trailing space left by the loop, so the list has no empty last item.
        envelopeString = envelopeString.Trim();

        writer.WriteStartAttribute("qipEnvelopeData");
        writer.WriteString(envelopeString);
        writer.WriteEndAttribute();
      }

      if (QipSurfaceFinishLocation != null)
      {
        writer.WriteStartAttribute("qipSurfaceFinishLocation");
        writer.WriteString(QipSurfaceFinishLocation.ToString());
        writer.WriteEndAttribute();
      }

      // Unlike the envelope, the leader count is written even when it is 0, with an empty
      // qipLeaderData.
      if (null != QipSurfaceFinishLeaders)
      {
        writer.WriteStartAttribute("qipSurfaceFinishLeaderNum");
        writer.WriteString(QipSurfaceFinishLeaders.Count.ToString(CultureInfo.InvariantCulture));
        writer.WriteEndAttribute();

        string leaderString = "";
        foreach (Point3d vertex in QipSurfaceFinishLeaders)
        {
          leaderString = leaderString + vertex + " ";
        }
        leaderString = leaderString.Trim();

        writer.WriteStartAttribute("qipLeaderData");
        writer.WriteString(leaderString);
        writer.WriteEndAttribute();
      }

      if (GroupID != Guid.Empty)
      {
        writer.WriteStartAttribute("groupId");
        writer.WriteString(GroupID.ToString());
        writer.WriteEndAttribute();

      }

      // Normal and up direction are joined by a space, giving six numbers that ReadXml splits back
      // as 0–2 and 3–5.
      if (Orientation != null)
      {
        writer.WriteStartAttribute("orientation");
        string orient = Orientation.PlaneNormal + " " + Orientation.PlaneUpDirection;
        writer.WriteString(orient);
        writer.WriteEndAttribute();

      }

      VisualRepresentation.WriteXml(writer);

      // The "v" attribute marks the current association format. ReadXml falls back to per-child
      // CoreId parsing when it is missing.
      writer.WriteStartElement("GdtAssociations");
      writer.WriteAttributeString("v", "1");
      gdtAssociations.WriteXml(writer);
      writer.WriteEndElement();

      // The offline and original attribute values are written through idToIndexMap, after the
      // associations and inside the PmiAnnotation element.
      WriteOfflineAttributeValues(writer, idToIndexMap);
      WriteOriginalAttributeValues(writer, idToIndexMap);

      writer.WriteEndElement();
    }


    /// <summary>
    /// Expects the reader on a PmiAnnotation start element and leaves it on that element's end. A
    /// missing name, publishedName, type or isDeleted throws CoreException, and malformed numbers
    /// throw from the parse calls.
    /// </summary>
    public override void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
    {
      // Read attributes on PmiAnnotation
      gdtSourceId = reader.GetAttribute("gdtId");
      string attrValue = reader.GetAttribute("actionId");
      if (attrValue != null)
        actionId = int.Parse(attrValue, CultureInfo.InvariantCulture);
      string formatIdString = reader.GetAttribute("importFormatId");
      if (formatIdString != null)
        importFormatId = new FormatId(formatIdString);

      Name = reader.GetAttribute("name");
      if (Name == null)
        throw new CoreException("name attribute not found!");
      PublishedName = reader.GetAttribute("publishedName");
      if (PublishedName == null)
        throw new CoreException("publishedName attribute not found!");
      OriginalPublishedName = reader.GetAttribute("originalPublishedName");
      // Id is changed only when the attribute exists; otherwise the current Id is kept.
      if (reader.MoveToAttribute("id"))
        ChangeId(reader.ReadContentAsInt());
      attrValue = reader.GetAttribute("isNew");
      if (attrValue != null)
        IsNew = bool.Parse(attrValue);
      attrValue = reader.GetAttribute("type");
      if (attrValue == null)
        throw new CoreException("type attribute not found!");
      gdtType = GdtTypeHelpers.ConvertFromNumber(attrValue);

      string dimType = reader.GetAttribute("dimType");
      if (dimType != null)
      {
        DimensionType = (DimensionType) int.Parse(dimType, CultureInfo.InvariantCulture);
      }

      string lengthInputUnits = reader.GetAttribute("lengthUnit");
      if (lengthInputUnits != null)
        LengthUnit = (ELengthUnit) int.Parse(lengthInputUnits, CultureInfo.InvariantCulture);

      attrValue = reader.GetAttribute("isDeleted");
      if (attrValue == null)
        throw new CoreException("isDeleted attribute not found!");
      IsDeleted = bool.Parse(attrValue);
      attrValue = reader.GetAttribute("textHeight");

      // Files without textHeight still load. The height becomes 0 and a warning naming the
      // annotation is printed to the console.
      if (attrValue == null)
      {
        TextHeightInMeters = 0; //to keep back-compatability with CATIA6_3 files
        Console.WriteLine("Warning:  Text height not set for gdt " + Name);
      }
      else
      {
        TextHeightInMeters = double.Parse(attrValue, CultureInfo.InvariantCulture);
      }

      // Missing value attributes leave these null, which matches WriteXml leaving them out when
      // null.
      this.NominalValue = reader.GetAttribute("nominalValue");
      this.LowerTolerance = reader.GetAttribute("lowerTolerance");
      this.UpperTolerance = reader.GetAttribute("upperTolerance");

      attrValue = reader.GetAttribute("numberOfLines");
      if (attrValue != null)
        NumberOfLines = int.Parse(attrValue);

      if (reader.MoveToAttribute("qipTextLocation"))
      {
        // ReadContentAs(double[]) splits the attribute on whitespace. Only the first three values
        // are used, and fewer than three throws IndexOutOfRangeException.
        double[] tmpData = (double[])reader.ReadContentAs(typeof(double[]), null);
        QipTextLocation = new Point3d(tmpData[0], tmpData[1], tmpData[2]);
      }

      if (reader.MoveToAttribute("qipArrow1Location"))
      {
        double[] tmpData = (double[])reader.ReadContentAs(typeof(double[]), null);
        QipArrow1Location = new Point3d(tmpData[0], tmpData[1], tmpData[2]);
      }

      if (reader.MoveToAttribute("qipArrow2Location"))
      {
        double[] tmpData = (double[])reader.ReadContentAs(typeof(double[]), null);
        QipArrow2Location = new Point3d(tmpData[0], tmpData[1], tmpData[2]);
      }

      if (reader.MoveToAttribute("qipWitness1Location"))
      {
        double[] tmpData = (double[])reader.ReadContentAs(typeof(double[]), null);
        QipWitness1Location = new Point3d(tmpData[0], tmpData[1], tmpData[2]);
      }

      if (reader.MoveToAttribute("qipWitness2Location"))
      {
        double[] tmpData = (double[])reader.ReadContentAs(typeof(double[]), null);
        QipWitness2Location = new Point3d(tmpData[0], tmpData[1], tmpData[2]);
      }

      if (reader.MoveToAttribute("qipZExtLineEnd1"))
      {
        double[] tmpData = (double[])reader.ReadContentAs(typeof(double[]), null);
        QipZExtLineEnd1 = new Point3d(tmpData[0], tmpData[1], tmpData[2]);
      }

      if (reader.MoveToAttribute("qipZExtLineEnd2"))
      {
        double[] tmpData = (double[])reader.ReadContentAs(typeof(double[]), null);
        QipZExtLineEnd2 = new Point3d(tmpData[0], tmpData[1], tmpData[2]);
      }

      if (reader.MoveToAttribute("qipDimensionNormal"))
      {
        double[] tmpData = (double[])reader.ReadContentAs(typeof(double[]), null);
        QipDimensionNormal = new Point3d(tmpData[0], tmpData[1], tmpData[2]);
      }

      // Envelopes are rebuilt only when the count is positive and the data attribute is present.
      // Otherwise QipEnvelope is left as it was.
      if (reader.MoveToAttribute("qipEnvelopeNum"))
      {
        int numEnv = reader.ReadContentAsInt();
        if (numEnv > 0 && reader.MoveToAttribute("qipEnvelopeData"))
        {
          double[] tmpData = (double[])reader.ReadContentAs(typeof(double[]), null);
          QipEnvelope = new List<Point3d[]>();
          for (int i = 0; i < numEnv; ++i)
          {
            Point3d[] pts = new Point3d[4];
            for (int j = 0; j < 4; j++)
            {
              // Each envelope takes 12 doubles, four points of three. For envelope i=1, point j=2,
              // X is at 1*12+2*3 = 18, Y at 19 and Z at 20.
              pts[j] = new Point3d
              {
                X = tmpData[i * 4 * 3 + j * 3],
                Y = tmpData[i * 4 * 3 + j * 3 + 1],
                Z = tmpData[i * 4 * 3 + j * 3 + 2]
              };
            }
            QipEnvelope.Add(pts);
          }
        }
      }

      if (reader.MoveToAttribute("qipSurfaceFinishLocation"))
      {
        double[] tmpData = (double[])reader.ReadContentAs(typeof(double[]), null);
        QipSurfaceFinishLocation = new Point3d(tmpData[0], tmpData[1], tmpData[2]);
      }

      if (reader.MoveToAttribute("qipSurfaceFinishLeaderNum"))
      {
        // The count is the number of leader points. Point i reads doubles 3i to 3i+2, so 2 points
        // need 6 values.
        int numTri = reader.ReadContentAsInt();
        if (numTri > 0 && reader.MoveToAttribute("qipLeaderData"))
        {
          double[] tmpData = (double[])reader.ReadContentAs(typeof(double[]), null);
          QipSurfaceFinishLeaders = new List<Point3d>();
          for (int i = 0; i < numTri; ++i)
          {
            QipSurfaceFinishLeaders.Add(new Point3d(tmpData[i * 3], tmpData[i * 3 + 1], tmpData[i * 3 + 2]));
          }
        }
      }

      if (reader.MoveToAttribute("groupId"))
      {
        // The Guid constructor throws if the stored text is not a valid Guid.
        GroupID = new Guid(reader.ReadContentAsString());
      }

      if (reader.MoveToAttribute("orientation"))
      {
        // The first three numbers form the plane normal and the next three the up direction, the
        // same order WriteXml uses.
        double[] tmpData = (double[])reader.ReadContentAs(typeof(double[]), null);
        Vector3d planeNormal = new Vector3d(tmpData[0], tmpData[1], tmpData[2]);
        Vector3d planeUpVector = new Vector3d(tmpData[3], tmpData[4], tmpData[5]);

        Orientation = new GdtOrientation(planeNormal, planeUpVector);
      }

      VisualRepresentation.ReadXml(reader);

      // The association block follows the visual representation as a sibling element. If it is
      // absent, the associations keep whatever they already held.
      if (reader.ReadToNextSibling("GdtAssociations"))
      {
        if (reader.GetAttribute("v") != null)
        {
          gdtAssociations.ReadXml(reader, "GdtAssociations");
        }
        else
        {
          // Returns the reader to the GdtAssociations element before it searches for child entries
          // in the format without "v".
          reader.MoveToElement();
          if (reader.ReadToDescendant("GdtAssociation"))
          {
            do
            {
              // Each child carries one id in its CoreId attribute, and the ids are added in
              // document order.
              CoreEntityId id = CoreEntityId.FromString(reader.GetAttribute("CoreId"));

              gdtAssociations.Add(id);
            }
            while (reader.ReadToNextSibling("GdtAssociation"));
          }
        }
      }

      ReadOptionalAttributeSections(reader, attributeIds, "PmiAnnotation");
      // Move to EndElement
      while ((reader.NodeType != XmlNodeType.EndElement && !reader.IsEmptyElement)
        || reader.Name != "PmiAnnotation")
        reader.Read();
    }

    /// <summary>
    /// The persistent fingerprint combines this entity's identity and geometry with the owner's
    /// fingerprint and this entity's signature index inside the owner.
    /// </summary>
    protected override ICoreFingerprint CreateFingerprint()
    {
      return new GdtFingerprint(Id, gdtSourceId, GdtType, Name, GeometricSignature, OwnerComponent.Fingerprint, OwnerComponent.FindIndexOfGeometricSignature(this));
    }

    /// <summary>
    /// Changes are forwarded to every child occurrence that the product maps to this Id, so each
    /// occurrence of the owning component is notified.
    /// </summary>
    protected override void NotifyObservers(DocUpdateType docUpdateType)
    {
      ICadDocProduct cadDocProduct = OwnerCadDoc.GetProduct();
      IEnumerable<ICadChildOccurrence> cadChildOccurrences = cadDocProduct.GetChildOccurrencesForEntity(Id);
      //Id is the same across component occurrences
      foreach (ICadChildOccurrence cadChildOccurrence in cadChildOccurrences)
        cadChildOccurrence.NotifyObservers(null, docUpdateType);
    }
    /// <summary>
    /// A new fingerprint is built on each get. It uses the owner's id rather than the owner's
    /// fingerprint and has no signature index.
    /// </summary>
    public ICoreFingerprint TemporaryFingerprint
    {
      get { return new TemporaryGdtFingerprint(gdtSourceId, GdtType, Name, GeometricSignature, OwnerComponentId); }
    }
    public ICoreFingerprint EntityIdFingerprint
    {
      get { return new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(this)); }
    }
    /// <summary>
    /// Produces text such as GD&amp;T BALLOON 'Label1', taking the type and the published name.
    /// </summary>
    public override string ToString()
    {
      return string.Format("GD&T {0} '{1}'", GdtType, PublishedName);
    }
  }
}
