// Stands in for SQL Server (see PgConnection): what PostgreSQL lacks of the SQL Server dialect its
// callers write.
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// Translates the SQL Server forms the callers use into PostgreSQL: a leading "select top(n)" becomes
    /// a closing "limit n", and [bracketed] names become quoted lower-case names. Text in single quotes is
    /// left alone.
    /// </summary>
    public static class SqlDialect
    {
        private static readonly Regex LeadingTop = new Regex(@"^\s*select\s+top\s*\(\s*([^)]+?)\s*\)\s*", RegexOptions.IgnoreCase);

        public static string ToPostgres(string sql)
        {
            string text = BracketsToQuotes(sql);
            Match top = LeadingTop.Match(text);
            if (top.Success)
            {
                text = "select " + text.Substring(top.Length).TrimEnd().TrimEnd(';') + " limit " + top.Groups[1].Value;
            }
            return text;
        }

        private static string BracketsToQuotes(string sql)
        {
            var sb = new StringBuilder(sql.Length);
            bool inLiteral = false;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    inLiteral = !inLiteral;
                }
                else if (c == '[' && !inLiteral)
                {
                    int close = sql.IndexOf(']', i + 1);
                    if (close > i)
                    {
                        sb.Append('"').Append(sql.Substring(i + 1, close - i - 1).ToLowerInvariant()).Append('"');
                        i = close;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
