/*
 * Declares the contract for an inspector tab: it is updated from the current rich selection, keeps
 * a settable active flag, reports its command type, and can refresh itself.
 */
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using System.Windows.Threading;

namespace Selmevex.Core.Workstation.Controllers
{
   public interface ITransformationInspectorTabController
   {
      void Update(Framework.Documents.Script.IRichSelection currentSelection);
      bool IsActive { get; set; }
      Framework.Utility.ECadCommandType TabCommandType { get; }
      void Refresh();
   }
}
