/*
 * Defines a command contract that reports whether a project is saved and under which file name,
 * and receives its documents, recipe and user-input service through properties. It also raises
 * property-change notifications.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Project;
using Selmevex.Core.Framework.Documents.Script;
using System.ComponentModel;

namespace Selmevex.Core.Workstation.LegacyCommands
{
   public interface IProjectSaver : ICommand, INotifyPropertyChanged
   {
      bool IsProjectSaved { get; set; }
      string CurrentProjectFileName { get; set; }
      IUserInputService UserInputService { set; }
      ICadDocument CadDocument { set; }
      ICadProjectDocument ProjectDoc { set; }
      ICadScriptDocument Recipe { get; set; }
   }
}
