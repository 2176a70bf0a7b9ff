using System;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.Interfaces
{
   /// <summary>
   /// Base contract for controllers that run recipe commands through a shared command container.
   /// </summary>
   public interface ICadBaseController : Framework.Applications.IEventBroker
   {
      /// <summary>
      /// The script document
      /// </summary>
      ICadScriptDocument CadScriptDocument { get; set; }

      /// <summary>
      /// Sets variables that are inputs to command executing in CADWorkstation
      /// </summary>
      IScriptDocument CommandContainer { get; }

      /// <summary>
      /// Returns generic CadProduct - replacing need to go through CadScriptDocument
      /// </summary>
      ICadProduct CadProduct { get; }

      /// <summary>
      /// Returns generic CadDocument - replacing need to go through CadScriptDocument
      /// </summary>
      ICadDocument CadDocument { get; }

      /// <summary>
      /// Adds a command instance with the given name to the command container
      /// </summary>
      ICommand AddCommandToCommandContainer(ICommand command, string commandInstanceName);

      /// <summary>
      /// Override a binding on a specific command instance in the command container
      /// </summary>
      void OverrideCommandBinding(ICommand command, string parameterName, string variableName);

      /// <summary>
      /// Variables are looked up by name in the command container, so the name must match the one
      /// the command binding uses.
      /// </summary>
      T GetVariableFromCommandContainer<T>(string variableName);

      void SetVariableInCommandContainer<T>(string variableName, T value);

      /// <summary>
      /// Instance names are the same strings used in AddCommandToCommandContainer, such as the
      /// values in CommandInstanceNames.
      /// </summary>
      ICommand GetCommandInstanceFromCommandContainer(string commandInstanceName);

      /// <summary>
      /// Removing an import returns command output; removing an export returns nothing.
      /// </summary>
      ICommandOutputArgs RemoveImportCmd(ICommandArgs argToRemove, ProgressTracker progressTracker);
      void RemoveExportCmd(IImportExportCmdArgs inDeadExportArg);
      event EventHandler<BrokeredEventArgs> BrokeredEvent;
   }
}
