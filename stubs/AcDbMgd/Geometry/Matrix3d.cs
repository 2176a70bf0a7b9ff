// Stand-in for the CAD system's database API: a 4x4 transform acting on column vectors.
using System;
using System.Globalization;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// A 4x4 transform held row by row; the translation is the last column (elements 3, 7 and 11)
    /// and the axes are the first three columns.
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[] elements;

        /// <summary>
        /// Takes 16 values, row by row.
        /// </summary>
        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16)
            {
                throw new Runtime.Exception("eInvalidInput");
            }
            elements = (double[])data.Clone();
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        /// <summary>
        /// A pure translation from the origin to the point.
        /// </summary>
        public static Matrix3d Displacement(Point3d to)
        {
            return new Matrix3d(new double[] { 1, 0, 0, to.X, 0, 1, 0, to.Y, 0, 0, 1, to.Z, 0, 0, 0, 1 });
        }

        private double[] Elements => elements ?? Identity.elements;

        /// <summary>
        /// The image of the world origin and axes under this transform.
        /// </summary>
        public CoordinateSystem3d CoordinateSystem3d
        {
            get
            {
                double[] e = Elements;
                return new CoordinateSystem3d(
                    new Point3d(e[3], e[7], e[11]),
                    new Vector3d(e[0], e[4], e[8]),
                    new Vector3d(e[1], e[5], e[9]),
                    new Vector3d(e[2], e[6], e[10]));
            }
        }

        /// <summary>
        /// The 16 values row by row, culture-neutral, as the drawing file keeps them.
        /// </summary>
        internal string ToText()
        {
            return string.Join(" ", Elements.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
        }

        internal static Matrix3d FromText(string text)
        {
            return new Matrix3d(text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
        }
    }
}
