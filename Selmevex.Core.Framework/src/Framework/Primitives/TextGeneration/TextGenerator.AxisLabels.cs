namespace Selmevex.Core.Framework.Primitives.TextGeneration
{
    public static partial class TextGenerator
    {
        /// <summary>
        /// The text drawn at a compass axis for its label: the label without surrounding blanks,
        /// in capitals; an empty string for no label.
        /// </summary>
        public static string AxisCoordinateText(string compassAxisLabel)
        {
            return string.IsNullOrWhiteSpace(compassAxisLabel) ? string.Empty : compassAxisLabel.Trim().ToUpperInvariant();
        }
    }
}
