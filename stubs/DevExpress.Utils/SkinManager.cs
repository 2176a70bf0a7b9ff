// Stand-in for the vendor utility library's skin namespace (DevExpress.Skins), which Selmevex.Core.Component.UI.Implementation.CommonControls's command
// binder imports; it calls nothing in it, so this only gives the namespace a type.
namespace DevExpress.Skins
{
    /// <summary>
    /// The skin settings; the stand-in never skins.
    /// </summary>
    public static class SkinManager
    {
    }
}
