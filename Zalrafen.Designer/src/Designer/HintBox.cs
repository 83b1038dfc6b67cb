/*
 * Shows context hints in a read-only rich text box, with the title, annotation or description, and
 * body each drawn in its own font and color. A hint comes from an IDynamicHintProvider, either
 * passed directly, looked up by its UseTag, or found in DynamicHintDB under the object's full type
 * name. The database is filled from XML DynamicHints documents, keyed by tag without regard to
 * case. lastDHP and lastError stop the same hint or failure from being redrawn. While Active is
 * false, the hint calls clear the box instead of drawing.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.IO;

using Zalrafen.Designer.Shared;
using System.Xml;

namespace Zalrafen.Designer
{
	public class HintBox : System.Windows.Forms.UserControl, IDynamicHint
	{
		private DynamicHintDB	DB;

		private HintStyle		UNASSIGNED;
		private HintStyle		UNASSIGNED_T;
		private HintStyle		HEADLINE;
		private HintStyle		DESCRIPTION;
		private HintStyle		ANNOTATION;
		private HintStyle		READING;
		private System.Windows.Forms.RichTextBox RTB;
		private System.ComponentModel.Container components;

		public HintBox()
		{
			DB	= new DynamicHintDB();

			InitializeComponent();

			//---

			UNASSIGNED		= new HintStyle(new Font("Arial", 12.0f, FontStyle.Bold), Color.Red);
			UNASSIGNED_T	= new HintStyle(new Font("Arial", 10.0f, FontStyle.Bold), Color.Red);
			HEADLINE		= new HintStyle(new Font("Arial", 12.0f, FontStyle.Bold), Color.Navy);
			DESCRIPTION		= new HintStyle(new Font("Arial", 10.0f, FontStyle.Bold), Color.Black);
			ANNOTATION		= new HintStyle(new Font("Arial", 10.0f, FontStyle.Bold), Color.Green);
			READING			= new HintStyle(new Font("Arial", 10.0f, FontStyle.Regular), Color.Black);
		}

		/// <summary>
		/// Loads every embedded resource whose name ends in ".xml" and whose next-to-last dot
		/// segment starts with "DH_". For example, "App.Hints.DH_Nodes.xml" splits into segments
		/// ending "DH_Nodes" and "xml", so it is loaded. A later entry with the same tag replaces
		/// an earlier one.
		/// </summary>
		void AddResource(Type type)
		{
			String[] strs = type.Assembly.GetManifestResourceNames();
			foreach (string s in strs)
				if (s.ToLower().EndsWith(".xml"))
				{
					string[] strs2 = s.Split('.');
					if (strs2[strs2.Length-2].StartsWith("DH_"))
						using (Stream st = type.Assembly.GetManifestResourceStream(s))
							DB.Add(DynamicHints.Load(st));
				}
		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Vom Komponenten-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung. 
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			RTB = new System.Windows.Forms.RichTextBox();
			this.SuspendLayout();
			// 
			// RTB
			// 
			RTB.BorderStyle = BorderStyle.None;
			RTB.Dock = DockStyle.Fill;
			RTB.Location = new System.Drawing.Point(0, 0);
			RTB.Name = "RTB";
			RTB.ReadOnly = true;
			RTB.Size = new System.Drawing.Size(168, 168);
			RTB.TabIndex = 0;
			RTB.Text = "";
			RTB.KeyDown += new System.Windows.Forms.KeyEventHandler(RTB_KeyDown);
			// 
			// HintBox
			// 
			this.Controls.Add(RTB);
			this.Name = "HintBox";
			this.Size = new System.Drawing.Size(168, 168);
			this.ResumeLayout(false);

		}
		#endregion

		//------------------------------------------------------

		#region - - -   IDynamicHint   - - -

		bool active=false;
		public bool Active
		{
			get
			{
				return this.active;
			}
			set
			{
				// Every assignment clears the box, so new content appears only on the next SetHint
				// call.
				this.active=value;
				Clear();
			}
		}
		
		private IDynamicHintProvider lastDHP = null;
		private string lastError = null;
		/// <summary>
		/// Resetting lastDHP and lastError lets the next SetHint redraw even the same provider.
		/// </summary>
		public void Clear()
		{
			if (lastError != null || lastDHP != null)
			{
				lastError	= null;
				lastDHP		= null;
				RTB.Clear();
			}
		}

		public void SetHintObject(object obj)
		{
			if (!this.active)
				Clear();

			IDynamicHintProvider dhp = obj as IDynamicHintProvider;
			if (dhp != null)
			{
				String tag = dhp.UseTag;
				if (tag == null)
					SetHint(dhp);
				else
					SetHint(tag, dhp.Description);
			}
			else
			{
				// Objects that don't provide hints themselves are looked up by their full type
				// name. If none is found, the name is recorded through SetError, and a null object
				// records null.
				if (obj != null && DB[obj.GetType().FullName] != null)
					SetHint(DB[obj.GetType().FullName]);
				else
					SetError(obj == null ? null : obj.GetType().FullName);
			}
		}

		public void SetHint(string tag)
		{
			SetHint(tag, null);
		}

		public void SetHint(string tag, string annotation)
		{
			if (!this.active)
			{
				Clear();
				return;
			}

			if (tag == null)
			{
				Clear();
				return;
			}

			tag = tag.Trim();

			if (tag == "")
			{
				Clear();
				return;
			}

			IDynamicHintProvider dhp = DB[tag];

			if (dhp != null)
				SetHint(dhp, annotation);
			else
				SetError(tag);
		}

		public void SetHint(IDynamicHintProvider dhp)
		{
			SetHint(dhp, null);
		}

		public void SetHint(IDynamicHintProvider dhp, string annotation)
		{
			if (!this.active)
			{
				Clear();
				return;
			}

			// Only the provider is compared, so calling again with the same provider but a
			// different annotation doesn't redraw.
			if (lastDHP == dhp)
				return;
			lastError	= null;
			lastDHP		= dhp;

			RTB.Clear();

			if (dhp != null)
			{
				AppendText(HEADLINE, dhp.Title);
				AppendNewLine();
				AppendNewLine();
				
				// An annotation replaces the provider's own description rather than being shown
				// with it.
				if (annotation != null)
				{
					AppendText(ANNOTATION, annotation);
					AppendNewLine();
					AppendNewLine();
				}
				else if (dhp.Description != null)
				{
					AppendText(DESCRIPTION, dhp.Description);
					AppendNewLine();
					AppendNewLine();
				}

				AppendText(READING, dhp.Text);
			}
		}

		public void SetDescription(string description)
		{
			if (!this.active)
			{
				Clear();
				return;
			}

			RTB.Clear();
			AppendText(DESCRIPTION, description);
		}

		/// <summary>
		/// Clears the box and remembers the tag or type name that had no hint, so repeating the
		/// same failure does nothing.
		/// </summary>
		void SetError(string text)
		{
			if (lastError == text)
				return;

			lastError	= text;
			lastDHP		= null;
			RTB.Clear();
		}

		void AppendNewLine()
		{
			RTB.AppendText("\r\n");
		}

		void AppendText(HintStyle style, string text)
		{
			// Null or empty text adds nothing, so sections the provider leaves unset produce no
			// empty styled runs.
			if (style == null || text == null || text == "")
				return;

			int	start = RTB.TextLength;

			RTB.AppendText(text);
			// The new text is selected so that only it gets the style. Moving the caret to the end
			// afterwards means the next append starts after the styled run.
			RTB.SelectionStart	= start;
			RTB.SelectionLength	= RTB.TextLength - start;

			RTB.SelectionFont	= style.Font;
			RTB.SelectionColor	= style.Color;

			RTB.SelectionStart	= RTB.TextLength;
		}
		#endregion

		private void RTB_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
		
		}
	}

	public class HintStyle
	{
		private Font	font;
		private Color	color;

		public Font Font
		{
			get { return this.font; }
		}

		public Color Color
		{
			get { return this.color; }
		}

		public HintStyle(Font font, Color color)
		{
			// A font is required because AppendText applies it directly as the selection font.
			if (font == null)
				throw new ArgumentNullException("font");

			this.font	= font;
			this.color	= color;
		}
	}

	public class DynamicHintDB
	{
		/// <summary>
		/// Tags are compared with the invariant culture and ignoring case, so "dh_node" finds an
		/// entry tagged "DH_Node".
		/// </summary>
		private Hashtable table	= new Hashtable(StringComparer.InvariantCultureIgnoreCase);

		public	DynamicHintDB()
		{

		}

		public IDynamicHintProvider this[string tag]
		{
			get
			{
				if (tag == null)
					return null;
				return table[tag] as IDynamicHintProvider;
			}
		}

		public void Add(DynamicHints dh)
		{
			if (dh == null || dh.Hints == null || dh.Hints.Count == 0)
				return;

			foreach (DynamicHintEntry e in dh.Hints)
			{
				// Entries without a Tag can't be looked up and are skipped, and a repeated tag
				// overwrites the earlier entry.
				if (e.Tag != null)
					table[e.Tag] = e;
			}
		}
	}

	/// <summary>
	/// The XML root element is "DynamixHint", and each hint is an "Entry" element inside the Hints
	/// array element.
	/// </summary>
	[XmlRoot("DynamixHint")]
	public class DynamicHints
	{
		[XmlArrayItem("Entry", typeof(DynamicHintEntry))]
		public ArrayList	Hints				= new ArrayList();

		public DynamicHints()
		{

		}

		//------------------------------------

		static XmlSerializer hintXML;
		/// <summary>
		/// Mapping the empty prefix to the empty namespace keeps the serializer from adding its
		/// default namespace declarations to the output.
		/// </summary>
		static XmlSerializerNamespaces hintNS;

		static DynamicHints()
		{
			hintXML = new XmlSerializer(typeof(DynamicHints));
			hintNS	= new XmlSerializerNamespaces();
			hintNS.Add("","");
		}

		public void DumpXML()
		{
			hintXML.Serialize(Console.Out, this, hintNS);
		}

		public void Save(Stream stream)
		{
			hintXML.Serialize(stream, this, hintNS);
		}

		public static DynamicHints Load(Stream stream)
		{
			return((DynamicHints)(hintXML.Deserialize(stream)));
		}
		//------------------------------------
	}

	public class DynamicHintEntry : IDynamicHintProvider
	{
		private string tag;
		private string title;
		private string description;
		private string text;

		/// <summary>
		/// Always null, so SetHintObject renders an entry from its own title, description and text
		/// instead of looking it up by tag.
		/// </summary>
		[XmlIgnore]
		public string UseTag
		{
			get { return null; }
		}

		[XmlAttribute("Tag")]
		public string Tag
		{
			get { return this.tag; }
			set { this.tag = value; }
		}

		public string Title
		{
			get { return this.title; }
			set { this.title = value; }
		}

		public string Description
		{
			get { return this.description; }
			set { this.description = value; }
		}

		public string Text
		{
			get { return this.text; }
			set { this.text = value; }
		}

		//------------------------------------

		public DynamicHintEntry()
		{
		}

		public DynamicHintEntry(string tag, string title, string text)
		{
			this.tag			= tag;
			this.title			= title;
			this.text			= text;
			this.description	= null;
		}

		public DynamicHintEntry(string tag, string title, string text, string description)
		{
			this.tag			= tag;
			this.title			= title;
			this.text			= text;
			this.description	= description;
		}
	}
}
