/*
 * Holds the find panel's state for binding: the query statements, the choices its drop-downs
 * offer, and delegates and commands that a controller plugs in. The lists are BindingLists, so
 * adding or removing items raises ListChanged and bound controls follow. Only CommandContainer and
 * RelationshipVisibility raise PropertyChanged. The other settable members do not, so they should
 * be set before the view binds to them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// The find panel: its query statements, the choices of their drop-downs and the requests and commands its controller plugs in.
    /// </summary>
    public class FindViewModel : INotifyPropertyChanged
    {
        public BindingList<FindViewQueryStatement> QueryStatements { get; } = new BindingList<FindViewQueryStatement>();

        public BindingList<FindViewTableColumn> AvailableTableColumns { get; } = new BindingList<FindViewTableColumn>();

        public BindingList<string> AvailableQueryOperators { get; } = new BindingList<string>();

        public BindingList<string> AvailableLogicalModifiers { get; } = new BindingList<string>();

        public BindingList<string> AvailableLogicalOperators { get; } = new BindingList<string>();

        public System.Windows.Input.ICommand SelectOccurrencesCommand { get; set; }

        private IScriptDocument commandContainer;

        public IScriptDocument CommandContainer
        {
            get { return commandContainer; }
            set
            {
                commandContainer = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The controller supplies how a new statement is made; the view model only calls through.
        /// </summary>
        public Func<FindViewQueryStatement> AddQueryStatement { get; set; }

        // Kept as its number, so the view model loads where the WPF assemblies are absent (the
        // find logic runs headless in tests).
        private int relationshipVisibility;

        /// <summary>
        /// The field starts at 0, which is Visibility.Visible, so relationship controls show until
        /// told otherwise.
        /// </summary>
        public Visibility RelationshipVisibility
        {
            get { return (Visibility)relationshipVisibility; }
            set
            {
                relationshipVisibility = (int)value;
                OnPropertyChanged();
            }
        }

        public Action<FindViewQueryStatement> RemoveQueryStatement { get; set; }

        /// <summary>
        /// Called so the controller can fill a statement's value choices from the attribute's
        /// enumerated values.
        /// </summary>
        public Action<FindViewQueryStatement> RequestEnumeratedValues { get; set; }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
