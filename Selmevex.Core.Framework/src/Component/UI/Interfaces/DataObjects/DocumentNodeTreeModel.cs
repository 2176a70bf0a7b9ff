namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// A document (or document page) of the document structure panel, known by its entity id.
    /// Selecting it makes it the panel's selected node.
    /// </summary>
    public class DocumentNodeTreeModel : TreeNodeModel
    {
        private readonly DocumentStructureViewModel owner;
        private bool isSelected;
        private bool isHighlighted;

        public DocumentNodeTreeModel(int id, DocumentStructureViewModel owner)
        {
            Id = id;
            this.owner = owner;
        }

        public int Id { get; }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                SetSelected(value);
                if (value)
                {
                    owner.SelectedNodeId = Id;
                }
            }
        }

        /// <summary>True when the current query found the document.</summary>
        public bool IsHighlighted
        {
            get { return isHighlighted; }
            set
            {
                isHighlighted = value;
                OnPropertyChanged();
            }
        }

        internal void SetSelected(bool value)
        {
            if (isSelected != value)
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
