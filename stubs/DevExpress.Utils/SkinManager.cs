// Stand-in for the vendor utility library's skin namespace (DevExpress.Skins), which 018's command
// binder imports; it calls nothing in it, so this holds only the skin switch.
namespace DevExpress.Skins
{
    /// <summary>
    /// Whether forms paint with skins; the stand-in never skins.
    /// </summary>
    public static class SkinManager
    {
        public static bool AllowFormSkins
        {
            get { return false; }
        }
    }
}
