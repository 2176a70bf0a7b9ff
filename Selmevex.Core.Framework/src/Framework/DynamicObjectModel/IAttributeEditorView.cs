/*
 * The contract an attribute editor view meets for its presenter. The presenter fills in connector
 * names, binds the add/update and remove commands, sets the rows and what may be changed, and
 * listens for selection and settings requests.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Preferences;
using System.Drawing;
using System.Reflection;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    public interface IAttributeEditorView
    {
        void AddDataConnector(string connectorDisplayName);

        void BindAddUpdateCommand(ICommand command);

        void BindRemoveCommand(ICommand command);

        bool CanChangeDataConnectorSelection { get; set; }

        bool CanEditDataConnectorSettings { get; set; }

        IScriptDocument CommandContainer { get; set; }

        event EventHandler<EventArgs> DataConnectorSelectionChanged;

        /// <summary>
        /// A BindingList, so rows added or changed through the list show in the view.
        /// </summary>
        BindingList<AttributeRow> DataSource { get; set; }

        string SelectedDataConnector { get; set; }

        event EventHandler<EventArgs> ShowSettings;

        bool UpdateSettings(ICoreApplicationSettings settings);
    }
}
