// Stand-in for QWhale.Syntax.Parsers (QWhale's language parsers), which no registry serves: the C#
// and JScript parsers find declarations by a scan of tokens and braces, the VB parser by its
// Class/Sub/Function ... End lines; the SQL parsers only check brackets. Registered types and
// assemblies are kept for completion.
using System;
using System.Collections.Generic;
using System.Drawing;
using QWhale.Common;
using QWhale.Syntax;

namespace QWhale.Syntax.Parsers
{
	public enum NetNodeType
	{
		Unit, Namespace, Using, Class, Structure, Interface, Enum, Delegate, ClassType, ClassConstructor,
		ClassMethod, Method, Sub, Field, Property, Event, EnumField, Parameters, Parameter, Scope,
		Optionality, Name, Type, Block,
	}

	/// <summary>A parser of a .NET language: keeps the types and assemblies registered for completion.</summary>
	public class NetSyntaxParser : SyntaxParser
	{
		readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
		readonly List<string> assemblies = new List<string>();

		public void RegisterType(string name, Type type) { types[name] = type; }

		public void RegisterAssembly(string assemblyName)
		{
			if (!assemblies.Contains(assemblyName))
				assemblies.Add(assemblyName);
		}
	}

	/// <summary>C-like declarations: namespaces and types in braces, members ending in a body or ';'.</summary>
	public class CsParser : NetSyntaxParser
	{
		static readonly HashSet<string> scopes = new HashSet<string> { "public", "private", "protected", "internal" };
		static readonly Dictionary<string, NetNodeType> typeKeywords = new Dictionary<string, NetNodeType>
		{
			{ "class", NetNodeType.Class }, { "struct", NetNodeType.Structure }, { "interface", NetNodeType.Interface }, { "enum", NetNodeType.Enum },
		};

		protected override void Parse(string text, SyntaxNode root)
		{
			List<Tokenizer.Token> tokens = Tokenizer.Scan(text, CommentStyle);
			CheckBrackets(tokens, root);
			var open = new Stack<SyntaxNode>();
			SyntaxNode current = root;
			var statement = new List<Tokenizer.Token>();
			foreach (Tokenizer.Token t in tokens)
			{
				if (t.Text == "{")
				{
					SyntaxNode node = IsBody(current) ? null : OpenDeclaration(current, statement);
					open.Push(current);
					if (node != null)
					{
						current.AddChild(node);
						current = node;
					}
					else
					{
						var block = new SyntaxNode(string.Empty, (int)NetNodeType.Block, t.Position);
						block.Range.StartPoint = t.Position;
						current = block;
					}
					statement.Clear();
				}
				else if (t.Text == "}")
				{
					if (current.NodeType == (int)NetNodeType.Enum)
						AddEnumFields(current, statement);
					current.Range.EndPoint = t.End;
					current = open.Count > 0 ? open.Pop() : root;
					statement.Clear();
				}
				else if (t.Text == ";")
				{
					if (!IsBody(current))
						AddMember(current, statement, true);
					statement.Clear();
				}
				else
					statement.Add(t);
			}
			root.Range.EndPoint = tokens.Count > 0 ? tokens[tokens.Count - 1].End : Point.Empty;
		}

		/// <summary>Method, property and accessor bodies hold no declarations.</summary>
		static bool IsBody(SyntaxNode node)
		{
			return node.NodeType == (int)NetNodeType.Block || node.NodeType == (int)NetNodeType.ClassMethod
				|| node.NodeType == (int)NetNodeType.ClassConstructor || node.NodeType == (int)NetNodeType.Method
				|| node.NodeType == (int)NetNodeType.Property || node.NodeType == (int)NetNodeType.Event;
		}

		static bool IsTypeBody(SyntaxNode node)
		{
			return node.NodeType == (int)NetNodeType.Class || node.NodeType == (int)NetNodeType.Structure || node.NodeType == (int)NetNodeType.Interface;
		}

		SyntaxNode OpenDeclaration(SyntaxNode parent, List<Tokenizer.Token> st)
		{
			if (st.Count == 0)
				return null;
			int depth = 0;
			for (int i = 0; i < st.Count; i++)
			{
				string w = st[i].Text;
				if (w == "(" || w == "<" || w == "[") depth++;
				else if (w == ")" || w == ">" || w == "]") depth--;
				else if (depth == 0 && w == "namespace" && i + 1 < st.Count)
				{
					string name = string.Empty;
					for (int k = i + 1; k < st.Count; k++)
						name += st[k].Text;
					return Declare(name, NetNodeType.Namespace, st[i + 1], st);
				}
				else if (depth == 0 && typeKeywords.ContainsKey(w) && i + 1 < st.Count)
					return Declare(st[i + 1].Text, typeKeywords[w], st[i + 1], st);
			}
			if (IsTypeBody(parent))
				return AddMember(parent, st, false);
			return null;
		}

		/// <summary>A member of a type: its name stands before the parameter list, '=' or the end.</summary>
		SyntaxNode AddMember(SyntaxNode parent, List<Tokenizer.Token> st, bool standalone)
		{
			if (!IsTypeBody(parent) || st.Count == 0)
				return null;
			int paren = st.FindIndex(t => t.Text == "(");
			int assign = st.FindIndex(t => t.Text == "=");
			bool isDelegate = st.Exists(t => t.Text == "delegate");
			bool isEvent = st.Exists(t => t.Text == "event");
			SyntaxNode node;
			if (paren > 0 && (assign < 0 || paren < assign))
			{
				Tokenizer.Token name = st[paren - 1];
				NetNodeType kind = isDelegate ? NetNodeType.Delegate : name.Text == parent.Name ? NetNodeType.ClassConstructor : NetNodeType.ClassMethod;
				node = Declare(name.Text, kind, name, st);
				node.AddChild(Parameters(st, paren));
			}
			else
			{
				int end = assign >= 0 ? assign : st.Count;
				if (end == 0)
					return null;
				Tokenizer.Token name = st[end - 1];
				NetNodeType kind = isEvent ? NetNodeType.Event : standalone ? NetNodeType.Field : NetNodeType.Property;
				node = Declare(name.Text, kind, name, st);
			}
			if (standalone)
			{
				node.Range.EndPoint = st[st.Count - 1].End;
				parent.AddChild(node);
			}
			return node;
		}

		static SyntaxNode Parameters(List<Tokenizer.Token> st, int paren)
		{
			var list = new SyntaxNode(string.Empty, (int)NetNodeType.Parameters, st[paren].Position);
			var part = new List<Tokenizer.Token>();
			int depth = 0;
			for (int i = paren + 1; i < st.Count; i++)
			{
				string w = st[i].Text;
				if (w == "(" || w == "<" || w == "[") depth++;
				if (depth == 0 && (w == "," || w == ")"))
				{
					if (part.Count >= 2)
					{
						int eq = part.FindIndex(t => t.Text == "=");
						int nameAt = (eq >= 0 ? eq : part.Count) - 1;
						int first = 0;
						var p = new SyntaxNode(string.Empty, (int)NetNodeType.Parameter, part[nameAt].Position);
						if (part[0].Text == "ref" || part[0].Text == "out" || part[0].Text == "params" || part[0].Text == "this")
						{
							p.AttributeList.Add(new SyntaxAttribute(NetNodeType.Optionality.ToString(), part[0].Text));
							first = 1;
						}
						string type = string.Empty;
						for (int k = first; k < nameAt; k++)
							type += part[k].Text;
						p.Name = type;
						p.AttributeList.Add(new SyntaxAttribute(NetNodeType.Name.ToString(), part[nameAt].Text));
						list.AddChild(p);
					}
					part.Clear();
					if (w == ")")
						break;
					continue;
				}
				if (w == ")" || w == ">" || w == "]") depth--;
				part.Add(st[i]);
			}
			return list;
		}

		static void AddEnumFields(SyntaxNode node, List<Tokenizer.Token> st)
		{
			bool expectName = true;
			foreach (Tokenizer.Token t in st)
			{
				if (t.Text == ",") { expectName = true; continue; }
				if (expectName && (char.IsLetter(t.Text[0]) || t.Text[0] == '_'))
				{
					var f = new SyntaxNode(t.Text, (int)NetNodeType.EnumField, t.Position);
					f.Range.EndPoint = t.End;
					node.AddChild(f);
				}
				expectName = false;
			}
		}

		static SyntaxNode Declare(string name, NetNodeType kind, Tokenizer.Token nameToken, List<Tokenizer.Token> st)
		{
			var node = new SyntaxNode(name, (int)kind, nameToken.Position);
			node.Range.StartPoint = st[0].Position;
			node.Range.EndPoint = nameToken.End;
			foreach (Tokenizer.Token t in st)
				if (scopes.Contains(t.Text))
				{
					node.AttributeList.Add(new SyntaxAttribute(NetNodeType.Scope.ToString(), t.Text));
					break;
				}
			return node;
		}
	}

	/// <summary>JScript: C-like, and "function name(...)" declares a method.</summary>
	public class JsParser : CsParser
	{
		protected override void Parse(string text, SyntaxNode root)
		{
			base.Parse(text, root);
			List<Tokenizer.Token> tokens = Tokenizer.Scan(text, CommentStyle);
			for (int i = 0; i + 2 < tokens.Count; i++)
				if (tokens[i].Text == "function" && tokens[i + 2].Text == "(")
				{
					var m = new SyntaxNode(tokens[i + 1].Text, (int)NetNodeType.Method, tokens[i + 1].Position);
					m.Range.StartPoint = tokens[i].Position;
					m.Range.EndPoint = tokens[i + 1].End;
					m.AddChild(new SyntaxNode(string.Empty, (int)NetNodeType.Parameters, tokens[i + 2].Position));
					root.AddChild(m);
				}
		}
	}

	/// <summary>Visual Basic: Namespace, Class, Structure, Interface, Enum, Sub and Function blocks closed by End lines.</summary>
	public class VbParser : NetSyntaxParser
	{
		static readonly Dictionary<string, NetNodeType> blocks = new Dictionary<string, NetNodeType>(StringComparer.OrdinalIgnoreCase)
		{
			{ "Namespace", NetNodeType.Namespace }, { "Class", NetNodeType.Class }, { "Module", NetNodeType.Class },
			{ "Structure", NetNodeType.Structure }, { "Interface", NetNodeType.Interface }, { "Enum", NetNodeType.Enum },
			{ "Sub", NetNodeType.Sub }, { "Function", NetNodeType.Method }, { "Property", NetNodeType.Property },
		};

		protected override Tokenizer.Comments CommentStyle { get { return Tokenizer.Comments.Basic; } }

		protected override void Parse(string text, SyntaxNode root)
		{
			string[] lines = text.Replace("\r", string.Empty).Split('\n');
			SyntaxNode current = root;
			for (int y = 0; y < lines.Length; y++)
			{
				List<Tokenizer.Token> st = Tokenizer.Scan(lines[y], Tokenizer.Comments.Basic);
				if (st.Count == 0)
					continue;
				if (string.Equals(st[0].Text, "End", StringComparison.OrdinalIgnoreCase) && st.Count > 1 && blocks.ContainsKey(st[1].Text))
				{
					current.Range.EndPoint = new Point(lines[y].Length, y);
					if (current.Parent != null)
						current = (SyntaxNode)current.Parent;
					continue;
				}
				for (int i = 0; i + 1 < st.Count; i++)
				{
					NetNodeType kind;
					if (!blocks.TryGetValue(st[i].Text, out kind) || (i > 0 && string.Equals(st[i - 1].Text, "Exit", StringComparison.OrdinalIgnoreCase)))
						continue;
					var node = new SyntaxNode(st[i + 1].Text, (int)kind, new Point(st[i + 1].Position.X, y));
					node.Range.StartPoint = new Point(0, y);
					if (i > 0)
						node.AttributeList.Add(new SyntaxAttribute(NetNodeType.Scope.ToString(), st[0].Text.ToLowerInvariant()));
					if (kind == NetNodeType.Sub || kind == NetNodeType.Method)
						node.AddChild(new SyntaxNode(string.Empty, (int)NetNodeType.Parameters, node.Position));
					current.AddChild(node);
					current = node;
					break;
				}
			}
		}
	}

	/// <summary>SQL: bracket check only.</summary>
	public class SqlParser : SyntaxParser
	{
		protected override Tokenizer.Comments CommentStyle { get { return Tokenizer.Comments.Sql; } }
	}

	/// <summary>Microsoft SQL (T-SQL): bracket check only.</summary>
	public class MSSQLParser : SqlParser { }
}
