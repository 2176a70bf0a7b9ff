/*
 * An exception that carries an integer index next to its message; the index is set once by the
 * constructor and read through SourceIndex.
 */
using System;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class QueryJsException : Exception
    {
        private readonly int sourceIndex;

        /// <summary>
        /// The index is stored as given, with no range check, so negative values pass through
        /// unchanged.
        /// </summary>
        public QueryJsException(int sourceIndex, string message)
            : base(message)
        {
            this.sourceIndex = sourceIndex;
        }

        public int SourceIndex
        {
            get { return this.sourceIndex; }
        }
    }
}
