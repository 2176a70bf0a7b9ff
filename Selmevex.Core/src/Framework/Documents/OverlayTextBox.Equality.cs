namespace Selmevex.Core.Framework.Documents
{
    public partial class OverlayTextBox
    {
        /// <summary>
        /// Two text boxes are equal when every stored value is equal, the owner fingerprint
        /// included.
        /// </summary>
        public bool Equals(IOverlayTextBox other)
        {
            if (other == null)
            {
                return false;
            }

            // The static Equals treats two nulls as equal, so unset values compare cleanly.
            return Equals(this.publishedName, other.PublishedName)
                && Equals(this.ownerComponent, other.OwnerComponent)
                && Equals(this.textBoxBoxType, other.TextBoxBoxType)
                && Equals(this.textBoxLeaderLineType, other.TextBoxLeaderLineType)
                && Equals(this.textBoxBorderWidth, other.TextBoxBorderWidth)
                && Equals(this.textBoxBorderColor, other.TextBoxBorderColor)
                && Equals(this.textBoxBackgroundColor, other.TextBoxBackgroundColor)
                && this.hasLeaderLine3dAnchorPoint == other.HasLeaderLine3dAnchorPoint
                && Equals(this.leaderLine3dAnchorPoint, other.LeaderLine3dAnchorPoint)
                && Equals(this.leaderLineEnd, other.LeaderLineEnd)
                && this.textBoxWidth.Equals(other.TextBoxWidth)
                && Equals(this.richText, other.RichText);
        }
    }
}
