using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// One row of the process plan as the process planning tab shows it: a step of the work
    /// instruction table, its place in the step tree and the marks the tab draws on it.
    /// </summary>
    public class ProcessStep : INotifyPropertyChanged
    {
        private bool hasAnimation;
        private bool hasAnimationProblem;
        private bool hasBadAssignment;
        private bool isBadName;
        private bool isExpanded;
        private bool isHighlighted;
        private int actualLevel;

        /// <param name="viewModel">The tab's view model.</param>
        /// <param name="process">The step's name (its first column's value).</param>
        /// <param name="userSpecifiedLevel">The level the table gives the step.</param>
        /// <param name="index">The step's row in the flattened step list.</param>
        /// <param name="hasAssignments">True when occurrences are assigned to the step.</param>
        /// <param name="sourceColumnName">The table column the step's name comes from.</param>
        /// <param name="description">The step's other cells, shown after its name.</param>
        /// <param name="useThisCamera">True when the step has its own scene (camera) information.</param>
        public ProcessStep(ProcessPlanningViewModel viewModel, LinkingText process, int userSpecifiedLevel, int index,
            bool hasAssignments, string sourceColumnName, LinkingText description,
            bool useThisCamera)
        {
            ViewModel = viewModel;
            Process = process;
            UserSpecifiedLevel = userSpecifiedLevel;
            actualLevel = userSpecifiedLevel;
            Index = index;
            HasAssignments = hasAssignments;
            SourceColumnName = sourceColumnName;
            Description = description == null ? string.Empty : description.ToString();
            UseThisCamera = useThisCamera;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ProcessPlanningViewModel ViewModel { get; }

        public LinkingText Process { get; }

        public int UserSpecifiedLevel { get; }

        public int Index { get; }

        public bool HasAssignments { get; }

        public string SourceColumnName { get; }

        public string Description { get; }

        public bool UseThisCamera { get; }

        /// <summary>
        /// The sub-steps, in table order.
        /// </summary>
        public ObservableCollection<ProcessStep> Children { get; } = new ObservableCollection<ProcessStep>();

        /// <summary>
        /// The level the step ends up at in the tree (a level the table skips is closed up).
        /// </summary>
        public int ActualLevel
        {
            get { return actualLevel; }
            set { Set(ref actualLevel, value, nameof(ActualLevel)); }
        }

        public bool HasAnimation
        {
            get { return hasAnimation; }
            set { Set(ref hasAnimation, value, nameof(HasAnimation)); }
        }

        public bool HasAnimationProblem
        {
            get { return hasAnimationProblem; }
            set { Set(ref hasAnimationProblem, value, nameof(HasAnimationProblem)); }
        }

        /// <summary>
        /// Set when occurrences are assigned to a step that has sub-steps.
        /// </summary>
        public bool HasBadAssignment
        {
            get { return hasBadAssignment; }
            set { Set(ref hasBadAssignment, value, nameof(HasBadAssignment)); }
        }

        public bool IsBadName
        {
            get { return isBadName; }
            set { Set(ref isBadName, value, nameof(IsBadName)); }
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set { Set(ref isExpanded, value, nameof(IsExpanded)); }
        }

        public bool IsHighlighted
        {
            get { return isHighlighted; }
            set { Set(ref isHighlighted, value, nameof(IsHighlighted)); }
        }

        public void AddChild(ProcessStep child)
        {
            Children.Add(child);
        }

        public override string ToString()
        {
            return Process?.ToString() ?? string.Empty;
        }

        private void Set<T>(ref T field, T value, string propertyName)
        {
            if (!Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
