// Stand-in for the CAD system's property-manager page handler (PropertyManagerPage2Handler9): the
// callbacks a page makes to the add-in that created it. Only those the stand-in's page makes.
namespace SolidWorks.Interop.swpublished
{
    /// <summary>Callbacks of a property-manager page.</summary>
    public interface PropertyManagerPage2Handler9
    {
        /// <summary>After the page is shown.</summary>
        void AfterActivation();

        /// <summary>When the page is closing; reason is swPropertyManagerPageCloseReasons_e.</summary>
        void OnClose(int Reason);

        /// <summary>After the page has closed.</summary>
        void AfterClose();

        /// <summary>When the help button is pressed; true when the add-in showed help.</summary>
        bool OnHelp();
    }
}
