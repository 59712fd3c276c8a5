using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CameraCull.Example")]
[assembly: InternalsVisibleTo("CameraCull.Tests")]
