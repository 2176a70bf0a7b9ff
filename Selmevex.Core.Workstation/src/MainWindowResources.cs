namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Names the main window's resources (MainWindowResources.resources: the tree's column and
    /// node image lists and the overlay text box images) for a ResourceManager.
    /// </summary>
    public class MainWindowResources
    {
    }
}
