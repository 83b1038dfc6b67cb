// Stand-in for QWhale.Editor's SyntaxEdit (QWhale's code editor), which no registry serves: a
// RichTextBox with QWhale's API around it. Source gives the caret as (column, line), undo, redo,
// inserts and bookmarks; Selection cuts, copies, pastes and selects ranges; the attached parser
// (Lexer) reparses when the text changes. Outlining, gutter and brace options are kept as set; no
// syntax colouring.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using QWhale.Common;
using BracesOptions = QWhale.Editor.TextSource.BracesOptions;
using QWhale.Syntax;

namespace QWhale.Editor.TextSource
{
	[Flags]
	public enum BracesOptions { None = 0, Highlight = 1, HighlightBounds = 2, TempHighlight = 4 }
}

namespace QWhale.Editor.UI.Dialogs
{
	/// <summary>A find (and replace) dialog over an editor: finds the text after the caret, wrapping at the end.</summary>
	public class SearchDialog : Form
	{
		readonly SyntaxEdit edit;
		readonly TextBox find = new TextBox { Dock = DockStyle.Top };
		readonly TextBox replace = new TextBox { Dock = DockStyle.Top };
		readonly Label replaceLabel = new Label { Text = "Replace with:", Dock = DockStyle.Top, AutoSize = true };
		readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
		readonly Button replaceAll = new Button { Text = "Replace &All" };

		public SearchDialog(SyntaxEdit edit)
		{
			this.edit = edit;
			Text = "Find";
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			ShowInTaskbar = false;
			ClientSize = new Size(320, 110);
			var findNext = new Button { Text = "&Find Next" };
			findNext.Click += delegate { FindNext(); };
			replaceAll.Click += delegate { edit.ReplaceAll(find.Text, replace.Text); };
			buttons.Controls.Add(findNext);
			buttons.Controls.Add(replaceAll);
			Controls.Add(replace);
			Controls.Add(replaceLabel);
			Controls.Add(find);
			Controls.Add(new Label { Text = "Find what:", Dock = DockStyle.Top, AutoSize = true });
			Controls.Add(buttons);
			AcceptButton = findNext;
		}

		public string SearchText { get { return find.Text; } set { find.Text = value; } }

		public void Show(IWin32Window owner, bool withReplace)
		{
			Text = withReplace ? "Replace" : "Find";
			replace.Visible = replaceLabel.Visible = replaceAll.Visible = withReplace;
			if (!Visible)
				Show(owner);
			Activate();
		}

		public bool FindNext() { return edit.Find(find.Text); }

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				Hide();
			}
			base.OnFormClosing(e);
		}
	}

	/// <summary>Asks for a line number and moves the caret there.</summary>
	public class GotoLineDialog : Form
	{
		public GotoLineDialog(SyntaxEdit edit)
		{
			Text = "Go To Line";
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			ShowInTaskbar = false;
			ClientSize = new Size(220, 60);
			var number = new NumericUpDown { Dock = DockStyle.Top, Minimum = 1, Maximum = int.MaxValue };
			var go = new Button { Text = "OK", Dock = DockStyle.Bottom };
			go.Click += delegate { edit.MoveTo(new Point(0, (int)number.Value - 1)); Hide(); };
			Controls.Add(number);
			Controls.Add(go);
			AcceptButton = go;
		}
	}
}

namespace QWhale.Editor
{
	using QWhale.Editor.UI.Dialogs;

	[Flags]
	public enum GutterOptions { None = 0, PaintLineNumbers = 1, PaintLinesOnGutter = 2, PaintBookMarks = 4, PaintLineModificators = 8, PaintCodeOutlining = 16, Default = 0 }

	public enum SelectionType { None, Stream, Block }

	public class NotifyEventArgs : EventArgs
	{
		public NotifyEventArgs(Point position) { Position = position; }
		public Point Position { get; private set; }
	}

	public delegate void NotifyEvent(object sender, NotifyEventArgs e);

	public delegate void KeyEvent();

	public interface IBookMark
	{
		int Line { get; }
		int Pos { get; }
		int Index { get; }
	}

	public interface IBookMarkEx : IBookMark
	{
		string Name { get; }
		string Description { get; }
		string Url { get; }
	}

	public class BookMark : IBookMarkEx
	{
		public BookMark(Point position, int index, string name, string description, string url)
		{
			Line = position.Y;
			Pos = position.X;
			Index = index;
			Name = name;
			Description = description;
			Url = url;
		}

		public int Line { get; private set; }
		public int Pos { get; private set; }
		public int Index { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }
		public string Url { get; private set; }
	}

	/// <summary>The bookmarks of a text, one per index.</summary>
	public class BookMarks
	{
		readonly List<IBookMark> list = new List<IBookMark>();

		public int Count { get { return list.Count; } }
		public IBookMark this[int index] { get { return list[index]; } }
		public void Clear() { list.Clear(); }

		public void SetBookMark(Point position, int index) { SetBookMark(position, index, string.Empty, string.Empty, string.Empty); }

		public void SetBookMark(Point position, int index, string name, string description, string url)
		{
			list.RemoveAll(b => b.Index == index);
			list.Add(new BookMark(position, index, name, description, url));
		}
	}

	public interface IOutlineRange : IRange
	{
		int Level { get; }
		bool Visible { get; set; }
	}

	public class OutlineRange : QWhale.Common.Range, IOutlineRange
	{
		public OutlineRange(Point startPoint, Point endPoint, int level, string text, bool visible) : base(startPoint, endPoint)
		{
			Level = level;
			Text = text;
			Visible = visible;
		}

		public int Level { get; set; }
		public string Text { get; set; }
		/// <summary>False when the range is collapsed.</summary>
		public bool Visible { get; set; }
	}

	/// <summary>The outline ranges of the text: the ranges of the parser's type and member declarations.</summary>
	public class Outlining
	{
		readonly SyntaxEdit edit;
		readonly List<IOutlineRange> ranges = new List<IOutlineRange>();

		internal Outlining(SyntaxEdit edit) { this.edit = edit; }

		public bool AllowOutlining { get; set; }

		/// <summary>Rebuilds the ranges from the attached parser's tree.</summary>
		public void OutlineText()
		{
			var old = new Dictionary<Point, bool>();
			foreach (IOutlineRange r in ranges)
				old[r.StartPoint] = r.Visible;
			ranges.Clear();
			var parser = edit.Lexer as ISyntaxParser;
			if (parser != null)
				Collect(parser.SyntaxTree.Root, 0, old);
		}

		void Collect(ISyntaxNode node, int level, Dictionary<Point, bool> old)
		{
			foreach (ISyntaxNode child in node.ChildList)
			{
				if (child.Range.EndPoint.Y > child.Range.StartPoint.Y)
				{
					bool visible;
					if (!old.TryGetValue(child.Range.StartPoint, out visible))
						visible = true;
					ranges.Add(new OutlineRange(child.Range.StartPoint, child.Range.EndPoint, level, child.Name, visible));
				}
				Collect(child, level + 1, old);
			}
		}

		public int GetOutlineRanges(IList<IRange> list)
		{
			if (ranges.Count == 0)
				OutlineText();
			foreach (IOutlineRange r in ranges)
				list.Add(r);
			return ranges.Count;
		}

		public IOutlineRange GetOutlineRange(Point position)
		{
			if (ranges.Count == 0)
				OutlineText();
			foreach (IOutlineRange r in ranges)
				if (r.StartPoint == position)
					return r;
			return null;
		}
	}

	public class Gutter
	{
		public bool Visible { get; set; }
		public GutterOptions Options { get; set; }
	}

	public class Braces
	{
		public Color BackColor { get; set; }
		public BracesOptions BracesOptions { get; set; }
	}

	public class SyntaxPaint
	{
		/// <summary>Whether syntax errors show as hints; the stand-in marks them with the selection highlight.</summary>
		public bool SyntaxErrorsHints { get; set; }
	}

	/// <summary>The editor's key bindings: extra keys mapped to editor actions.</summary>
	public class KeyList
	{
		readonly Dictionary<Keys, Delegate> keys = new Dictionary<Keys, Delegate>();
		readonly KeyHandlers handlers;

		internal KeyList(SyntaxEdit edit) { handlers = new KeyHandlers(edit); }

		public KeyHandlers Handlers { get { return handlers; } }
		public void Add(Keys key, KeyEvent action) { keys[key] = action; }

		internal bool Execute(Keys key)
		{
			Delegate d;
			if (!keys.TryGetValue(key, out d))
				return false;
			d.DynamicInvoke();
			return true;
		}
	}

	public class KeyHandlers
	{
		public readonly KeyEvent undoEvent, redoEvent, cutEvent, copyEvent, pasteEvent, selectAllEvent;

		internal KeyHandlers(SyntaxEdit edit)
		{
			undoEvent = () => edit.Source.Undo();
			redoEvent = () => edit.Source.Redo();
			cutEvent = () => edit.Selection.Cut();
			copyEvent = () => edit.Selection.Copy();
			pasteEvent = () => edit.Selection.Paste();
			selectAllEvent = () => edit.Selection.SelectAll();
		}
	}

	/// <summary>The editor's text: caret position, undo and redo, inserts, bookmarks and syntax errors.</summary>
	public class SyntaxEditSource
	{
		readonly SyntaxEdit edit;
		readonly BookMarks bookMarks = new BookMarks();
		readonly List<ISyntaxError> syntaxErrors = new List<ISyntaxError>();

		internal SyntaxEditSource(SyntaxEdit edit) { this.edit = edit; }

		public Point Position { get { return edit.Position; } set { edit.Position = value; } }
		public bool Overwrite { get; set; }
		public BookMarks BookMarks { get { return bookMarks; } }

		/// <summary>The syntax errors of the attached parser's tree.</summary>
		public IList<ISyntaxError> SyntaxErrors
		{
			get
			{
				syntaxErrors.Clear();
				var parser = edit.Lexer as ISyntaxParser;
				if (parser != null)
					CollectErrors(parser.SyntaxTree.Root);
				return syntaxErrors;
			}
		}

		void CollectErrors(ISyntaxNode node)
		{
			syntaxErrors.AddRange(node.Errors);
			foreach (ISyntaxNode child in node.ChildList)
				CollectErrors(child);
		}

		public bool CanUndo() { return edit.CanUndo; }
		public bool CanRedo() { return edit.CanRedo; }
		public void Undo() { edit.Undo(); }
		public void Redo() { edit.Redo(); }

		public void NewLine() { InsertBlock(Environment.NewLine); }

		/// <summary>Inserts text at the caret and puts the caret after it.</summary>
		public void InsertBlock(string text)
		{
			edit.SelectionLength = 0;
			edit.SelectedText = text;
		}

		/// <summary>Selects the first error, so that the user sees where it is.</summary>
		public void HighlightSyntaxErrors()
		{
			IList<ISyntaxError> errors = SyntaxErrors;
			if (errors.Count > 0)
				edit.Selection.SetSelection(SelectionType.Stream, errors[0].Range.StartPoint, errors[0].Range.EndPoint);
		}

		public void UnhighlightSyntaxErrors() { edit.SelectionLength = 0; }
	}

	/// <summary>The selection: clipboard operations and ranges by (column, line).</summary>
	public class Selection
	{
		readonly SyntaxEdit edit;

		internal Selection(SyntaxEdit edit) { this.edit = edit; }

		public bool CanCut() { return !edit.ReadOnly && edit.SelectionLength > 0; }
		public bool CanCopy() { return edit.SelectionLength > 0; }
		public bool CanPaste() { return !edit.ReadOnly && Clipboard.ContainsText(); }
		public void Cut() { edit.Cut(); }
		public void Copy() { edit.Copy(); }
		public void Paste() { edit.Paste(DataFormats.GetFormat(DataFormats.Text)); }
		public void SelectAll() { edit.SelectAll(); }

		public void SetSelection(SelectionType type, Point start, Point end)
		{
			int a = edit.IndexOf(start), b = edit.IndexOf(end);
			edit.Select(Math.Min(a, b), Math.Abs(b - a));
		}

		/// <summary>Re-indents the selected lines by their brace depth, a tab a level.</summary>
		public void SmartFormat()
		{
			int startLine = edit.GetLineFromCharIndex(edit.SelectionStart);
			int endLine = edit.GetLineFromCharIndex(edit.SelectionStart + edit.SelectionLength);
			string[] lines = edit.Lines;
			int depth = 0;
			for (int i = 0; i < startLine && i < lines.Length; i++)
				depth += Balance(lines[i]);
			for (int i = startLine; i <= endLine && i < lines.Length; i++)
			{
				string t = lines[i].Trim();
				int d = Math.Max(0, depth - (t.StartsWith("}") ? 1 : 0));
				lines[i] = t.Length == 0 ? string.Empty : new string('\t', d) + t;
				depth += Balance(t);
			}
			int caret = edit.SelectionStart;
			edit.Lines = lines;
			edit.SelectionStart = Math.Min(caret, edit.TextLength);
		}

		static int Balance(string line)
		{
			int n = 0;
			foreach (char c in line)
				n += c == '{' ? 1 : c == '}' ? -1 : 0;
			return n;
		}
	}

	public interface ISyntaxEdit
	{
		Point Position { get; set; }
		SyntaxEditSource Source { get; }
		Selection Selection { get; }
		Outlining Outlining { get; }
		ILexer Lexer { get; set; }
	}

	public class SyntaxEdit : RichTextBox, ISyntaxEdit
	{
		readonly SyntaxEditSource source;
		readonly Selection selection;
		readonly Outlining outlining;
		readonly KeyList keyList;
		readonly Gutter gutter = new Gutter { Visible = true };
		readonly Braces braces = new Braces();
		readonly SyntaxPaint syntaxPaint = new SyntaxPaint();
		SearchDialog searchDialog;
		GotoLineDialog gotoLineDialog;
		ILexer lexer;
		bool reparsePending;

		public SyntaxEdit()
		{
			source = new SyntaxEditSource(this);
			selection = new Selection(this);
			outlining = new Outlining(this);
			keyList = new KeyList(this);
			AcceptsTab = true;
			WordWrap = false;
			DetectUrls = false;
			ScrollBars = RichTextBoxScrollBars.Both;
		}

		public SyntaxEdit(IContainer container) : this() { if (container != null) container.Add(this); }

		public SyntaxEditSource Source { get { return source; } }
		public Selection Selection { get { return selection; } }
		public Outlining Outlining { get { return outlining; } }
		public KeyList KeyList { get { return keyList; } }
		public Gutter Gutter { get { return gutter; } }
		public Braces Braces { get { return braces; } }
		public SyntaxPaint SyntaxPaint { get { return syntaxPaint; } }

		public new EditBorderStyle BorderStyle
		{
			get { return (EditBorderStyle)(int)base.BorderStyle; }
			set { base.BorderStyle = value == EditBorderStyle.None ? System.Windows.Forms.BorderStyle.None : value == EditBorderStyle.FixedSingle ? System.Windows.Forms.BorderStyle.FixedSingle : System.Windows.Forms.BorderStyle.Fixed3D; }
		}

		/// <summary>The parser that reads this editor's text; it reparses after each change.</summary>
		public ILexer Lexer
		{
			get { return lexer; }
			set
			{
				var old = lexer as SyntaxParser;
				if (old != null)
					old.TextSource = null;
				lexer = value;
				var parser = lexer as SyntaxParser;
				if (parser != null)
				{
					parser.TextSource = () => Text;
					parser.ReparseText();
				}
			}
		}

		/// <summary>The caret as (column, line), both from 0.</summary>
		public Point Position
		{
			get
			{
				int line = GetLineFromCharIndex(SelectionStart);
				return new Point(SelectionStart - GetFirstCharIndexFromLine(Math.Max(0, line)), line);
			}
			set
			{
				SelectionLength = 0;
				SelectionStart = IndexOf(value);
				OnSourceStateChanged();
			}
		}

		public SearchDialog SearchDialog { get { return searchDialog ?? (searchDialog = new SearchDialog(this)); } }
		public GotoLineDialog GotoLineDialog { get { return gotoLineDialog ?? (gotoLineDialog = new GotoLineDialog(this)); } }

		public event NotifyEvent SourceStateChanged;

		/// <summary>Moves the caret to (column, line) and scrolls it into view.</summary>
		public void MoveTo(Point position)
		{
			Position = position;
			ScrollToCaret();
		}

		internal int IndexOf(Point p)
		{
			int lineCount = Lines.Length;
			if (lineCount == 0)
				return 0;
			int line = Math.Max(0, Math.Min(p.Y, lineCount - 1));
			int start = GetFirstCharIndexFromLine(line);
			int length = Lines[line].Length;
			return start + Math.Max(0, Math.Min(p.X, length));
		}

		public void DisplaySearchDialog() { DisplaySearchDialog(FindForm()); }
		public void DisplaySearchDialog(IWin32Window owner) { SearchDialog.SearchText = SelectedText; SearchDialog.Show(owner, false); }
		public void DisplayReplaceDialog() { DisplayReplaceDialog(FindForm()); }
		public void DisplayReplaceDialog(IWin32Window owner) { SearchDialog.SearchText = SelectedText; SearchDialog.Show(owner, true); }

		/// <summary>Finds the search dialog's text again after the caret.</summary>
		public bool FindNext() { return Find(SearchDialog.SearchText); }

		/// <summary>Selects the next occurrence of the text after the selection, wrapping round to the start.</summary>
		public new bool Find(string text)
		{
			if (string.IsNullOrEmpty(text))
				return false;
			int from = SelectionStart + SelectionLength;
			int at = Text.IndexOf(text, Math.Min(from, TextLength), StringComparison.CurrentCultureIgnoreCase);
			if (at < 0)
				at = Text.IndexOf(text, StringComparison.CurrentCultureIgnoreCase);
			if (at < 0)
				return false;
			Select(at, text.Length);
			ScrollToCaret();
			return true;
		}

		public int ReplaceAll(string text, string replacement)
		{
			if (string.IsNullOrEmpty(text) || ReadOnly)
				return 0;
			int count = 0, at = 0;
			while ((at = Text.IndexOf(text, at, StringComparison.CurrentCultureIgnoreCase)) >= 0)
			{
				Select(at, text.Length);
				SelectedText = replacement ?? string.Empty;
				at += (replacement ?? string.Empty).Length;
				count++;
			}
			return count;
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyList.Execute(keyData))
				return true;
			if (keyData == Keys.Insert)
				source.Overwrite = !source.Overwrite;
			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected override void OnSelectionChanged(EventArgs e)
		{
			base.OnSelectionChanged(e);
			OnSourceStateChanged();
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			if (lexer is SyntaxParser && !reparsePending)
			{
				reparsePending = true;
				Application.Idle += Reparse;
			}
		}

		void Reparse(object sender, EventArgs e)
		{
			Application.Idle -= Reparse;
			reparsePending = false;
			var parser = lexer as SyntaxParser;
			if (parser != null && !IsDisposed)
			{
				parser.ReparseText();
				outlining.OutlineText();
			}
		}

		protected virtual void OnSourceStateChanged()
		{
			if (SourceStateChanged != null)
				SourceStateChanged(this, new NotifyEventArgs(Position));
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Application.Idle -= Reparse;
				if (searchDialog != null) searchDialog.Dispose();
				if (gotoLineDialog != null) gotoLineDialog.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
