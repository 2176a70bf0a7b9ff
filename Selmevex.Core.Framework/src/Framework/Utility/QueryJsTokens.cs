using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Reserved words of the query script language.
    /// </summary>
    public static class QueryJsTokens
    {
        /// <summary>
        /// The built-in variables a script can read, such as the current record and page. They
        /// cannot be used as parameter names.
        /// </summary>
        public static readonly ISet<string> SpecialVariableNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "RECORD_NUMBER",
            "RECORD_COUNT",
            "RECORDS",
            "TABLE_ROW_NUMBER",
            "TABLE_ROW_COUNT",
            "PAGE_NUMBER",
            "PAGE_COUNT",
            "SETTINGS",
        };
    }
}
