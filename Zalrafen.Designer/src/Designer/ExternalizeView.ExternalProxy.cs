using System.ComponentModel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Designer
{
	public partial class ExternalizeView
	{
		internal partial class ExternalProxy
		{
			private partial class VExternalPropertyDescriptor
			{
				/// <summary>
				/// Shows the externalized property under its external name and reads and writes it
				/// through the property's own descriptor.
				/// </summary>
				public VExternalPropertyDescriptor(VExternalProperty extP)
					: base(extP.Name, null)
				{
					this.extP = extP;
					this.pd = extP.Property.PropertyDescriptor;
				}
			}
		}
	}
}
