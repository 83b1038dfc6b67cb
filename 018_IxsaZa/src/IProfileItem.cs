/*
 * Declares two delegate signatures and a cloneable item contract with a modified flag, a Modified
 * event, its reset, and text printing.
 */
using System;
using System.IO;

namespace IxsaZa
{
	public delegate object CreateSubMenuHandler(object parent, string text, object data);

	public delegate void NameChangingHandler(object sender, string newName);

    public interface IProfileItem : ICloneable
	{
		object		Copy();

		bool		IsModified { get; }
		event EventHandler Modified;

		void		ResetIsModified();

		void		Print(TextWriter writer);

	}

}
