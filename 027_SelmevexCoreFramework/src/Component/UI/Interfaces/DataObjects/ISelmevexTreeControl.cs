using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    public interface ISelmevexTreeControl
    {
        void ClearHighlighting();

        /// <summary>Whether the tree takes input.</summary>
        bool Enabled { get; set; }

        event EventHandler<EventArgs> ColumnVisibilityChange;

        event EventHandler<EventArgs> FilterChanged;

        void HideColumnByFieldName(string fieldName);

        void HighlightOccurrence(int occurrenceId);

        bool IsFieldVisible(string fieldName);

        void RefreshHighlighting();

        void RefreshTreeFilter();

        void ShowColumnByFieldName(string fieldName);

        Func<ITreeObject, bool> TreeVisibilityFilter { get; set; }
    }
}
