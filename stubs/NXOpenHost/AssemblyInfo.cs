// Stand-in for the NX host program launcher's version resource: the NX advanced format reads the
// file version's first number and refuses hosts older than NX 11.
using System.Reflection;

[assembly: AssemblyTitle("run_managed")]
[assembly: AssemblyVersion("1980.0.0.0")]
[assembly: AssemblyFileVersion("1980.0.0.0")]
