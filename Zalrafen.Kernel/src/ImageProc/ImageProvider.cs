/*
 * Abstract component base whose tooltip text is whatever the inherited GetToolTip returns.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.ImageProc
{
	[MetaData]
	public abstract class ImageProvider : VComponent, IToolTipProvider
	{
		public ImageProvider(VSite site, string name) : base(site, name)
		{
		}

		public string GetToolTipText()
		{
			return GetToolTip();
		}
	}

}
