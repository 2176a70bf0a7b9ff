/*
 * Signals style text the parser rejects; ParseBorder catches it to try the next token form.
 */
using System;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class CssParserException : Exception
    {
        public CssParserException(string message)
            : base(message)
        {
        }
    }
}
