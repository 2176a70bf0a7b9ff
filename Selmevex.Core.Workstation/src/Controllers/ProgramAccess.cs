using System.Runtime.CompilerServices;

// The workstation program's main window drives the inspector's update the way the controllers
// do among themselves.
[assembly: InternalsVisibleTo("SelmevexCoreWorkstation")]
