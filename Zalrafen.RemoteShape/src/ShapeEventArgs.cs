namespace Zalrafen.RemoteShape
{
	/// <summary>
	/// Zusammenfassung für ShapeEventArgs.
	/// </summary>
    public delegate void ShapeEventHandler(object sender, Shape shape);
}
