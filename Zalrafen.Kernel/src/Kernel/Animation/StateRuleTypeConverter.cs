using System.ComponentModel;

namespace Zalrafen.Kernel.Animation
{
	/// <summary>
	/// Shows a state rule in a property grid as its text, expandable to its properties.
	/// </summary>
	public class StateRuleTypeConverter : ExpandableObjectConverter
	{
	}
}
