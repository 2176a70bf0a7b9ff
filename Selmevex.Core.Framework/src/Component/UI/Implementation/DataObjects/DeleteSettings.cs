using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.UI.Implementation.DataObjects
{
    /// <summary>
    /// The delete settings of the reorganize tool.
    /// </summary>
    public class DeleteSettings : INotifyPropertyChanged
    {
        private EPartDeletionMode deleteAction;

        /// <summary>What deleting a part does: hide it, delete it logically or move it.</summary>
        public EPartDeletionMode DeleteAction
        {
            get { return deleteAction; }
            set
            {
                deleteAction = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
