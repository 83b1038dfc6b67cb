/*
 * Holds a byte count with a flag marking it as a lower bound, sums counts through Add, and formats
 * them as text that is cached until the next change.
 */
using System;

namespace Zalrafen.Kernel.IO
{
	public struct ProjectItemSize
	{
		private long size;
		private bool plus;
		private string displayString;

		public long Size
		{
			get { return size; }
		}

		public bool Plus
		{
			get { return plus; }
		}

		public bool IsZero
		{
			get
			{
				// Unknown (size 0 with the flag set) is therefore not zero.
				return size == 0 && plus == false;
			}
		}

		public ProjectItemSize(long size)
			: this(size, false)
		{ }

		public ProjectItemSize(long size, bool plus)
		{
			this.size = size;
			this.plus = plus;
			displayString = null;
		}

		public void Add(ProjectItemSize s)
		{
			size += s.size;
			plus |= s.plus;
			// Clearing the cache makes ToString format the new total.
			displayString = null;
		}

		public override string ToString()
		{
			if (displayString == null)
				displayString = ToString(size, plus);

			return displayString;
		}

		public static string ToString(long size, bool plus)
		{
			// A zero size gives empty text, or "?" when flagged.
			if (size == 0)
			{
				if (!plus)
					return "";
				else
					return "?";
			}
			string pf = plus ? ">" : "";
			// Each unit divides by 1024; for example, 1536 with the flag set gives ">1.5 KB".
			if (size < 1024)
				return String.Format("{1}{0} Bytes", size, pf);
			else if (size < 1024 * 1024)
				return String.Format("{1}{0:0.0} KB", size / 1024.0, pf);
			else if (size < 1024 * 1024 * 1024)
				return String.Format("{1}{0:0.0} MB", (size / 1024.0) / 1024.0, pf);
			else
				return String.Format("{1}{0:0.0} GB", ((size / 1024.0) / 1024.0) / 1024.0, pf);
		}

		public static ProjectItemSize Zero = new ProjectItemSize(0, false);
		public static ProjectItemSize Unknown = new ProjectItemSize(0, true);
	}
}
