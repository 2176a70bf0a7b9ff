namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// What to draw for a tolerance annotation: the annotation and the one text line of it to
    /// draw, or a negative line number for the whole annotation.
    /// </summary>
    public class GdtImageAnnotation
    {
        public GdtImageAnnotation(ICadGdtAnnotation gdt, int lineNumber)
        {
            Gdt = gdt;
            LineNumber = lineNumber;
        }

        public ICadGdtAnnotation Gdt { get; }

        public int LineNumber { get; }
    }
}
