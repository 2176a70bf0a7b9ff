using System;
using System.ComponentModel;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// What the 3D view currently shows (the "ViewSelection" container variable): a named view, an
    /// animation frame (its sequence and the view the frame contains) or a view occurrence of the
    /// tree, which was chosen last, and whether the shown view or frame has unsaved changes.
    /// </summary>
    public class ViewSelection : INotifyPropertyChanged
    {
        /// <summary>Which kind of item was chosen last.</summary>
        public enum SelectionType
        {
            None,
            View,
            NamedView = View,
            /// <summary>A named view the user picked.</summary>
            User = View,
            Animation,
            TreeView
        }

        private ViewId viewId = ViewId.InvalidId;
        private AnimationSequenceId animationSequenceId = AnimationSequenceId.InvalidId;
        private ViewId animationFrameContainedViewId = ViewId.InvalidId;
        private bool isViewDirty;
        private bool isAnimationFrameDirty;

        public event PropertyChangedEventHandler PropertyChanged;

        public SelectionType LatestSelectionType { get; private set; }

        /// <summary>The named view shown; setting a valid id makes it the latest selection.</summary>
        public ViewId ViewId
        {
            get { return viewId; }
            set
            {
                viewId = value ?? ViewId.InvalidId;
                if (viewId != ViewId.InvalidId)
                {
                    LatestSelectionType = SelectionType.View;
                }
                else if (LatestSelectionType == SelectionType.View)
                {
                    LatestSelectionType = SelectionType.None;
                }

                OnPropertyChanged("ViewId");
            }
        }

        /// <summary>The occurrence whose view (chosen in the tree) is shown.</summary>
        public int ParentOccurrenceId { get; private set; }

        public AnimationSequenceId AnimationSequenceId
        {
            get { return animationSequenceId; }
        }

        public ViewId AnimationFrameContainedViewId
        {
            get { return animationFrameContainedViewId; }
        }

        public bool IsViewDirty
        {
            get { return isViewDirty; }
            set
            {
                isViewDirty = value;
                OnPropertyChanged("IsViewDirty");
            }
        }

        public bool IsAnimationFrameDirty
        {
            get { return isAnimationFrameDirty; }
            set
            {
                isAnimationFrameDirty = value;
                OnPropertyChanged("IsAnimationFrameDirty");
            }
        }

        /// <summary>Shows an animation frame; invalid ids clear the frame selection.</summary>
        public void SetSelectedAnimationFrame(AnimationSequenceId sequenceId, ViewId frameContainedViewId)
        {
            animationSequenceId = sequenceId ?? AnimationSequenceId.InvalidId;
            animationFrameContainedViewId = frameContainedViewId ?? ViewId.InvalidId;
            if (animationSequenceId != AnimationSequenceId.InvalidId && animationFrameContainedViewId != ViewId.InvalidId)
            {
                LatestSelectionType = SelectionType.Animation;
            }
            else if (LatestSelectionType == SelectionType.Animation)
            {
                LatestSelectionType = SelectionType.None;
            }

            OnPropertyChanged("AnimationSequenceId");
            OnPropertyChanged("AnimationFrameContainedViewId");
        }

        /// <summary>Shows the view of an occurrence chosen in the tree.</summary>
        public void SetTreeViewId(ViewId treeViewId, int parentOccurrenceId)
        {
            ParentOccurrenceId = parentOccurrenceId;
            viewId = treeViewId ?? ViewId.InvalidId;
            LatestSelectionType = viewId != ViewId.InvalidId ? SelectionType.TreeView : SelectionType.None;
            OnPropertyChanged("ViewId");
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
