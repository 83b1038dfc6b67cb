using Xunit;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>The kernel's string resources (global::SR) as the enum display names read them.</summary>
	public class ResourcesTests
	{
		[Fact]
		public void EnumDisplayNameFallsBackToItsAttributeWhenTheResourcesHaveNoEntry()
		{
			// GetDisplayName first asks SR's resources for "ENUM_<type>.<member>"; with no such entry
			// it takes the member's DisplayName attribute, and a combined value its ToString.
			Assert.Equal("Touch (15)", DisplayNameAttribute.GetDisplayName(SystemEdition.Touch));
			Assert.Equal("25", DisplayNameAttribute.GetDisplayName((SystemEdition)25));
		}
	}
}
