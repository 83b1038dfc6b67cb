/*
 * Exception for a VSite that is read-only; Check throws it only for a non-null site whose ReadOnly
 * is true.
 */
using System;

namespace Zalrafen.Kernel.CModel
{
	public class VSiteReadOnlyException : Exception
	{
		public VSiteReadOnlyException()
		{
		}
		public VSiteReadOnlyException(VSite site)
			: base(string.Format(SR.E21604, site))
		{
		}
		public static void Check(VSite site)
		{
			if (site != null && site.ReadOnly)
				throw new VSiteReadOnlyException(site);
		}
	}
}
