/*
 * Deletes one inspection characteristic, identified by a Guid passed as the command parameter,
 * after the user confirms. The confirmation shows the characteristic's number, looked up from the
 * product's planning data. The tree is paused on confirmation and resumed after execution, so
 * removal happens without intermediate refreshes.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using System;

    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Documents.Script.CommandArgs;
    using Selmevex.Core.Framework.Documents.Script.Commands;
    using Selmevex.Core.Framework.Logging.Documents;
    using Selmevex.Core.Framework.Toolkits;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Component.Caching.Implementation.Documents;
    using Selmevex.Core.Component.Caching.Implementation.Manager;

    /// <summary>
    /// Command used to delete an inspection characteristic.
    /// The deleted inspection characteristic, and all assocaited balloons and tolerance datasets are deleted.  
    /// </summary>
    public class DeleteInspectionCharacteristicCommand : InspectionCharacteristicCommand
    {
        public override string CommandName
        {
            get { return "DeleteInspectionCharacteristic"; }
        }

        #region Constructors

        public DeleteInspectionCharacteristicCommand()
            : base("Delete Inspection Characteristic", "Delete Inspection Characteristic")
        {
        }

        #endregion

        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            // The command parameter must be a Guid. The same id is read again in OnExecute, so
            // both steps act on the same characteristic.
            Guid id = (Guid)commandParameter;
            string charNumber = Product.InspectionPlanning.GetCharacteristicById(id).Number;
            bool askIfSure = userInputService.AskYesNoQuestion("Are you sure you want to delete inspection characteristic #" + charNumber + "?", "Delete?", false);
            if (askIfSure)
            {
                treeControl.PauseUpdates();
            }

            return askIfSure;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            Guid id = (Guid)commandParameter;
            // The recipe performs the removal with the shared progress tracker. The project is
            // then flagged as having unsaved changes.
            recipe.RemoveCharacteristic(id, progressTracker);

            IsProjectSaved = false;
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            treeControl.ResumeUpdates();
        }
    }
}
