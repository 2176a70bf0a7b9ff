using System;
using System.Xml;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The settings of an overlay text box as a recipe command carries them: the text, the box
    /// style and the leader line, with the fingerprint of the owning component.
    /// </summary>
    public interface IOverlayTextBox
    {
        string PublishedName { get; }

        ICoreFingerprint OwnerComponent { get; set; }

        string RichText { get; set; }

        string TextBoxBoxType { get; set; }

        string TextBoxLeaderLineType { get; set; }

        string TextBoxBorderWidth { get; set; }

        string TextBoxBorderColor { get; set; }

        string TextBoxBackgroundColor { get; set; }

        float TextBoxWidth { get; set; }

        bool HasLeaderLine3dAnchorPoint { get; set; }

        Vector3d LeaderLine3dAnchorPoint { get; set; }

        Vector2d LeaderLineEnd { get; set; }

        void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog);
    }
}
