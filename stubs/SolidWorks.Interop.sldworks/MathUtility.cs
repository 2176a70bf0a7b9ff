// Stand-in for the CAD system's math utility, transforms, points and vectors (IMathUtility,
// IMathTransform, IMathPoint, IMathVector). A transform's ArrayData holds 16 values: a 3x3 rotation
// by rows (0-8), a translation (9-11), a uniform scale (12) and three unused values; a point p maps
// to p * R * scale + t.
using System;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>Creates transforms, points and vectors.</summary>
    public interface IMathUtility
    {
        object CreateTransform(object arrayDataIn);
        object CreatePoint(object arrayDataIn);
        object CreateVector(object arrayDataIn);
        MathTransform ComposeTransform(object xAxis, object yAxis, object zAxis, object translation, double scale);
    }

    /// <summary>A rigid transform with uniform scale.</summary>
    public interface IMathTransform
    {
        object ArrayData { get; set; }
        object Multiply(object transformObjIn);
        object Inverse();
    }

    /// <summary>A transform (the class interface).</summary>
    public interface MathTransform : IMathTransform
    {
    }

    /// <summary>A point.</summary>
    public interface IMathPoint
    {
        object ArrayData { get; set; }
        object MultiplyTransform(object transformObjIn);
        object ConvertToVector();
        object Scale(double scaleFactor);
    }

    /// <summary>A vector.</summary>
    public interface IMathVector
    {
        /// <summary>
        /// This stub's vector offers only ArrayData, while the SolidWorks IMathVector also has
        /// operations such as Cross, Dot and GetLength.
        /// </summary>
        object ArrayData { get; set; }
    }

    /// <summary>The math utility of the application.</summary>
    public class SwMathUtility : IMathUtility
    {
        public object CreateTransform(object arrayDataIn) => new SwMathTransform((double[])arrayDataIn);

        public object CreatePoint(object arrayDataIn) => new SwMathPoint((double[])arrayDataIn);

        public object CreateVector(object arrayDataIn) => new SwMathVector((double[])arrayDataIn);

        public MathTransform ComposeTransform(object xAxis, object yAxis, object zAxis, object translation, double scale)
        {
            var x = (double[])((IMathVector)xAxis).ArrayData;
            var y = (double[])((IMathVector)yAxis).ArrayData;
            var z = (double[])((IMathVector)zAxis).ArrayData;
            var t = (double[])((IMathVector)translation).ArrayData;
            return new SwMathTransform(new[] { x[0], x[1], x[2], y[0], y[1], y[2], z[0], z[1], z[2], t[0], t[1], t[2], scale, 0, 0, 0 });
        }
    }

    /// <summary>A transform kept as its 16 values.</summary>
    public class SwMathTransform : MathTransform
    {
        private double[] data;

        public SwMathTransform(double[] data)
        {
            this.data = new double[16];
            Array.Copy(data, this.data, Math.Min(16, data.Length));
            if (data.Length < 13)
            {
                this.data[12] = 1;
            }
        }

        /// <summary>The identity transform.</summary>
        public static SwMathTransform Identity() => new SwMathTransform(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 });

        public object ArrayData
        {
            get => (double[])data.Clone();
            set => data = (double[])((double[])value).Clone();
        }

        /// <summary>Maps a point through this transform.</summary>
        public double[] Apply(double[] p)
        {
            var r = new double[3];
            for (int j = 0; j < 3; j++)
            {
                r[j] = (p[0] * data[j] + p[1] * data[3 + j] + p[2] * data[6 + j]) * data[12] + data[9 + j];
            }
            return r;
        }

        /// <summary>Maps a direction through the rotation only.</summary>
        public double[] ApplyDirection(double[] v)
        {
            var r = new double[3];
            for (int j = 0; j < 3; j++)
            {
                r[j] = v[0] * data[j] + v[1] * data[3 + j] + v[2] * data[6 + j];
            }
            return r;
        }

        /// <summary>This transform followed by the other one.</summary>
        public object Multiply(object transformObjIn)
        {
            // This accepts only the stub's own SwMathTransform, and any other MathTransform
            // implementation makes this cast throw InvalidCastException. SolidWorks instead
            // multiplies any transform object its math utility made.
            var other = (SwMathTransform)transformObjIn;
            var r = new double[16];
            for (int i = 0; i < 3; i++)
            {
                var row = other.ApplyDirection(new[] { data[3 * i], data[3 * i + 1], data[3 * i + 2] });
                Array.Copy(row, 0, r, 3 * i, 3);
            }
            var t = other.Apply(new[] { data[9], data[10], data[11] });
            Array.Copy(t, 0, r, 9, 3);
            r[12] = data[12] * other.data[12];
            return new SwMathTransform(r);
        }

        public object Inverse()
        {
            var r = new double[16];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    r[3 * i + j] = data[3 * j + i];
                }
            }
            double s = data[12] == 0 ? 1 : 1 / data[12];
            r[12] = s;
            for (int j = 0; j < 3; j++)
            {
                r[9 + j] = -(data[9] * r[j] + data[10] * r[3 + j] + data[11] * r[6 + j]) * s;
            }
            return new SwMathTransform(r);
        }
    }

    /// <summary>A point kept as its 3 values.</summary>
    public class SwMathPoint : IMathPoint
    {
        private double[] data;

        public SwMathPoint(double[] data)
        {
            this.data = (double[])data.Clone();
        }

        public object ArrayData
        {
            get => (double[])data.Clone();
            set => data = (double[])((double[])value).Clone();
        }

        /// <summary>
        /// The argument is cast to SwMathTransform in the same way, so only the stub's own
        /// transforms can be applied to a point here.
        /// </summary>
        public object MultiplyTransform(object transformObjIn) => new SwMathPoint(((SwMathTransform)transformObjIn).Apply(data));

        public object ConvertToVector() => new SwMathVector(data);

        public object Scale(double scaleFactor) => new SwMathPoint(new[] { data[0] * scaleFactor, data[1] * scaleFactor, data[2] * scaleFactor });
    }

    /// <summary>A vector kept as its 3 values.</summary>
    public class SwMathVector : IMathVector
    {
        private double[] data;

        public SwMathVector(double[] data)
        {
            this.data = (double[])data.Clone();
        }

        public object ArrayData
        {
            get => (double[])data.Clone();
            set => data = (double[])((double[])value).Clone();
        }
    }
}
