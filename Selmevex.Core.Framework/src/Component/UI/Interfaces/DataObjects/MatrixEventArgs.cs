using System;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// Sent by the renderer when the placement widget moved: where it is now.
    /// </summary>
    public class MatrixEventArgs : EventArgs
    {
        /// <summary>
        /// The widget's placement.
        /// </summary>
        public readonly Matrix4x4 matrix;

        public MatrixEventArgs(Matrix4x4 matrix)
        {
            this.matrix = matrix;
        }
    }
}
