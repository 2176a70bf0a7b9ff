using System;

namespace Selmevex.Core.Framework.Documents
{
	/// <summary>
	/// Exception raised when a query script expression is invalid.
	/// Carries the source index of the position that triggered the exception.
	/// </summary>
	public class QueryJsException : Exception
	{
		/// <summary>
		/// Index into the source text where the error was detected.
		/// </summary>
		public int SourceIndex { get; }

		/// <summary>
		/// Constructs an exception with a message and the source index of the offending position.
		/// </summary>
		/// <param name="sourceIndex">Index into the source text.</param>
		/// <param name="message">Human-readable description of the error.</param>
		public QueryJsException(int sourceIndex, string message) : base(message)
		{
			// Stored as given, with no range check, so callers reading SourceIndex should not
			// assume it falls within the script text; a negative or past-the-end value passes
			// through unchanged.
			SourceIndex = sourceIndex;
		}
	}
}
