namespace ACSConfig.Pages
{
    /// <summary>
    /// Why the action failed; Back returns to its page.
    /// </summary>
    public partial class Failure : BasePage
    {
        public Failure()
        {
            InitializeComponent();
        }
    }
}
