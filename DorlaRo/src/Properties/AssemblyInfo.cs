// The tests play presentations through the Presenter's own runners (internal classes).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Zalrafen.Tests")]
