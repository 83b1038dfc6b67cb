/*
 * Represents a UID node whose content is entirely its child items, framed by the UID_UID begin and
 * end markers. The tag is followed directly by that framed list, with no fields of its own.
 */
using System;
using static Zalrafen.Kernel.IO.VBinaryFormatter;

namespace Zalrafen.Kernel.CModel.VBINDOM
{
	[Tag(Tags.UID)]
	internal class VBinUID : VBinItem
	{		
		public VBinUID(VBinItem parent) : base(parent)
		{
		}
		
		public override string ToString()
		{
			// Reports zero when HasChildren is false instead of touching children.
			return $"UID ({(HasChildren ? children.Count : 0)} children)";
		}

		static VBinUID Read(VBinItem parent, Tags tag, BinReader bin)
		{
			if (tag == Tags.UID)
			{
				var item = new VBinUID(parent);
				bin.ReadItems(item, Tags.UID_UID__Begin, Tags.UID_UID__End);
				return item;
			}
			throw new Exception($"unknown tag {tag}");
		}

		public override void Write(BinWriter bin)
		{
			bin.Write(Tags.UID);
			WriteChildren(bin, Tags.UID_UID__Begin, Tags.UID_UID__End, 0);
		}
	}
}
