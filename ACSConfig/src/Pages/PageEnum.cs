/*
 * Lists the wizard's pages; each member's name also picks its page class.
 */
namespace ACSConfig.Pages
{
    public enum PageEnum
    {
        Initial,
        TestDomainUser,
        SetDatabaseConfig,
        SetupDatabase,
        InProgress,
        Success,
        Failure
    }
}
