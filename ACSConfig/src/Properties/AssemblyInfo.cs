using System.Runtime.CompilerServices;
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

// The tests run the tool's jobs through its own classes (the -fakedb connector among them).
[assembly: InternalsVisibleTo("Selmevex.AcsConfig.Tests")]
