/*
 * Converts a process planning table (rows with Level, Step and Description) to indented text and
 * back. ConvertToText writes one line per row, with Level minus one leading tabs, then the step,
 * then an optional " Description=" part. ConvertToTable reads that layout back, rebuilding Level
 * from the tab count. The two methods use the same layout, so a table's text can be parsed into a
 * table again.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.Controllers
{
    /// <summary>
    /// A class that converts a datatable from a process planning table to a textual format for easy user readability, 
    //  with linking transforms.
    /// </summary>
    public static class ProcessPlanningTableTextConverter
    {
        /// <summary>
        /// Returns null for a null table and an empty string for a table with no rows. An optional
        /// transform may rewrite each step as LinkingText; a null result from it adds nothing for
        /// that step.
        /// </summary>
        public static string ConvertToText(DataTable processPlanningTable, Func<LinkingText, LinkingText> modifyName = null)
        {
            if (processPlanningTable == null)
            {
                return null;
            }


            string result = "";

            for (int i = 0; i < processPlanningTable.Rows.Count; i++)
            {
                DataRow row = processPlanningTable.Rows[i];

                // Level 1 gets no tab and Level 3 gets two. A Level that is not a boxed int fails
                // the cast.
                for(int t = 1; t < (int)row["Level"]; t++)
                {
                    result += "\t";
                }

                string step = row["Step"].ToString();
                if(modifyName != null)
                {
                    result += modifyName((LinkingText)step)?.ToString();
                }
                else
                {
                    result += step;
                }

                string description = row["Description"].ToString();
                if (!String.IsNullOrEmpty(description))
                {
                    result += " Description=" + description;
                }

                // The separator goes only between rows, so the text has no trailing line break.
                if(i+1 < processPlanningTable.Rows.Count)
                {
                    result += "\r\n";
                }
            }

            return result;
        }


        public static DataTable ConvertToTable(string text)
        {
            if (text == null)
            {
                return null;
            }


            // Blank lines are dropped, so they never become rows.
            string[] rows = text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Regex rx = new Regex(@"([ \t]+Description[ \t]*=[ \t]*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            DataTable result = new DataTable();
            result.Columns.Add("Level", typeof(int));
            result.Columns.Add("Description", typeof(LinkingText));
            result.Columns.Add("Step", typeof(LinkingText));

            foreach (var rowText in rows)
            {
                DataRow row = result.NewRow();

                int level = 1;
                int stepStart = 0;

                // Each leading tab raises the level by one, so "\t\tCut Description=Rough" becomes
                // Level 3, Step "Cut" and Description "Rough".
                for(int i = 0; i < rowText.Length; i++)
                {
                    if (rowText[i] == '\t')
                    {
                        level++;
                        continue;
                    }
                    else
                    {
                        stepStart = i;
                        break;
                    }
                }
                row["Level"] = level;

                var match = rx.Match(rowText, stepStart);

                // A failed match has no captures. In that case the whole trimmed remainder is the
                // step and the description is empty.
                if (match.Captures.Count == 1)
                {
                    row["Step"] = new LinkingText(rowText.Substring(stepStart, match.Captures[0].Index - stepStart));
                    row["Description"] = new LinkingText(rowText.Substring(match.Captures[0].Index + match.Captures[0].Length).Trim());
                }
                else
                {
                    row["Step"] = new LinkingText(rowText.Substring(stepStart).Trim());
                    row["Description"] = new LinkingText("");
                }

                result.Rows.Add(row);
            }

            return result;
        }
    }

}
