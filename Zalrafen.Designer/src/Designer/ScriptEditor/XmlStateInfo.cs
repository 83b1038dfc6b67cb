/*
 * Captures and restores an editor's view state: caret position, collapsed outline regions and
 * bookmarks, kept in plain fields. The ISyntaxEdit constructor takes a snapshot of an editor, and
 * Assign later applies a snapshot to an editor holding the same text. Each Bookmark copies a
 * bookmark's line, position and index, plus name, description and URL when the source offers them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using QWhale.Editor;
using QWhale.Syntax;
using QWhale.Editor.TextSource;

namespace Zalrafen.Designer.ScriptEditor
{
	#region XmlStateInfo

	// Infos to load and save the state of an object
	public class XmlStateInfo
	{
		public Point Position;
		public OutlineRange[] OutlineRanges;
		public Bookmark[] Bookmarks;

		#region Constructors
		
		// Constructors
		public XmlStateInfo() {}
		public XmlStateInfo(ISyntaxEdit syntaxEdit)
		{
			// Position
			Position = syntaxEdit.Position;
			// Outlines
			int count;
			System.Collections.Generic.IList<QWhale.Common.IRange> outlines = new System.Collections.Generic.List<QWhale.Common.IRange>();
			syntaxEdit.Outlining.GetOutlineRanges(outlines);
			count = outlines.Count;
			System.Collections.Generic.List<OutlineRange> orlist = new System.Collections.Generic.List<OutlineRange>();
			for (int i=0;i<count;i++)
			{
				IOutlineRange ir = outlines[i] as IOutlineRange;
				// Only collapsed ranges are stored, because Assign only has to collapse them
				// again.
				if (!ir.Visible)
				{
					orlist.Add(new OutlineRange(ir.StartPoint, ir.EndPoint, ir.Level, null, false));
				}
			}
			OutlineRanges = orlist.ToArray();
			// Bookmarks
			count = syntaxEdit.Source.BookMarks.Count;
			Bookmarks = new Bookmark[count];
			for (int i=0;i<count;i++)
			{
				Bookmarks[i] = new Bookmark(syntaxEdit.Source.BookMarks[i]);
			}
		}

		#endregion

		// Assigns the data to a SyntaxEdit
		public void Assign(ISyntaxEdit syntaxEdit)
		{
			// Position
			if (!Position.IsEmpty)
				syntaxEdit.Position = this.Position ;
			//Outlines
			try
			{
				if((this.OutlineRanges != null) && (this.OutlineRanges.Length >0) )
				{
					// Outlining is rebuilt first so that GetOutlineRange can find a range at each
					// saved start point, and a start point without a range is skipped.
					syntaxEdit.Outlining.OutlineText();
					foreach(OutlineRange or in this.OutlineRanges)
					{
							IOutlineRange ior = syntaxEdit.Outlining.GetOutlineRange(or.StartPoint) ;
							if(ior != null)
							{
								ior.Visible = false ;
							}
					}
				}
			}
			catch {}	// ignore errors, here
			// Bookmarks
			if (this.Bookmarks != null) 
			{
				// Existing bookmarks are cleared first, so the saved set replaces the editor's
				// bookmarks instead of merging with them.
				syntaxEdit.Source.BookMarks.Clear();
				foreach (Bookmark bm in Bookmarks)
				{
					// Fields the Bookmark constructor left null compare unequal to string.Empty,
					// so such bookmarks also take the extended overload.
					if (bm.Name != string.Empty || bm.Description != string.Empty || bm.Url != string.Empty) 
					{
						// The Point is built as (Pos, Line), meaning column first and line second.
						syntaxEdit.Source.BookMarks.SetBookMark(new Point(bm.Pos, bm.Line), bm.Index, bm.Name, bm.Description, bm.Url);
					}
					else
					{
						syntaxEdit.Source.BookMarks.SetBookMark(new Point(bm.Pos, bm.Line), bm.Index);
					}
				}
			}
		}
	}

	#endregion

	#region Bookmark

	public class Bookmark
	{
		public int Line, Pos, Index;
		public string Name, Description, Url;

		#region Constructors
		public Bookmark() {}

		#region Bookmark
		public Bookmark(IBookMark bm)
		{
			Line = bm.Line;
			Pos = bm.Pos;
			Index = bm.Index;
			// Name, Description and Url stay null unless the bookmark implements IBookMarkEx.
			if (bm is IBookMarkEx)
			{
				Name = ((IBookMarkEx)bm).Name;
				Description = ((IBookMarkEx)bm).Description;
				Url = ((IBookMarkEx)bm).Url;
			}
		}
		#endregion

		#endregion

	}
	#endregion
}
