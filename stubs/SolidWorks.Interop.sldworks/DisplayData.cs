// Stand-in for the CAD system's display data of an annotation (IDisplayData / DisplayData): the
// lines, arcs, arrowheads, texts and other primitives an annotation is drawn with, in model
// coordinates, each kept as the array of values the CAD system returns for it.
using System;
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>What an annotation is drawn with.</summary>
    public interface IDisplayData
    {
        int GetLineCount();
        object GetLineAtIndex3(int index);
        int GetTextCount();
        string GetTextAtIndex(int index);
        object GetTextPositionAtIndex(int index);
    }

    /// <summary>What an annotation is drawn with (the class interface).</summary>
    public interface DisplayData : IDisplayData
    {
        int GetArcCount();
        object GetArcAtIndex2(int index);
        int GetArrowHeadCount();
        object GetArrowHeadAtIndex(int index);
        int GetEllipseCount();
        object GetEllipseAtIndex2(int index);
        int GetParabolaCount();
        object GetParabolaAtIndex(int index);
        int GetPointCount();
        object GetPointAtIndex(int index);
        int GetPolygonCount();
        object GetPolygonAtIndex(int index);
        int GetPolyLineCount();
        object GetPolylineAtIndex2(int index);
        int GetTriangleCount();
        object GetTriangleAtIndex(int index);
        string GetTextFontAtIndex(int index);
        double GetTextHeightAtIndex(int index);
        int GetTextInvertAtIndex(int index);
    }

    /// <summary>A text of display data: the string, its position, font, height and whether it is mirrored.</summary>
    public class SwDisplayText
    {
        public string Text { get; set; } = string.Empty;

        public double[] Position { get; set; } = new double[3];

        public string Font { get; set; } = "Arial";

        public double Height { get; set; } = 0.0035;

        public bool Invert { get; set; }
    }

    /// <summary>Display data of the stand-in: primitives by kind.</summary>
    public class SwDisplayData : DisplayData
    {
        /// <summary>Lines as the CAD system gives them: colour, line type, style and weight, start (x, y, z), end (x, y, z).</summary>
        public List<double[]> Lines { get; } = new List<double[]>();

        public List<double[]> Arcs { get; } = new List<double[]>();

        public List<double[]> ArrowHeads { get; } = new List<double[]>();

        public List<double[]> Ellipses { get; } = new List<double[]>();

        public List<double[]> Parabolas { get; } = new List<double[]>();

        public List<double[]> Points { get; } = new List<double[]>();

        public List<double[]> Polygons { get; } = new List<double[]>();

        public List<double[]> Polylines { get; } = new List<double[]>();

        public List<double[]> Triangles { get; } = new List<double[]>();

        public List<SwDisplayText> Texts { get; } = new List<SwDisplayText>();

        private static object At(List<double[]> list, int index) => index >= 0 && index < list.Count ? list[index].Clone() : null;

        public int GetLineCount() => Lines.Count;

        public object GetLineAtIndex3(int index) => At(Lines, index);

        public int GetArcCount() => Arcs.Count;

        public object GetArcAtIndex2(int index) => At(Arcs, index);

        public int GetArrowHeadCount() => ArrowHeads.Count;

        public object GetArrowHeadAtIndex(int index) => At(ArrowHeads, index);

        public int GetEllipseCount() => Ellipses.Count;

        public object GetEllipseAtIndex2(int index) => At(Ellipses, index);

        public int GetParabolaCount() => Parabolas.Count;

        public object GetParabolaAtIndex(int index) => At(Parabolas, index);

        public int GetPointCount() => Points.Count;

        public object GetPointAtIndex(int index) => At(Points, index);

        public int GetPolygonCount() => Polygons.Count;

        public object GetPolygonAtIndex(int index) => At(Polygons, index);

        public int GetPolyLineCount() => Polylines.Count;

        public object GetPolylineAtIndex2(int index) => At(Polylines, index);

        public int GetTriangleCount() => Triangles.Count;

        public object GetTriangleAtIndex(int index) => At(Triangles, index);

        public int GetTextCount() => Texts.Count;

        public string GetTextAtIndex(int index) => index < Texts.Count ? Texts[index].Text : null;

        public object GetTextPositionAtIndex(int index) => index < Texts.Count ? Texts[index].Position.Clone() : null;

        public string GetTextFontAtIndex(int index) => index < Texts.Count ? Texts[index].Font : null;

        public double GetTextHeightAtIndex(int index) => index < Texts.Count ? Texts[index].Height : 0;

        /// <summary>1 when the text is drawn mirrored, else 0.</summary>
        public int GetTextInvertAtIndex(int index) => index < Texts.Count && Texts[index].Invert ? 1 : 0;
    }
}
