/*
 * Defines a view that shows a bindable list of entity selection items, exposes the chosen item,
 * and signals when selection is completed.
 */
using Selmevex.Core.Workstation.Controllers;
using System;
using System.ComponentModel;

namespace Selmevex.Core.Workstation.Interfaces
{
   public interface IEntitySelectionView
   {
      event EventHandler<EventArgs> SelectionCompleted;

      EntitySelectionController.EntitySelectionItem SelectedItem { get; set; }

      void SetDataSource(IBindingList dataSource);

      void Display();
      void Close();
   }
}
