/*
 * The message sits in a read-only, wrapping text box so it can be selected and copied.
 */
using System.Windows;
using System.Windows.Controls;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// The workstation's error box (WPF): the message in a read-only text box, so it can be
    /// copied, and an OK button.
    /// </summary>
    public class ErrorMessageWindow : Window
    {
        private readonly TextBox messageBox = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(8)
        };

        public ErrorMessageWindow()
        {
            // IsDefault and IsCancel let both Enter and Escape activate OK.
            var okButton = new Button { Content = "OK", IsDefault = true, IsCancel = true, Width = 75, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
            okButton.Click += (sender, e) => Close();
            var panel = new DockPanel();
            // The DockPanel's last child fills the remaining space. The button is docked at the
            // bottom and added first, so the message box, added last, takes the rest.
            DockPanel.SetDock(okButton, Dock.Bottom);
            panel.Children.Add(okButton);
            panel.Children.Add(messageBox);
            Content = panel;
            Width = 480;
            Height = 260;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
        }

        public string Message
        {
            get { return messageBox.Text; }
            set { messageBox.Text = value; }
        }
    }
}
