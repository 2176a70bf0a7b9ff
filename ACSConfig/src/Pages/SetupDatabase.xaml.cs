namespace ACSConfig.Pages
{
    /// <summary>
    /// The administrator login that creates or updates the database.
    /// </summary>
    public partial class SetupDatabase : BasePage
    {
        public SetupDatabase()
        {
            InitializeComponent();
        }
    }
}
