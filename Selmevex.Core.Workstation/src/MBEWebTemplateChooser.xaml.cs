namespace Selmevex.Core.Workstation
{
    using System.Linq;
    using System.Windows;
    using Selmevex.Core.Component.UI.Interfaces.DataObjects;
    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Utility;

    /// <summary>
    /// Lists the templates of the MBE web server and lets the user pick one.
    /// </summary>
    public partial class MBEWebTemplateChooser : Window
    {
        public MBEWebTemplateChooser()
        {
            InitializeComponent();
        }

        /// <summary>Shows the server's templates; the chosen id on OK, the current one otherwise.</summary>
        public string ChooseTemplate(IMBEWebExportPreferences preferences, string currentTemplateId)
        {
            IOutputArgs outputArgs = CoreCommandOutputArgs.SucceededArgs;
            var templates = new MBEWebServices().GetListOfTemplates(preferences, outputArgs).ToList();
            StatusText.Text = outputArgs.Success ? string.Empty : outputArgs.ErrorMessage;
            TemplatesList.ItemsSource = templates;
            TemplatesList.SelectedItem = templates.FirstOrDefault(t => t.TemplateId == currentTemplateId);

            if (ShowDialog() == true && TemplatesList.SelectedItem is MBEWebTemplateItem chosen)
            {
                return chosen.TemplateId;
            }
            return currentTemplateId;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
