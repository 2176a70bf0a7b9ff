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

        string RichText { get; }

        string TextBoxBoxType { get; }

        string TextBoxLeaderLineType { get; }

        string TextBoxBorderWidth { get; }

        string TextBoxBorderColor { get; }

        string TextBoxBackgroundColor { get; }

        float TextBoxWidth { get; }

        bool HasLeaderLine3dAnchorPoint { get; }

        Vector3d LeaderLine3dAnchorPoint { get; }

        Vector2d LeaderLineEnd { get; }

        void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog);
    }
}
