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

        /// <summary>The selection the tree shows and changes.</summary>
        IBasicSelection Selection { get; set; }

        /// <summary>Hands out the tree's rows.</summary>
        ITreeObjectProvider TreeObjectProvider { get; set; }

        ImageList ColumnsImageList { get; set; }

        ImageList SelectImageList { get; set; }

        /// <summary>The visible columns, as stored in the settings.</summary>
        string VisibleColumns { get; set; }

        bool DragAndDropEnabled { get; set; }

        /// <summary>What was cut or copied in the tree, or null when restructuring is off.</summary>
        CadTransformerClipboardInfo Clipboard { get; set; }

        ContextMenuStrip ContextMenuStrip { get; set; }

        event EventHandler<EventArgs> TreeDragDropOccurred;

        event EventHandler<SelmevexTreeDragDropEventArgs> TreeDragOverNode;

        /// <summary>Shows the action images of the given tool.</summary>
        void UpdateImageInfo(ECadCommandType newCommandType);

        void AddTheNameColumn(string fieldName);

        void AddNumberColumn(string caption, string fieldName, bool visible, int imageIndex);

        void AddTheImageColumn(string caption, string fieldName, bool visible, int imageIndex);

        void SetHighlightColor(Color color);

        void ExpandAll();

        /// <summary>Remembers which nodes are collapsed, for RestoreCollapsedNodes.</summary>
        void PreserveCollapsedNodeState();

        void RestoreCollapsedNodes();
    }
}
