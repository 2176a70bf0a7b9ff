using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    /// <summary>
    /// A password box whose password binds as a SecureString (SecurePassword, two-way by default), so a
    /// view model never holds the password as plain text.
    /// </summary>
    public class SecurePasswordControl : UserControl
    {
        public static readonly DependencyProperty SecurePasswordProperty = DependencyProperty.Register(
            nameof(SecurePassword), typeof(SecureString), typeof(SecurePasswordControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        readonly PasswordBox passwordBox = new PasswordBox();

        public SecurePasswordControl()
        {
            passwordBox.PasswordChanged += (sender, e) => SetCurrentValue(SecurePasswordProperty, passwordBox.SecurePassword);
            Content = passwordBox;
        }

        public SecureString SecurePassword
        {
            get { return (SecureString)GetValue(SecurePasswordProperty); }
            set { SetValue(SecurePasswordProperty, value); }
        }
    }
}
