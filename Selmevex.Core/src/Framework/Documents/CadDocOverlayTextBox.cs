using Selmevex.Core.Framework.DynamicObjectModel;
using System;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Fingerprints;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;
using System.Globalization;
using System.Xml;
using Selmevex.Core.Framework.Primitives;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Describes an OverlayTextBox within CadDoc space.
    /// </summary>
    [Serializable]
    public class CadDocOverlayTextBox : CadDocDisplayableChild, ICadOverlayTextBox
    {
        private string overlayTextBoxSourceId;

        /// <summary>
        /// Create a CadDocOverlayTextBox that is contained within an ICadComponent.
        /// This constructor is only used by native code, not from C#.
        /// </summary>
        /// <param name="overlayTextBoxSourceId">The original id used by the native CAD system to reference this overlayTextBox.</param>
        public CadDocOverlayTextBox(string overlayTextBoxSourceId, ICadDagComponent ownerComponent) : base(ownerComponent)
        {
            this.overlayTextBoxSourceId = overlayTextBoxSourceId;
        }

        /// <summary>
        /// Media Serilization for ICadOverlayTextBox
        /// </summary>
        public string TextBoxBoxType { get; set; }
        /// <summary>
        /// Media Serilization for ICadOverlayTextBox
        /// </summary>
        public string TextBoxLeaderLineType { get; set; }
        /// <summary>
        /// Media Serilization for ICadOverlayTextBox
        /// </summary>
        public string TextBoxBorderWidth { get; set; }
        /// <summary>
        /// Media Serilization for ICadOverlayTextBox
        /// </summary>
        public string TextBoxBorderColor { get; set; }
        /// <summary>
        /// Media Serilization for ICadOverlayTextBox
        /// </summary>
        public string TextBoxBackgroundColor { get; set; }
        /// <summary>
        /// Media Serilization for ICadOverlayTextBox
        /// </summary>
        public bool HasLeaderLineStart { get; set; }
        /// <summary>
        /// Media Serilization for ICadOverlayTextBox
        /// </summary>
        public Vector3d LeaderLineStart { get; set; }
        /// <summary>
        /// Media Serilization for ICadOverlayTextBox
        /// </summary>
        public Vector2d LeaderLineEnd { get; set; }
        /// <summary>
        /// Media Serilization for ICadOverlayTextBox
        /// </summary>
        public float TextBoxWidth { get; set; }
        /// <summary>
        /// Media Serilization for ICadOverlayTextBox
        /// </summary>
        public string RichText { get; set; }



        #region Common Model Information

        /// <summary>
        /// Gets the ObjectType of this CadDocOverlayTextBox.
        /// </summary>
        public override IDynamicObjectType ObjectType { get { return StandardDynamicObjectTypes.OverlayTextBoxType; } }

        /// <summary>
        /// Gets the entity type of this object
        /// </summary>
        public override EntityType TypeOfEntity { get { return EntityType.OverlayTextBox; } }

        #endregion

        /// <summary>
        /// Makes a deep copy of this text box, owned by newOwner and with a new id.
        /// </summary>
        public ICadOverlayTextBox DeepCopy(ICadDagComponent newOwner)
        {
            CadDocOverlayTextBox copy = (CadDocOverlayTextBox)MemberwiseClone();
            copy.OwnerComponent = newOwner;
            copy.BranchFromOriginal();
            copy.SetOwnerCadDocNoUpdate(newOwner.OwnerCadDoc);
            copy.MakeNewId();
            copy.VisualRepresentation = VisualRepresentation.DeepCopy();
            return copy;
        }

        #region XML
        public override void WriteXml (XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            // A fingerprint-only pass writes nothing for this element, so only a full pass
            // produces the OverlayTextBox element.
            if (fingerprintCatalog.IsFingerprintOnlyPass)
            {
                return;
            }
            writer.WriteStartElement("OverlayTextBox");
            // ReadXml never reads this version attribute, so changing it alone changes no loading
            // behaviour.
            writer.WriteAttributeString("version", "1");
            writer.WriteAttributeString("overlayTextBoxId", overlayTextBoxSourceId);
            writer.WriteAttributeString("name", Name);
            // Null string properties are written as empty attributes, so a null value reads back
            // as an empty string, not null.
            writer.WriteAttributeString("publishedName", this.PublishedName ?? "");
            writer.WriteAttributeString("actionId", ActionId.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("textBoxBoxType", TextBoxBoxType ?? ""); //Type: String
            writer.WriteAttributeString("textBoxLeaderLineType", TextBoxLeaderLineType ?? ""); //Type: String
            writer.WriteAttributeString("textBoxBorderWidth", TextBoxBorderWidth ?? ""); //Type: String
            writer.WriteAttributeString("textBoxBorderColor", TextBoxBorderColor ?? ""); //Type: String
            writer.WriteAttributeString("textBoxBackgroundColor", TextBoxBackgroundColor ?? ""); //Type: String
            // Interpolation uses bool.ToString, giving "True" or "False", which Boolean.Parse in
            // ReadXml accepts.
            writer.WriteAttributeString("hasLeaderLineStart", $"{HasLeaderLineStart}"); //Type: Boolean
            // Invariant formatting keeps the decimal point a period and separates components with
            // spaces, the list form ReadXml parses back as a double array. For example (1.5, 0,
            // -2) is written as "1.5 0 -2".
            writer.WriteAttributeString("leaderLineStart", FormattableString.Invariant($"{LeaderLineStart.X} {LeaderLineStart.Y} {LeaderLineStart.Z}")); //Type: Vector3d
            writer.WriteAttributeString("leaderLineEnd", FormattableString.Invariant($"{LeaderLineEnd.X} {LeaderLineEnd.Y}")); //Type: Vector2d
            // The width is formatted invariantly so ReadXml's ReadContentAsFloat can parse it
            // regardless of the machine culture.
            writer.WriteAttributeString("textBoxWidth", FormattableString.Invariant($"{TextBoxWidth}")); //Type: Single
            writer.WriteAttributeString("richText", RichText ?? ""); //Type: String
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // The source id, name and actionId are read without a presence check; a missing
            // actionId makes Int32.Parse throw, while a missing id or name leaves a null.
            overlayTextBoxSourceId = reader.GetAttribute("overlayTextBoxId");
            Name = reader.GetAttribute("name");
            if (reader.MoveToAttribute("publishedName")) { PublishedName = reader.ReadContentAsString(); }
            actionId = Int32.Parse(reader.GetAttribute("actionId"), CultureInfo.InvariantCulture);
            // ChangeId is only called when the attribute exists, so documents without an id keep
            // the id assigned at construction.
            if (reader.MoveToAttribute("id")) { ChangeId(reader.ReadContentAsInt()); }
            if (reader.MoveToAttribute("textBoxBoxType")) { TextBoxBoxType = reader.ReadContentAsString(); } //Type: String
            if (reader.MoveToAttribute("textBoxLeaderLineType")) { TextBoxLeaderLineType = reader.ReadContentAsString(); } //Type: String
            if (reader.MoveToAttribute("textBoxBorderWidth")) { TextBoxBorderWidth = reader.ReadContentAsString(); } //Type: String
            if (reader.MoveToAttribute("textBoxBorderColor")) { TextBoxBorderColor = reader.ReadContentAsString(); } //Type: String
            if (reader.MoveToAttribute("textBoxBackgroundColor")) { TextBoxBackgroundColor = reader.ReadContentAsString(); } //Type: String
            if (reader.MoveToAttribute("hasLeaderLineStart")) { HasLeaderLineStart = Boolean.Parse(reader.ReadContentAsString()); } //Type: Boolean
            // The attribute must hold at least three space-separated numbers; fewer makes the
            // indexing throw, and extra values are ignored.
            if (reader.MoveToAttribute("leaderLineStart")) { var vec3dArr = (double[])reader.ReadContentAs(typeof(double[]), null); LeaderLineStart = new Vector3d(vec3dArr[0], vec3dArr[1], vec3dArr[2]); } //Type: Vector3d
            // Needs at least two numbers; only the first two are used.
            if (reader.MoveToAttribute("leaderLineEnd")) { var vec2dArr = (double[])reader.ReadContentAs(typeof(double[]), null); LeaderLineEnd = new Vector2d(vec2dArr[0], vec2dArr[1]); } //Type: Vector2d
            if (reader.MoveToAttribute("textBoxWidth")) { TextBoxWidth = reader.ReadContentAsFloat(); } //Type: Single
            if (reader.MoveToAttribute("richText")) { RichText = reader.ReadContentAsString(); } //Type: String
        }
        #endregion

        protected override void NotifyObservers(DocUpdateType docUpdateType)
        {
            // As for GD&T and supplemental geometry, the change goes to every occurrence of this
            // box in the product.
            foreach (var occ in OwnerCadDoc.GetProduct().GetChildOccurrencesForEntity(this.Id))
            {
                occ.NotifyObservers(null, docUpdateType);
            }
        }

        /// <summary>
        /// The fingerprint combines this box's identity with the owner's fingerprint and the index
        /// of its geometric signature within the owner, so boxes with equal signatures under one
        /// owner are told apart by that index.
        /// </summary>
        protected override ICoreFingerprint CreateFingerprint()
        {
            return new OverlayTextBoxFingerprint(this.Id, overlayTextBoxSourceId, this.Name, this.GeometricSignature, this.OwnerComponent.Fingerprint, OwnerComponent.FindIndexOfGeometricSignature(this));
        }
    }

}
