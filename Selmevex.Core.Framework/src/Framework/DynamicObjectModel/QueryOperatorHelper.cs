/*
 * Translates query operators to the find panel's phrases and back, using one table for both
 * directions. The Equal and Column aliases share values with Equals and InColumn, so those entries
 * cover them too, and every declared operator round-trips.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>The texts the find panel shows for the query operators, and back.</summary>
    public static class QueryOperatorHelper
    {
        private static readonly Dictionary<QueryOperator, string> texts = new Dictionary<QueryOperator, string>
        {
            { QueryOperator.BeginsWith, "begins with" },
            { QueryOperator.Contains, "contains" },
            { QueryOperator.EndsWith, "ends with" },
            { QueryOperator.Equals, "equals" },
            { QueryOperator.GreaterThan, "is greater than" },
            { QueryOperator.HasColumnWithValue, "has column with value" },
            { QueryOperator.InColumn, "is in column" },
            { QueryOperator.IsEmpty, "is empty" },
            { QueryOperator.IsNull, "is not set" },
            { QueryOperator.LessThan, "is less than" },
            { QueryOperator.RegularExpression, "matches regular expression" },
        };

        public static string GetDisplayTextFromOperator(QueryOperator queryOperator)
        {
            string text;
            // Only a value outside the enum misses the table, and ToString then gives its number:
            // (QueryOperator)99 becomes "99".
            return texts.TryGetValue(queryOperator, out text) ? text : queryOperator.ToString();
        }

        /// <summary>The operator shown with the text; Contains for an unknown text.</summary>
        public static QueryOperator GetOperatorFromDisplayText(string displayText)
        {
            foreach (var pair in texts.Where(p => p.Value == displayText))
            {
                return pair.Key;
            }

            QueryOperator parsed;
            // Enum names such as "Equal" and numeric text such as "3" (Equals) also parse,
            // case-sensitively. Null or any other text gives Contains.
            return Enum.TryParse(displayText, out parsed) ? parsed : QueryOperator.Contains;
        }
    }
}
