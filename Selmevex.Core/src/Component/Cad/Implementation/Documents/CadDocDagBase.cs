/*
 * Base for DAG entities that adds a published name with its first-set original, a geometric
 * signature and an ordering timestamp taken from one process-wide counter. ReadXml and WriteXml
 * extend the base entity's XML with these attributes: reading requires both name attributes and
 * restores or issues the timestamp, while writing adds nothing during a fingerprint-only pass.
 */
using Selmevex.Core.Component.Cad.Interfaces;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Interfaces.Logging;
using Selmevex.Core.Framework.Interfaces.Utility;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
  [Serializable]
  public abstract class CadDocDagBase : CadDocEntity, ICadDagBase
  {
    /// <summary>
    /// A single static counter is shared by every instance; each object keeps the value it was
    /// last issued.
    /// </summary>
    private static int timestampCounter = 1;//Make sure we don't start at zero
    /// <summary>
    /// Serialized data that lacks this field leaves it at its default of zero.
    /// </summary>
    [OptionalField]
    private int timestamp;

    private string originalPublishedName;
    private string publishedName = "";
    private CadGeometricSignature signature = new CadGeometricSignature();

    /////////////////////////////////////////////////////   PUBLIC

    #region CONSTRUCTORS - DESTRUCTOR

    internal CadDocDagBase(ICadDocument ownerDocument, int? id = null)
      : base(ownerDocument, id)
    {
      // Each new object takes the next counter value, so with the counter at 1 the first object
      // gets 2 and the next gets 3.
      timestamp = MakeTimestamp();
    }

    #endregion

    #region ACCESSORS - MUTATORS

    private static int MakeTimestamp()
    {
      // The increment is atomic, so concurrent calls each receive a distinct value.
      return Interlocked.Increment(ref timestampCounter);
    }

    public int Timestamp { get { return timestamp; } }

    public void UpdateTimestamp()
    {
      // Reissuing orders this object after everything stamped before it.
      timestamp = MakeTimestamp();
    }

    public CadGeometricSignature GeometricSignature
    {
      get
      {
        return signature;
      }
      set
      {
        // The change is validated first, then a new signature built from the given one is stored.
        ValidateFingerprintModification();
        signature = new CadGeometricSignature(value);
      }
    }

    public string PublishedName
    {
      get
      {
        return publishedName;
      }
      set
      {
        publishedName = value;
        // Only the first assignment sets the original: setting "A" then "B" leaves the original as
        // "A".
        if (originalPublishedName == null)
          originalPublishedName = publishedName;
        NotifyObservers(null, Framework.Interfaces.Utility.CustomEventArgs.DocUpdateType.Stylistic);
      }
    }

    /// <summary>
    /// Unlike the setter, this also replaces the original name.
    /// </summary>
    public void ResetPublishedName(string name)
    {
      publishedName = name;
      originalPublishedName = publishedName;
      NotifyObservers(null, Framework.Interfaces.Utility.CustomEventArgs.DocUpdateType.Stylistic);
    }

    public String OriginalPublishedName
    {
      get
      {
        return originalPublishedName;
      }
    }

    #endregion
    public override void ReadXml(XmlReader reader, Version documentVersion,
                               IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
    {
      base.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);

      if (!reader.MoveToAttribute("publishedName"))
        throw new Framework.Implementation.Utility.CoreException("publishedName attribute not found!");
      publishedName = reader.ReadContentAsString();

      if (!reader.MoveToAttribute("originalPublishedName"))
        throw new Framework.Implementation.Utility.CoreException("originalPublishedName attribute not found!");
      originalPublishedName = reader.ReadContentAsString();

      // A stored timestamp is restored on this object and the shared counter moved past it;
      // files without one get a new value.
      if (reader.MoveToAttribute("timestamp"))
      {
        timestamp = reader.ReadContentAsInt();
        // Raising the counter to a loaded value keeps later stamps above it: a loaded 50 with the
        // counter at 10 sets the counter to 50, so the next object gets 51.
        if (timestampCounter < timestamp)
          timestampCounter = timestamp;
      }
      else
        timestamp = MakeTimestamp();

      // When the attribute is absent, ActionId keeps its current value.
      if (reader.MoveToAttribute("actionId"))
        ActionId = reader.ReadContentAsInt();

    }

    public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<Framework.Interfaces.DynamicObjectModel.DynamicAttributeId, int> idToIndexMap)
    {
      base.WriteXml(writer, fingerprintCatalog, idToIndexMap);

      // In a fingerprint-only pass only the base attributes are written.
      if (fingerprintCatalog.IsFingerprintOnlyPass)
        return;

      writer.WriteAttributeString("publishedName", publishedName);
      writer.WriteAttributeString("originalPublishedName", originalPublishedName);
      writer.WriteStartAttribute("timestamp");
      writer.WriteValue(timestamp);
      writer.WriteEndAttribute();
      writer.WriteStartAttribute("actionId");
      writer.WriteValue(ActionId);
      writer.WriteEndAttribute();
    }
  }
}
