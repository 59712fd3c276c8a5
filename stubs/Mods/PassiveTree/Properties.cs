// Stand-in for the passive skill tree plug-in: lets the example and the tests reach its internal state.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CameraCull.Example")]
[assembly: InternalsVisibleTo("CameraCull.Tests")]
