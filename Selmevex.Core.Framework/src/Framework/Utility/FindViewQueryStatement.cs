/*
 * View-model of one row of the find panel, bound to controls through INotifyPropertyChanged. Each
 * settable property stores its value and then raises PropertyChanged with its own name. Setters
 * never compare with the old value, so assigning the same value still notifies. No setter changes
 * another property, so Attribute and AttributeName, or ShowSearchText and ShowTableColumns, stay
 * as the caller sets them. The exposed lists raise their own ListChanged events, and editing their
 * contents does not raise PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// One line of the find panel: logical operator, relationship, object type, attribute, operator and the text or column it tests.
    /// </summary>
    public class FindViewQueryStatement : INotifyPropertyChanged
    {
        /// <summary>
        /// Null lists become empty ones so bindings never see null; given lists are kept by
        /// reference and shared with the caller. viewModel is stored without a check.
        /// </summary>
        public FindViewQueryStatement(FindViewModel viewModel, BindingList<FindViewSimpleListItem> availableTypes, BindingList<FindViewSimpleListItem> availableRelationships)
        {
            ViewModel = viewModel;
            AvailableTypes = availableTypes ?? new BindingList<FindViewSimpleListItem>();
            AvailableRelationships = availableRelationships ?? new BindingList<FindViewSimpleListItem>();
        }

        /// <summary>The find panel the statement belongs to.</summary>
        public FindViewModel ViewModel { get; private set; }

        /// <summary>
        /// Set only in the constructor, so the list object stays the same for the row's lifetime.
        /// </summary>
        public BindingList<FindViewSimpleListItem> AvailableTypes { get; private set; }

        public BindingList<FindViewSimpleListItem> AvailableRelationships { get; private set; }

        private string queryOperator;

        public string QueryOperator
        {
            get { return queryOperator; }
            // Null is accepted and announced like any other value.
            set
            {
                queryOperator = value;
                OnPropertyChanged();
            }
        }

        private bool showSearchText;

        public bool ShowSearchText
        {
            get { return showSearchText; }
            set
            {
                showSearchText = value;
                OnPropertyChanged();
            }
        }

        private bool showTableColumns;

        public bool ShowTableColumns
        {
            get { return showTableColumns; }
            set
            {
                showTableColumns = value;
                OnPropertyChanged();
            }
        }

        private FindViewSimpleListItem selectedObjectType;

        public FindViewSimpleListItem SelectedObjectType
        {
            get { return selectedObjectType; }
            set
            {
                selectedObjectType = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Created empty with the row and get-only; fill or clear it in place, because a bound
        /// control keeps this instance.
        /// </summary>
        public BindingList<string> EnumeratedValues { get; } = new BindingList<string>();

        private FindViewAttribute attribute;

        public FindViewAttribute Attribute
        {
            get { return attribute; }
            set
            {
                attribute = value;
                OnPropertyChanged();
            }
        }

        private string attributeName;

        public string AttributeName
        {
            get { return attributeName; }
            set
            {
                attributeName = value;
                OnPropertyChanged();
            }
        }

        private FindViewSimpleListItem relationship;

        public FindViewSimpleListItem Relationship
        {
            get { return relationship; }
            set
            {
                relationship = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stored as given; the class does not work out whether the row is first.
        /// </summary>
        private bool isFirst;

        public bool IsFirst
        {
            get { return isFirst; }
            set
            {
                isFirst = value;
                OnPropertyChanged();
            }
        }

        private string logicalOperator;

        public string LogicalOperator
        {
            get { return logicalOperator; }
            set
            {
                logicalOperator = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Held as text; the class gives it no meaning of its own.
        /// </summary>
        private string not;

        public string Not
        {
            get { return not; }
            set
            {
                not = value;
                OnPropertyChanged();
            }
        }

        private string searchText;

        public string SearchText
        {
            get { return searchText; }
            set
            {
                searchText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Created empty like EnumeratedValues; nothing here fills it or ties it to Attribute.
        /// </summary>
        public BindingList<FindViewAttribute> AvailableAttributes { get; } = new BindingList<FindViewAttribute>();

        private FindViewTableColumn columnSpecification;

        public FindViewTableColumn ColumnSpecification
        {
            get { return columnSpecification; }
            set
            {
                columnSpecification = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Independent of ShowRightParenthesis, so a row may show both, either or neither.
        /// </summary>
        private bool showLeftParenthesis;

        /// <summary>Shows a bracket at this end of an "or" group of statements.</summary>
        public bool ShowLeftParenthesis
        {
            get { return showLeftParenthesis; }
            set
            {
                showLeftParenthesis = value;
                OnPropertyChanged();
            }
        }

        private bool showRightParenthesis;

        /// <summary>Shows a bracket at this end of an "or" group of statements.</summary>
        public bool ShowRightParenthesis
        {
            get { return showRightParenthesis; }
            set
            {
                showRightParenthesis = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Raised on the thread that runs the setter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass nothing; with no
        /// subscribers the null-conditional call does nothing.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
