using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CameraCull.Tests")]
