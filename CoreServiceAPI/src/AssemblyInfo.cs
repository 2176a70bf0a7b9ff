using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyVersion("4.6.2.22683")]
