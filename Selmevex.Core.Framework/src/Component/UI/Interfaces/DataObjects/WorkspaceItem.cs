/*
 * Holds the state of one workspace panel item and raises PropertyChanged so bound views refresh.
 * The parent, full name, command arguments, icon path and the update and refresh flags are fixed
 * by the constructor. ShortName, ErrorText, the two path-change switches and SelectedFormat can be
 * set, and each setter raises the event for its own name. HasError is derived from ErrorText, so
 * the ErrorText setter raises the event for HasError as well.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// One import, export, attribute or plug-in action of the workspace panel: its names, the
    /// recipe arguments behind it, its icon, its sub-items and its state switches.
    /// </summary>
    public class WorkspaceItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the properties whose setters notify. errorText and selectedFormat
        /// start null, so a new item has no error and no chosen format.
        /// </summary>
        private string shortName;
        private string errorText;
        private bool hasImportedAttributes;
        private bool isChangeToAbsolutePathEnabled;
        private bool isChangeToRelativePathEnabled;
        private WorkspaceFormat selectedFormat;

        public WorkspaceItem(WorkspaceViewModel parent, string shortName, string fullName, ICommandArgs args, bool isUpdateable, string iconRelativePath, bool canBeRefreshed)
        {
            Parent = parent;
            // The field is written directly, so building the item raises no PropertyChanged.
            this.shortName = shortName;
            FullName = fullName;
            CommandArgs = args;
            IsUpdateable = isUpdateable;
            IconRelativePath = iconRelativePath;
            CanBeRefreshed = canBeRefreshed;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The workspace panel the item is listed in.</summary>
        public WorkspaceViewModel Parent { get; private set; }

        /// <summary>The recipe arguments of the action.</summary>
        public ICommandArgs CommandArgs { get; private set; }

        /// <summary>The file (or name) of the action in full.</summary>
        public string FullName { get; private set; }

        public bool IsUpdateable { get; private set; }

        public string IconRelativePath { get; private set; }

        public bool CanBeRefreshed { get; private set; }

        /// <summary>
        /// Created once and never replaced, so a binding to it stays attached. The BindingList
        /// reports added and removed sub-items on its own.
        /// </summary>
        public BindingList<WorkspaceSubItem> SubItems { get; } = new BindingList<WorkspaceSubItem>();

        public string ShortName
        {
            get { return shortName; }
            set
            {
                shortName = value;
                // The old value is not compared, so every assignment raises the event, even one
                // that keeps the same text.
                OnPropertyChanged();
            }
        }

        /// <summary>What is wrong with the action, empty when nothing.</summary>
        public string ErrorText
        {
            get { return errorText; }
            set
            {
                errorText = value;
                OnPropertyChanged();
                // HasError has no setter, so its change is announced here by name. Setting ""
                // makes HasError false, while setting any non-empty message makes it true.
                OnPropertyChanged(nameof(HasError));
            }
        }

        public bool HasError
        {
            // Null and empty both count as no error.
            get { return !string.IsNullOrEmpty(errorText); }
        }

        public bool HasImportedAttributes
        {
            get { return hasImportedAttributes; }
            set
            {
                hasImportedAttributes = value;
                OnPropertyChanged();
            }
        }

        public bool IsChangeToAbsolutePathEnabled
        {
            get { return isChangeToAbsolutePathEnabled; }
            set
            {
                isChangeToAbsolutePathEnabled = value;
                OnPropertyChanged();
            }
        }

        public bool IsChangeToRelativePathEnabled
        {
            get { return isChangeToRelativePathEnabled; }
            set
            {
                isChangeToRelativePathEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>The format the file is read or written with.</summary>
        public WorkspaceFormat SelectedFormat
        {
            get { return selectedFormat; }
            set
            {
                selectedFormat = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, for example "ShortName" from the
        /// ShortName setter. The ErrorText setter passes "HasError" explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
