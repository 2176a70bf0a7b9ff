/*
 * Describes the inspector view a controller drives. Write-only flags switch tool visibility, view
 * models are pushed in and some can be read back, two dispatchers let callers marshal work onto
 * the UI threads, and an event reports changes of the active command, whose name can be read.
 */
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using System;
using System.Windows.Threading;

namespace Selmevex.Core.Workstation.Interfaces
{
   public interface ITransformationInspectorView
   {
      event EventHandler<EventArgs> ActiveCommandChanged;

      /// <summary>
      /// These visibility flags are set-only, so callers cannot read back the current state through
      /// this interface.
      /// </summary>
      bool ReorganizeToolVisible { set; }
      bool TessellationToolVisible { set; }
      string ActiveCommandName { get; }
      ProcessPlanningViewModel ProcessPlanningViewModel { set; }
      bool AttributesToolVisible { set; }
      InspectionPlanningViewModel InspectionPlanningViewModel { get; set; }
      Dispatcher InspectionPlanningDispatcher { get; }
      ReorganizeToolViewModel ReorganizeToolViewModel { get; set; }
      IAttributeControlHost AttributeControl { get; }
      Dispatcher Dispatcher { get; }
      SimplifyToolViewModel SimplifyToolViewModel { get; set; }

      void EnableNonAnimationTabs(bool enable);
   }
}
