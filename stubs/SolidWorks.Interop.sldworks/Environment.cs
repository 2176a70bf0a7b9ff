// Stand-in for the CAD system's environment (IEnvironment): the drawing of its annotation symbols
// (GD&T, surface finish and weld symbols) as lines, arcs, circles, triangles and texts, by symbol
// name such as "<GTOL-PERP>". Symbols are defined by whoever sets up the application.
using System;
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>The environment of the application.</summary>
    public interface IEnvironment
    {
        object GetSymLines(string symbol);
        object GetSymArcs(string symbol);
        object GetSymCircles(string symbol);
        object GetSymTriangles(string symbol);
        object GetSymText(string symbol);
        object GetSymTextPoints(string symbol);
        object GetSymEdgeCounts(string symbol);
    }

    /// <summary>The drawing of one symbol, in symbol units.</summary>
    public class SwSymbol
    {
        public double[] Lines { get; set; }

        public double[] Arcs { get; set; }

        public double[] Circles { get; set; }

        public double[] Triangles { get; set; }

        public string[] Texts { get; set; }

        public double[] TextPoints { get; set; }

        /// <summary>How many lines, arcs, circles, triangles and texts the symbol has.</summary>
        public short[] EdgeCounts => new[]
        {
            (short)((Lines?.Length ?? 0) / 4), (short)((Arcs?.Length ?? 0) / 6), (short)((Circles?.Length ?? 0) / 3),
            (short)((Triangles?.Length ?? 0) / 6), (short)(Texts?.Length ?? 0)
        };
    }

    /// <summary>The environment of the stand-in: a library of symbols; an unknown symbol has nothing to draw (null).</summary>
    public class SwEnvironment : IEnvironment
    {
        public Dictionary<string, SwSymbol> Symbols { get; } = new Dictionary<string, SwSymbol>();

        private SwSymbol Get(string symbol) => symbol != null && Symbols.TryGetValue(symbol, out SwSymbol s) ? s : null;

        public object GetSymLines(string symbol) => Get(symbol)?.Lines;

        public object GetSymArcs(string symbol) => Get(symbol)?.Arcs;

        public object GetSymCircles(string symbol) => Get(symbol)?.Circles;

        public object GetSymTriangles(string symbol) => Get(symbol)?.Triangles;

        public object GetSymText(string symbol) => Get(symbol)?.Texts;

        public object GetSymTextPoints(string symbol) => Get(symbol)?.TextPoints;

        public object GetSymEdgeCounts(string symbol) => Get(symbol)?.EdgeCounts;
    }
}
