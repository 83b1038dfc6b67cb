// The tests reach the importers' internal file readers (OBJLoader, _3DSLoader).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Zalrafen.Tests")]
