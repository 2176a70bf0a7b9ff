/*
 * Holds the state the queries panel binds to: the selected query, the recipe and view query lists,
 * and flags that enable editing. A controller supplies the behavior by assigning commands and
 * callbacks after construction. Nothing here runs them, and each stays null until it is assigned.
 * Each flag setter calls OnPropertyChanged on every assignment, even one that leaves the value
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// The queries panel: the find statements of the selected query, the recipe and view query lists and the query commands its controller plugs in.
    /// </summary>
    public class QueryViewModel : FindViewModel
    {
        private QueryListItem selectedQuery;

        public QueryListItem SelectedQuery
        {
            get { return selectedQuery; }
            set
            {
                selectedQuery = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// These are get-only, so the list instances never change and bound views keep them. Their
        /// contents change in place, and BindingList reports each change through ListChanged.
        /// </summary>
        public BindingList<QueryListItem> RecipeQueries { get; } = new BindingList<QueryListItem>();

        public BindingList<QueryListItem> ViewQueries { get; } = new BindingList<QueryListItem>();

        /// <summary>
        /// Starts false, like the other edit flags here, so editing stays off until the controller
        /// enables it.
        /// </summary>
        private bool canEditQuery;

        public bool CanEditQuery
        {
            get { return canEditQuery; }
            set
            {
                canEditQuery = value;
                OnPropertyChanged();
            }
        }

        private bool initializingQueryLists;

        public bool InitializingQueryLists
        {
            get { return initializingQueryLists; }
            set
            {
                initializingQueryLists = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Input.ICommand AddRecipeQueryCommand { get; set; }

        public System.Windows.Input.ICommand AddViewQueryCommand { get; set; }

        public System.Windows.Input.ICommand DuplicateRecipeQueryCommand { get; set; }

        public System.Windows.Input.ICommand DuplicateViewQueryCommand { get; set; }

        public System.Windows.Input.ICommand ClearReorganizeActionCommand { get; set; }

        public System.Windows.Input.ICommand ClearAttributesActionCommand { get; set; }

        public System.Windows.Input.ICommand ClearSimplifyActionCommand { get; set; }

        public System.Windows.Input.ICommand ClearGenerateInspectionCharacteristicCommand { get; set; }

        /// <summary>
        /// Visibility.Visible is the enum's zero value, so this starts visible until the controller
        /// sets Collapsed or Hidden.
        /// </summary>
        private Visibility clearGenerateInspectionCharacteristicVisibility;

        public Visibility ClearGenerateInspectionCharacteristicVisibility
        {
            get { return clearGenerateInspectionCharacteristicVisibility; }
            set
            {
                clearGenerateInspectionCharacteristicVisibility = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Input.ICommand UpdateQueryCommand { get; set; }

        public System.Windows.Input.ICommand RenameRecipeQueryCommand { get; set; }

        public System.Windows.Input.ICommand RenameViewQueryCommand { get; set; }

        public System.Windows.Input.ICommand ToggleLogNumberOfResultsCommand { get; set; }

        public System.Windows.Input.ICommand DeleteQueryCommand { get; set; }

        /// <summary>
        /// These are plain delegates rather than commands, and they stay null until the controller
        /// assigns them.
        /// </summary>
        public Action RefreshSavedQueries { get; set; }

        /// <summary>
        /// Receives two list items; what it does with them is up to the assigned delegate.
        /// </summary>
        public Action<QueryListItem, QueryListItem> Reorder { get; set; }

        private bool canEdit;

        public bool CanEdit
        {
            get { return canEdit; }
            set
            {
                canEdit = value;
                OnPropertyChanged();
            }
        }
    }
}
