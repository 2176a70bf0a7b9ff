using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A query of the recipe or view query list: its action id, name, whether its result count is logged, and the sticker of the action kinds it drives.
    /// </summary>
    public class QueryListItem : INotifyPropertyChanged
    {
        public QueryListItem(QueryViewModel viewModel, int id)
        {
            ViewModel = viewModel;
            Id = id;
        }

        /// <summary>The action id of the query in the recipe.</summary>
        public int Id { get; private set; }

        /// <summary>The queries panel the item is listed in.</summary>
        public QueryViewModel ViewModel { get; private set; }

        private string queryName;

        public string QueryName
        {
            get { return queryName; }
            set
            {
                queryName = value;
                OnPropertyChanged();
            }
        }

        private bool logNumberOfResults;

        public bool LogNumberOfResults
        {
            get { return logNumberOfResults; }
            set
            {
                logNumberOfResults = value;
                OnPropertyChanged();
            }
        }

        public ActionFlags ActionFlags { get; set; }

        private ImageSource stickerIcon;

        public ImageSource StickerIcon
        {
            get { return stickerIcon; }
            set
            {
                stickerIcon = value;
                OnPropertyChanged();
            }
        }

        private bool showStickerIcon;

        public bool ShowStickerIcon
        {
            get { return showStickerIcon; }
            set
            {
                showStickerIcon = value;
                OnPropertyChanged();
            }
        }


        private string warning;

        /// <summary>What is wrong with the query, null or empty when nothing.</summary>
        public string Warning
        {
            get { return warning; }
            set
            {
                warning = value;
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
