namespace Zalrafen.Remoting4.SceneModel
{
	/// <summary>A part of a scene model that holds data items: a data model or a group.</summary>
	public interface IDataItemChildren
	{
		DataItemCollection Items { get; }
		bool IsEmpty { get; }
	}
}
