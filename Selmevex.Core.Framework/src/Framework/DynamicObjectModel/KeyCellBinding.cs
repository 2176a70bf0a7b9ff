using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Binds something to the row of a table whose cell in the given column holds the key value.
    /// A binding without a column is empty.
    /// </summary>
    [Serializable]
    public class KeyCellBinding
    {
        public KeyCellBinding(string columnName, LinkingText keyValue)
        {
            ColumnName = columnName;
            KeyValue = keyValue;
        }

        public string ColumnName { get; }

        public LinkingText KeyValue { get; }

        public bool IsEmpty => string.IsNullOrEmpty(ColumnName);

        /// <summary>True when the table has the column and a row whose cell in it holds the key value.</summary>
        public bool IsValid(System.Data.DataTable table)
        {
            if (table == null || IsEmpty || !table.Columns.Contains(ColumnName))
            {
                return false;
            }

            foreach (System.Data.DataRow row in table.Rows)
            {
                if (Equals(LinkingText.From(row[ColumnName]), KeyValue))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
