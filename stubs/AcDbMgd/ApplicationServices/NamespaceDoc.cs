// Stand-in for the CAD system's database API: its application-services namespace, which the code
// imports but of which it calls nothing.
namespace Autodesk.AutoCAD.ApplicationServices
{
    internal static class NamespaceDoc
    {
    }
}
