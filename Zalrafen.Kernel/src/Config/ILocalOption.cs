namespace Zalrafen.Config
{
	/// <summary>A local setting of the machine, read and set as a plain value (a live option's data item carries it as its Tag).</summary>
	public interface ILocalOption
	{
		string Name { get; }
		object Value { get; set; }
	}
}
