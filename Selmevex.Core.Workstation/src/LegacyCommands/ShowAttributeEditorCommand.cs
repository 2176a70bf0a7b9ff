/*
 * Opens the AddAttributes window through WindowManipulator's Show operation, and it is enabled
 * only while a document with a product is loaded. The constructor subscribes to the factory's
 * CadDocumentChanged event, so availability is recomputed whenever the document changes.
 */
using System;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    /// <summary>
    /// Manages the visibility of the Attribute Editor
    /// </summary>
    public class ShowAttributeEditorCommand : WindowManipulator
    {
        public override string CommandName => "ShowAttributeEditor";

        public ShowAttributeEditorCommand()
            : base("Import from Data Connector...", "Add attributes to the project.", WindowOperation.Show, "AddAttributes")
        {
            CoreToolkitFactory.Instance.CadDocumentChanged += OnCadDocumentChanged;
        }

        private void OnCadDocumentChanged(object sender, EventArgs e)
        {
            EvaluateCanExecute();
        }

        private ICadProduct CadProduct => CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();

        protected override void EvaluateCanExecute()
        {
            // A missing document and a missing product both give null through the null-conditional
            // lookup, so either one disables the command.
            CanExecute = CadProduct != null;
        }
    }
}
