using System.Runtime.CompilerServices;

// The tests reach the internal seams that take a log folder and a date.
[assembly: InternalsVisibleTo("PrivaVex.Tests")]
