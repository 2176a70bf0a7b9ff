namespace ACSConfig.Pages
{
    /// <summary>
    /// Shown while an action runs.
    /// </summary>
    public partial class InProgress : BasePage
    {
        public InProgress()
        {
            InitializeComponent();
        }
    }
}
