/*
 * Exposes one shared integer constant, SelectionLimit, fixed at 100.
 */
namespace Selmevex.Core.Workstation.Controllers
{
   public static class ControllerSettings
   {
      public const int SelectionLimit = 100;
   }
}
