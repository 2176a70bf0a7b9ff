using System.Reflection;

// The suite's release number, the same as the web service's. ApplicationInfo.AppVersion reports it,
// recipes and CGX files are stamped with it, and files stamped with a later one are refused.
[assembly: AssemblyVersion("4.6.2.22683")]
[assembly: AssemblyFileVersion("4.6.2.22683")]
