// Stand-in for the game (assembly_valheim): lets the example and the tests reach the members the
// game keeps internal.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CameraCull.Example")]
[assembly: InternalsVisibleTo("CameraCull.Tests")]
