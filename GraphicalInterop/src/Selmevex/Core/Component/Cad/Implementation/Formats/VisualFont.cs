namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	/// <summary>
	/// Defines the font used in solid text generation.
	/// </summary>
	public class VisualFont
	{
		/// <summary>
		/// Font height.
		/// </summary>
		public double fontHeight = 0.005;

		/// <summary>
		/// Name of the font.
		/// </summary>
		public string fontName = "";

		/// <summary>
		/// The spacing factor. Default value is 1.0. The higher the value, the wider the spacing between characters.
		/// </summary>
		public float spacingFactor = 1.0f;

		/// <summary>
		/// The width scaling factor. Default value is 1.0. The higher the value, the wider the font.
		/// </summary>
		public float widthScalingFactor = 1.0f;

		/// <summary>
		/// Leaves every field at its default value.
		/// </summary>
		public VisualFont()
		{
		}

		/// <summary>
		/// Constructor for the VisualFont class.
		/// </summary>
		/// <param name="fntHeight">Font height in the currently active unit of measurement for the document.</param>
		/// <param name="fntName">Name of the font.</param>
		/// <param name="spacFactor">The spacing factor. Default value is 1.0. The higher the value, the wider the spacing between characters.</param>
		/// <param name="widScalingFactor">The width scaling factor. Default value is 1.0. The higher the value, the wider the font.</param>
		public VisualFont(double fntHeight, string fntName, float spacFactor, float widScalingFactor)
		{
			// Values are stored as given, with no range checks; a null name or zero or negative
			// factors pass through.
			fontHeight     = fntHeight;
			fontName       = fntName;
			spacingFactor  = spacFactor;
			widthScalingFactor = widScalingFactor;
		}

		/// <summary>
		/// Copy constructor for the VisualFont class.
		/// </summary>
		/// <param name="existing">Existing font.</param>
		public VisualFont(VisualFont existing)
		{
			// Strings are immutable, so sharing fontName with the source does not link the two
			// fonts; a null existing throws NullReferenceException.
			fontHeight     = existing.fontHeight;
			fontName       = existing.fontName;
			spacingFactor  = existing.spacingFactor;
			widthScalingFactor = existing.widthScalingFactor;
		}
	}
}
