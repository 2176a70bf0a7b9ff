/*
 * Declares the WPF application class, which has no members of its own.
 */
using System.Windows;

namespace Selmevex.Core.Workstation
{
    public class App : Application
    {
    }
}
