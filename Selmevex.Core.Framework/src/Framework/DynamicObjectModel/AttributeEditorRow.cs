using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>One attribute row of the attribute inspector: where it comes from, how it is edited and its shown value.</summary>
    public class AttributeEditorRow
    {
        public string ConnectorName { get; set; }

        /// <summary>The attribute's display name without blanks.</summary>
        public string AttributeFieldName { get; set; }

        public string ShortAttributeName { get; set; }

        /// <summary>The attribute id as text; the key of the row.</summary>
        public string FieldName { get; set; }

        public SelmevexSpecialEditorType EditorType { get; set; }

        public bool IsReadOnly { get; set; }

        public decimal? MinValue { get; set; }

        public decimal? MaxValue { get; set; }

        public Type DataType { get; set; }

        public bool IsModified { get; set; }

        public IList<object> EnumeratedValues { get; set; }

        public bool IsDeleted { get; set; }

        public object DisplayedValue { get; set; }

        /// <summary>Opens the attribute's detail editor.</summary>
        public System.Windows.Input.ICommand EditCommand { get; set; }
    }
}
