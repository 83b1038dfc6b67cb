/*
 * Value type holding the two ints ChrIndex and TexIndex; its constructor sets both internal fields
 * from its two arguments in the same order.
 */
using System.Diagnostics;
using System.Xml.XPath;

using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;

using DP = System.Diagnostics.Debug;

namespace Zalrafen.Fonts
{
	#region struct ChrTexIndex
	/// <summary>
	/// Character to texture index
	/// </summary>
	struct ChrTexIndex
	{
		internal int ChrIndex;
		internal int TexIndex;

		internal ChrTexIndex(int chrIndex, int texIndex)
		{
			ChrIndex = chrIndex;
			TexIndex = texIndex;
		}
	}
	#endregion
}
