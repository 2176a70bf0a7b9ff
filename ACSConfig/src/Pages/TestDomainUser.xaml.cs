namespace ACSConfig.Pages
{
    /// <summary>
    /// The domain user that a Windows Authentication database connection is tested as.
    /// </summary>
    public partial class TestDomainUser : BasePage
    {
        public TestDomainUser()
        {
            InitializeComponent();
        }
    }
}
