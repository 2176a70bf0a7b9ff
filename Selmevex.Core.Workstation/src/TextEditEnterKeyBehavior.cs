/*
 * Attaches to a DevExpress TextEdit and, on PreviewKeyDown, runs the bound Command when Return or
 * Enter is pressed.
 */
using System.Windows;
using System.Windows.Input;
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Xpf.Editors;

namespace Selmevex.Core.Workstation
{
    public class TextEditEnterKeyBehavior : Behavior<TextEdit>
    {
        /// <summary>
        /// Defaults to null, so the key press does nothing until a command is bound.
        /// </summary>
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(TextEditEnterKeyBehavior), new PropertyMetadata(null));

        public ICommand Command
        {
            get => (ICommand) GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.PreviewKeyDown += TextEdit_PreviewKeyDown;
        }

        void TextEdit_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // In WPF, Key.Return and Key.Enter are the same enum value.
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                // Executes with a null parameter and does not check CanExecute; the event is not
                // marked handled, so the editor still receives the key.
                Command?.Execute(null);
            }
        }
    }
}
