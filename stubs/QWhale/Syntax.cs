// Stand-in for QWhale.Syntax (QWhale's parsers), which no registry serves: a parser reads the text
// of its editor (or its Strings) and builds a syntax tree of the declarations the editor's callers
// walk: namespaces, types, members and parameters for the C-like languages, found by a scan of
// tokens and braces; unbalanced brackets become syntax errors. No colouring.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using QWhale.Common;
using QWhale.Syntax.Parsers;

namespace QWhale.Syntax
{
	[Flags]
	public enum SyntaxOptions
	{
		None = 0, Outline = 1, SmartIndent = 2, CodeCompletion = 4, SyntaxErrors = 8, QuickInfoTips = 16,
		FormatSpaces = 32, FormatCase = 64, SmartFormat = 128, EnableNodeErrors = 256, HighlightErrors = 512,
		LexerOptimizeBuffering = 1024, Default = Outline | SmartIndent | CodeCompletion,
	}

	/// <summary>Lines of text.</summary>
	public class StringList : List<string>
	{
		public StringList() { }

		public StringList(TextReader reader)
		{
			string line;
			while ((line = reader.ReadLine()) != null)
				Add(line);
		}

		public string Text { get { return string.Join("\n", ToArray()); } }
	}

	/// <summary>Something that reads an editor's text: a parser.</summary>
	public interface ILexer
	{
		int DefaultState { get; set; }
		string XmlScheme { get; set; }
	}

	public interface ISyntaxAttribute
	{
		string Name { get; }
		object Value { get; }
	}

	public interface ISyntaxError
	{
		Point Position { get; }
		IRange Range { get; }
		string Description { get; }
	}

	public interface ISyntaxNode
	{
		string Name { get; }
		int NodeType { get; }
		Point Position { get; }
		IRange Range { get; }
		ISyntaxNode Parent { get; }
		IList<ISyntaxNode> ChildList { get; }
		int ChildCount { get; }
		bool HasChildren { get; }
		IList<ISyntaxAttribute> AttributeList { get; }
		bool HasAttributes { get; }
		IList<ISyntaxError> Errors { get; }
		bool HasErrors { get; }
		ISyntaxNode FindNode(int nodeType);
		ISyntaxAttribute FindAttribute(string name);
	}

	public class SyntaxAttribute : ISyntaxAttribute
	{
		public SyntaxAttribute(string name, object value) { Name = name; Value = value; }
		public string Name { get; private set; }
		public object Value { get; private set; }
	}

	public class SyntaxError : ISyntaxError
	{
		public SyntaxError(Point position, string description)
		{
			Position = position;
			Range = new QWhale.Common.Range(position, new Point(position.X + 1, position.Y));
			Description = description;
		}

		public Point Position { get; private set; }
		public IRange Range { get; private set; }
		public string Description { get; private set; }
	}

	public class SyntaxNode : ISyntaxNode
	{
		readonly List<ISyntaxNode> children = new List<ISyntaxNode>();
		readonly List<ISyntaxAttribute> attributes = new List<ISyntaxAttribute>();
		readonly List<ISyntaxError> errors = new List<ISyntaxError>();

		public SyntaxNode(string name, int nodeType, Point position)
		{
			Name = name;
			NodeType = nodeType;
			Position = position;
			Range = new QWhale.Common.Range(position, position);
		}

		public string Name { get; set; }
		public int NodeType { get; set; }
		public Point Position { get; set; }
		public IRange Range { get; set; }
		public ISyntaxNode Parent { get; private set; }
		public IList<ISyntaxNode> ChildList { get { return children; } }
		public int ChildCount { get { return children.Count; } }
		public bool HasChildren { get { return children.Count > 0; } }
		public IList<ISyntaxAttribute> AttributeList { get { return attributes; } }
		public bool HasAttributes { get { return attributes.Count > 0; } }
		public IList<ISyntaxError> Errors { get { return errors; } }
		public bool HasErrors { get { return errors.Count > 0; } }

		public SyntaxNode AddChild(SyntaxNode node)
		{
			node.Parent = this;
			children.Add(node);
			return node;
		}

		public ISyntaxNode FindNode(int nodeType)
		{
			foreach (ISyntaxNode child in children)
				if (child.NodeType == nodeType)
					return child;
			return null;
		}

		public ISyntaxAttribute FindAttribute(string name)
		{
			foreach (ISyntaxAttribute a in attributes)
				if (a.Name == name)
					return a;
			return null;
		}

		public override string ToString() { return Name; }
	}

	public class SyntaxTree
	{
		public SyntaxTree(ISyntaxNode root) { Root = root; }
		public ISyntaxNode Root { get; private set; }
	}

	/// <summary>The syntax trees a parser completes names from.</summary>
	public class CompletionRepository
	{
		readonly List<SyntaxTree> trees = new List<SyntaxTree>();

		public void RegisterSyntaxTree(SyntaxTree tree) { if (tree != null && !trees.Contains(tree)) trees.Add(tree); }
	}

	public interface ISyntaxParser : ILexer
	{
		SyntaxTree SyntaxTree { get; }
		SyntaxOptions Options { get; set; }
		ISyntaxNode GetNodeAt(Point position);
		void ReparseText();
	}

	/// <summary>A parser: ReparseText reads the text and rebuilds SyntaxTree, then raises TextReparsed.</summary>
	public class SyntaxParser : ISyntaxParser
	{
		readonly CompletionRepository completionRepository = new CompletionRepository();
		StringList strings = new StringList();
		SyntaxTree syntaxTree;

		public SyntaxParser()
		{
			syntaxTree = new SyntaxTree(new SyntaxNode(string.Empty, (int)NetNodeType.Unit, Point.Empty));
		}

		public int DefaultState { get; set; }
		public string XmlScheme { get; set; }
		public SyntaxOptions Options { get; set; }
		public CompletionRepository CompletionRepository { get { return completionRepository; } }
		public SyntaxTree SyntaxTree { get { return syntaxTree; } }

		/// <summary>The text parsed when no editor is attached.</summary>
		public StringList Strings
		{
			get { return strings; }
			set { strings = value ?? new StringList(); }
		}

		/// <summary>Gives the text of the editor the parser is attached to.</summary>
		internal Func<string> TextSource { get; set; }

		public event EventHandler TextReparsed;

		public void ReparseText()
		{
			string text = TextSource != null ? TextSource() : strings.Text;
			var root = new SyntaxNode(string.Empty, (int)NetNodeType.Unit, Point.Empty);
			Parse(text ?? string.Empty, root);
			syntaxTree = new SyntaxTree(root);
			if (TextReparsed != null)
				TextReparsed(this, EventArgs.Empty);
		}

		/// <summary>Fills the root; this one only checks that brackets pair up.</summary>
		protected virtual void Parse(string text, SyntaxNode root)
		{
			var tokens = Tokenizer.Scan(text, CommentStyle);
			CheckBrackets(tokens, root);
		}

		protected virtual Tokenizer.Comments CommentStyle { get { return Tokenizer.Comments.CStyle; } }

		protected void CheckBrackets(List<Tokenizer.Token> tokens, SyntaxNode root)
		{
			var open = new Stack<Tokenizer.Token>();
			foreach (Tokenizer.Token t in tokens)
			{
				if (t.Text == "(" || t.Text == "[" || t.Text == "{")
					open.Push(t);
				else if (t.Text == ")" || t.Text == "]" || t.Text == "}")
				{
					string expected = t.Text == ")" ? "(" : t.Text == "]" ? "[" : "{";
					if (open.Count == 0 || open.Peek().Text != expected)
						AddError(root, t.Position, "Unexpected '" + t.Text + "'");
					else
						open.Pop();
				}
			}
			foreach (Tokenizer.Token t in open)
				AddError(root, t.Position, "'" + t.Text + "' is not closed");
		}

		protected void AddError(SyntaxNode node, Point position, string description)
		{
			if ((Options & SyntaxOptions.EnableNodeErrors) != 0 || (Options & SyntaxOptions.HighlightErrors) != 0)
				node.Errors.Add(new SyntaxError(position, description));
		}

		/// <summary>The innermost node whose range holds the position.</summary>
		public ISyntaxNode GetNodeAt(Point position)
		{
			ISyntaxNode node = syntaxTree.Root, found = null;
			while (node != null)
			{
				ISyntaxNode next = null;
				foreach (ISyntaxNode child in node.ChildList)
				{
					var r = child.Range as QWhale.Common.Range;
					if (r != null && r.Contains(position))
					{
						next = child;
						break;
					}
				}
				if (next == null)
					break;
				found = node = next;
			}
			return found ?? syntaxTree.Root;
		}
	}

	/// <summary>XML: checks that tags pair up.</summary>
	public class XmlParser : SyntaxParser
	{
		protected override void Parse(string text, SyntaxNode root)
		{
			var open = new Stack<KeyValuePair<string, Point>>();
			int line = 0, col = 0;
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '<' && i + 1 < text.Length && text[i + 1] != '?' && text[i + 1] != '!')
				{
					int end = text.IndexOf('>', i);
					if (end < 0)
					{
						AddError(root, new Point(col, line), "'<' is not closed");
						break;
					}
					string tag = text.Substring(i + 1, end - i - 1);
					var pos = new Point(col, line);
					if (tag.StartsWith("/"))
					{
						string name = tag.Substring(1).Trim();
						if (open.Count == 0 || open.Peek().Key != name)
							AddError(root, pos, "Unexpected end tag '" + name + "'");
						else
							open.Pop();
					}
					else if (!tag.EndsWith("/"))
					{
						string name = tag.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0];
						open.Push(new KeyValuePair<string, Point>(name, pos));
					}
				}
				if (text[i] == '\n') { line++; col = 0; } else col++;
			}
			foreach (var o in open)
				AddError(root, o.Value, "Element '" + o.Key + "' is not closed");
		}
	}

	/// <summary>Splits source text into words, numbers and single punctuation marks, skipping comments and strings.</summary>
	public static class Tokenizer
	{
		public enum Comments { CStyle, Basic, Sql }

		public struct Token
		{
			public string Text;
			public Point Position;
			public Point End;
			public override string ToString() { return Text; }
		}

		public static List<Token> Scan(string text, Comments comments)
		{
			var tokens = new List<Token>();
			int i = 0, line = 0, col = 0;
			Action<int> advance = n =>
			{
				for (int k = 0; k < n && i < text.Length; k++, i++)
				{
					if (text[i] == '\n') { line++; col = 0; }
					else col++;
				}
			};
			while (i < text.Length)
			{
				char c = text[i];
				if (char.IsWhiteSpace(c)) { advance(1); continue; }
				bool lineComment = comments == Comments.CStyle && c == '/' && Next(text, i) == '/'
					|| comments == Comments.Basic && c == '\''
					|| comments == Comments.Sql && c == '-' && Next(text, i) == '-';
				if (lineComment)
				{
					while (i < text.Length && text[i] != '\n') advance(1);
					continue;
				}
				if (comments != Comments.Basic && c == '/' && Next(text, i) == '*')
				{
					advance(2);
					while (i < text.Length && !(text[i] == '*' && Next(text, i) == '/')) advance(1);
					advance(2);
					continue;
				}
				var start = new Point(col, line);
				if (c == '"' || (c == '\'' && comments != Comments.Basic))
				{
					advance(1);
					while (i < text.Length && text[i] != c && text[i] != '\n')
						advance(text[i] == '\\' && comments == Comments.CStyle ? 2 : 1);
					advance(1);
					tokens.Add(new Token { Text = "\"\"", Position = start, End = new Point(col, line) });
					continue;
				}
				if (char.IsLetterOrDigit(c) || c == '_' || c == '@')
				{
					var sb = new StringBuilder();
					while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '@'))
					{
						sb.Append(text[i]);
						advance(1);
					}
					tokens.Add(new Token { Text = sb.ToString(), Position = start, End = new Point(col, line) });
					continue;
				}
				advance(1);
				tokens.Add(new Token { Text = c.ToString(), Position = start, End = new Point(col, line) });
			}
			return tokens;
		}

		static char Next(string text, int i) { return i + 1 < text.Length ? text[i + 1] : '\0'; }
	}
}

namespace QWhale.Syntax.CodeCompletion { static class NamespaceDoc { } }
namespace QWhale.Syntax.Lexer { static class NamespaceDoc { } }
