using System;
using System.Collections.Generic;
using System.Windows.Threading;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// The window that shows the attribute inspectors, one per object type, with its apply button.
    /// </summary>
    public interface IAttributeControlHost
    {
        Dispatcher Dispatcher { get; }

        /// <summary>Whether the host shows a button that clears all changes.</summary>
        bool SupportsClearAction { get; }

        /// <summary>The inspector shown in front.</summary>
        AttributeViewModel ActiveAttributeViewModel { get; set; }

        /// <summary>Raised when another inspector comes to the front.</summary>
        event EventHandler ActiveAttributeViewChanged;

        void AddViewModel(AttributeViewModel viewModel);

        IEnumerable<AttributeViewModel> GetViewModels();

        IEnumerable<AttributeViewModel> GetVisibleViewModels();

        /// <summary>Shows or hides the inspector of the object type.</summary>
        void HideShowView(Guid objectTypeId, bool isVisible);

        void BindApplyButton(System.Windows.Input.ICommand command);

        /// <summary>Shows the host and lets the user work in it.</summary>
        void GetUserInput();

        void Close();
    }
}
