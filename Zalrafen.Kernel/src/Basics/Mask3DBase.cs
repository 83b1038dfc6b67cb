/*
 * Abstract linkable base that reports BGroup.A as its input groups and only forwards site and name
 * to the base constructor.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Basics
{
	[Zalrafen.Kernel.MetaData]
	public abstract class Mask3DBase : VLinkable
	{
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.A;
			}
		}

		public Mask3DBase(VSite site, string name)
			: base(site, name)
		{
		}
		
	}
}
