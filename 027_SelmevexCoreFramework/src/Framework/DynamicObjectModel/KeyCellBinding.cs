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
    }
}
