/*
 * Thrown by the CSS parser for any rejected style name or value.
 */
using System;

namespace Selmevex.Core.Framework.Documents
{
	public class CssParserException : Exception
	{
		public CssParserException(string message)
			: base(message)
		{
		}
	}
}
