// Stand-in for the BepInEx loader: lets the example and the tests reach its internal hooks.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CameraCull.Example")]
[assembly: InternalsVisibleTo("CameraCull.Tests")]
