/*
 * Implements the attribute control host as a modal window by passing almost every member straight
 * to the embedded Inspector control, so tabs, visibility, the active inspector and the apply
 * command all live in that control. Only GetUserInput and the close button act on the window
 * itself.
 */
namespace Selmevex.Core.Workstation
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using Selmevex.Core.Component.UI.Interfaces.DataObjects;
    using Selmevex.Core.Framework.DynamicObjectModel;

    /// <summary>
    /// A window holding the attribute inspectors (an <see cref="AttributeInspectorControl"/>) with a
    /// close button; shown modally.
    /// </summary>
    public partial class AttributeWindow : Window, IAttributeControlHost
    {
        public AttributeWindow()
        {
            InitializeComponent();
        }

        /// <summary>Raised when another inspector comes to the front.</summary>
        public event EventHandler ActiveAttributeViewChanged
        {
            // Handlers are attached to the inner control's event, so they receive the
            // AttributeInspectorControl as sender, not this window.
            add { Inspector.ActiveAttributeViewChanged += value; }
            remove { Inspector.ActiveAttributeViewChanged -= value; }
        }

        /// <summary>
        /// Always false here, since the inner control reports false.
        /// </summary>
        public bool SupportsClearAction => Inspector.SupportsClearAction;

        public AttributeViewModel ActiveAttributeViewModel
        {
            get { return Inspector.ActiveAttributeViewModel; }
            set { Inspector.ActiveAttributeViewModel = value; }
        }

        public void AddViewModel(AttributeViewModel viewModel) => Inspector.AddViewModel(viewModel);

        public IEnumerable<AttributeViewModel> GetViewModels() => Inspector.GetViewModels();

        public IEnumerable<AttributeViewModel> GetVisibleViewModels() => Inspector.GetVisibleViewModels();

        public void HideShowView(Guid objectTypeId, bool isVisible) => Inspector.HideShowView(objectTypeId, isVisible);

        public void BindApplyButton(System.Windows.Input.ICommand command) => Inspector.BindApplyButton(command);

        /// <summary>Shows the window modally.</summary>
        public void GetUserInput()
        {
            // Blocks until the window closes. The inner control's own GetUserInput, which makes it
            // visible and focuses it, is not called.
            ShowDialog();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing ends the ShowDialog call in GetUserInput. The tabs and their view models
            // stay in the inner control.
            Close();
        }
    }
}
