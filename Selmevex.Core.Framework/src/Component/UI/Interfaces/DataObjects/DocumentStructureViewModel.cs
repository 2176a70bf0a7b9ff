using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// The document structure panel: a tree of the product's documents, the selected one (by
    /// entity id, -1 for none) and the ones the current query found, shown in the highlight colour.
    /// </summary>
    public class DocumentStructureViewModel : INotifyPropertyChanged
    {
        private int selectedNodeId = -1;
        // Boxed, so the view model's type loads where the WPF assemblies are absent (the find
        // controller that holds it runs headless in tests).
        private object highlightColor;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The root of the tree; its children are the documents.</summary>
        public TreeNodeModel TreeListModel { get; } = new TreeNodeModel();

        public int SelectedNodeId
        {
            get { return selectedNodeId; }
            set
            {
                if (selectedNodeId == value)
                {
                    return;
                }
                selectedNodeId = value;
                foreach (var node in AllNodes().OfType<DocumentNodeTreeModel>())
                {
                    node.SetSelected(node.Id == value);
                }
                OnPropertyChanged();
            }
        }

        public Color HighlightColor
        {
            get { return highlightColor is Color color ? color : default(Color); }
            set
            {
                highlightColor = value;
                OnPropertyChanged();
            }
        }

        /// <summary>The number of nodes under the root, at every depth.</summary>
        public int TotalNodeCount
        {
            get { return AllNodes().Count(); }
        }

        /// <summary>Highlights the documents with the given ids and no others.</summary>
        public void SetHighlightedEntities(IEnumerable<int> entityIds)
        {
            var ids = new HashSet<int>(entityIds ?? Enumerable.Empty<int>());
            foreach (var node in AllNodes().OfType<DocumentNodeTreeModel>())
            {
                node.IsHighlighted = ids.Contains(node.Id);
            }
        }

        private IEnumerable<TreeNodeModel> AllNodes()
        {
            var pending = new Stack<TreeNodeModel>(TreeListModel.Children);
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                yield return node;
                foreach (var child in node.Children)
                {
                    pending.Push(child);
                }
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
