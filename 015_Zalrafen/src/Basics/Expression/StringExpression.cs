/*
 * String-processing nodes that share one pipeline: StringExpressionBase holds a bindable Input
 * string and a read-only Output, and during validation passes Input to the abstract ValidateA of a
 * subclass. Each subclass either turns the input into a new string (case change, replacement,
 * trim) or passes it through while filling extra read-only values (search index and found flag,
 * length and empty flag). The base publishes Output and adds the Trigger bit when the result
 * differs or ValidateA reports a forced change. Serialization is layered: each class writes base
 * data first, then a version marker and its own values, and reads them back in that order.
 */
using System;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics.Expression
{
	/// <summary>
	/// Abstract base; subclasses supply only ValidateA and their own serialized values, while the
	/// change detection against lastOutput lives here.
	/// </summary>
	[VToolBoxItem("String Expression", "", "Icons.ExpressionBase.png", "Zalrafen.Nodes.Design")]
	[Serializable]
	[ClassIcon("Icons.ExpressionBase.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[Category("Logic")]
	[SmallAttribute]
	[SortAttribute(25)]
	[PropertyBindingTransformer("Input", "Output")]
	public abstract class StringExpressionBase : VComponent
	{
		#region DataMembers

		protected override BGroup InputGroups { get {  return BGroup.Render; } }
		protected override VEdition Edition { get {  return VEdition.Basics; } }

		/// <summary>
		/// Input value object; its group is Render, the same bit ValidateComponent2 tests before
		/// recomputing.
		/// </summary>
		protected VString _Input;
		[TextEditor(VTextType.String, true)]
		[EditorAttribute("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[DefaultValue("")]
		[VBindable]
		[Category("String")]
		[Sort(1)]
		public string Input { get { return _Input.Value; } set { _Input.SetValue(value); } }

		/// <summary>
		/// Result value in the Trigger group; only ValidateComponent2 writes it through SetValue,
		/// so the public property has no setter.
		/// </summary>
		protected VString _Output;
		[VBindable(VBindableSupport.Get)]
		[DefaultValue("")]
		[Category("String")]
		[Sort(1)]
		public string Output { get { return _Output.Value; } }

		#endregion

		public StringExpressionBase(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
		{
			_Input = new VString(Zalrafen.Kernel.CModel.BGroup.Render, this, "");
			_Output = new VString(Zalrafen.Kernel.CModel.BGroup.Trigger, this, "");
		}

		#region Serialize

		/// <summary>
		/// Writes base data, a version marker of 1, then Input and Output; Deserialize must read
		/// exactly this order, and subclasses append their own block after it.
		/// </summary>
		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Input);
			serializer.Write(_Output);
		}
		
		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Reads the version marker written by Serialize before the two value objects, which
			// replace the ones created in the constructor.
			deserializer.ReadVersion(1);
			_Input = (VString)deserializer.ReadObject();
			_Output = (VString)deserializer.ReadObject();
		}

		#endregion

		/// <summary>
		/// Recomputes only when the Render bit is set in groups. Example: lastOutput starts null,
		/// so a first pass yielding "abc" sets Output, stores "abc" and adds Trigger; a later pass
		/// yielding "abc" again adds nothing unless ValidateA set forced. The possibly extended
		/// groups then go to the base implementation.
		/// </summary>
		protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
		{
			if((groups & BGroup.Render) != 0)
			{
				string input = _Input.Value;
				// ValidateA may set this to publish even when the string is unchanged, for
				// subclasses whose other outputs moved.
				bool forced = false;
				string output = ValidateA(renderer, device, input, ref forced);
				if(forced || output != lastOutput)
				{
					_Output.SetValue(output);
					lastOutput = output;					
					groups |= BGroup.Trigger;
				}
			}
			return base.ValidateComponent2(renderer, device, groups);
		}
		
		
		/// <summary>
		/// Subclass hook: receives the current Input, which may be null, returns the string for
		/// Output, and may set forceChanged.
		/// </summary>
		protected abstract string ValidateA(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, string input, ref bool forceChanged);

		/// <summary>
		/// Last published result, compared by string value; it is a plain field and Serialize does
		/// not write it.
		/// </summary>
		private string lastOutput = null;
	}

	[VToolBoxItem("String Casing", "Casing", "Icons.ExpressionBase.png", "Zalrafen.Nodes.Design",
	 BaseItem = typeof(StringExpressionBase),
	 ParentItem = typeof(StringExpressionBase)
	)]
	[Serializable]
	[ClassIcon("Icons.ExpressionBase.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[Category("Logic")]
	public class StringExprCasing : StringExpressionBase
	{
		#region Members

		/// <summary>
		/// Casing is stored as an int and cast to and from StringCasing in the property.
		/// </summary>
		protected VInt32 _Casing;
		[VBindable]
		[DefaultValue(StringCasing.ToLower)]
		[Category("String")]
		[Sort(10)]
		public StringCasing Casing { get { return (StringCasing)_Casing.Value; } set { _Casing.SetValue((int)value); } }

		#endregion

		public StringExprCasing(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
		{
			_Casing = new VInt32(Zalrafen.Kernel.CModel.BGroup.Render, this, 0);
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Casing);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Casing = (VInt32)deserializer.ReadObject();
		}

		/// <summary>
		/// Null input gives an empty string. Only ToLower selects lower case; any other
		/// StringCasing value gives upper case. Both conversions use the current culture, so "Abc"
		/// becomes "abc" or "ABC".
		/// </summary>
		protected override string ValidateA(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, string input, ref bool forceChanged)
		{
			if(input == null) return "";
			if(Casing != StringCasing.ToLower) return input.ToUpper();
			return input.ToLower();
		}
	}

	[VToolBoxItem("String Replace", "Replace", "Icons.ExpressionBase.png", "Zalrafen.Nodes.Design",
	 BaseItem = typeof(StringExpressionBase),
	 ParentItem = typeof(StringExpressionBase)
	)]
	[Serializable]
	[ClassIcon("Icons.ExpressionBase.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[Category("Logic")]
	public class StringExprReplace : StringExpressionBase
	{
		#region Members
		
		protected VString _Search;
		[TextEditor(VTextType.SingleLine, false)]
		[EditorAttribute("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[DefaultValue("")]
		[VBindable]
		[Category("String")]
		[Sort(10)]
		public string Search{ get{ return _Search.Value; } set{ _Search.SetValue(value); } }


		protected VString _Replace;
		[TextEditor(VTextType.SingleLine, false)]
		[EditorAttribute("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[DefaultValue("")]
		[VBindable]
		[Category("String")]
		[Sort(11)]
		public string Replace{ get{ return _Replace.Value; } set{ _Replace.SetValue(value); } }

		#endregion
		
		public StringExprReplace(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
		{
			_Search = new VString(Zalrafen.Kernel.CModel.BGroup.Render, this, "");
			_Replace = new VString(Zalrafen.Kernel.CModel.BGroup.Render, this, "");
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Search);
			serializer.Write(_Replace);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Search = (VString)deserializer.ReadObject();
			_Replace = (VString)deserializer.ReadObject();
		}

		protected override string ValidateA(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, string input, ref bool forceChanged)
		{
			// Null and empty input both give an empty string.
			if(input == null || input == "") return "";
			
			string search = _Search.Value;
			string replace = _Replace.Value;
			
			// An empty search string returns the input unchanged, which keeps string.Replace from
			// throwing on an empty old value.
			if(search == null || search == "") return input;
			// A null replacement counts as empty, so matches are removed: input "a-b-c" with
			// search "-" gives "abc"; with replace "+" it gives "a+b+c".
			if(replace == null) replace  = "";
			
			return input.Replace(search, replace);
		}
	}

	[VToolBoxItem("String Search", "Search", "Icons.ExpressionBase.png", "Zalrafen.Nodes.Design",
	 BaseItem = typeof(StringExpressionBase),
	 ParentItem = typeof(StringExpressionBase)
	)]
	[Serializable]
	[ClassIcon("Icons.ExpressionBase.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[Category("Logic")]
	public class StringExprSearch : StringExpressionBase
	{
		#region Members
		
		protected VString _Search;
		[TextEditor(VTextType.SingleLine, false)]
		[EditorAttribute("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[DefaultValue("")]
		[VBindable]
		[Category("String")]
		[Sort(10)]
		public string Search{ get{ return _Search.Value; } set{ _Search.SetValue(value); } }

		/// <summary>
		/// Index of the first match or -1; it starts at -1 and belongs to the Trigger group like
		/// Output.
		/// </summary>
		protected VInt32 _Index;
		[VBindable(VBindableSupport.Get)]
		[Category("String")]
		[Sort(11)]
		public int Index{ get { return _Index.Value; } }

		protected VBoolean _Found;
		[VBindable(VBindableSupport.Get)]
		[Category("String")]
		[Sort(12)]
		public bool Found{ get { return _Found.Value; } }

		#endregion
		
		public StringExprSearch(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
		{
			_Search = new VString(Zalrafen.Kernel.CModel.BGroup.Render, this, "");
			_Index	= new VInt32(Zalrafen.Kernel.CModel.BGroup.Trigger, this, -1);
			_Found	= new VBoolean(Zalrafen.Kernel.CModel.BGroup.Trigger, this, false);
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Search);
			serializer.Write(_Index);
			serializer.Write(_Found);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Search = (VString)deserializer.ReadObject();
			_Index = (VInt32)deserializer.ReadObject();
			_Found = (VBoolean)deserializer.ReadObject();
		}

		/// <summary>
		/// Output mirrors the input, null included; the result lives in Index and Found. Example:
		/// input "hello" with search "ll" gives Index 2 and Found true; an empty search or empty
		/// input gives -1 and false.
		/// </summary>
		protected override string ValidateA(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, string input, ref bool forceChanged)
		{
			string search	= _Search.Value;

			int index = -1;

			if(input == null || input == "" || search == null || search == "")
			{
				index = -1;
			}
			else
			{
				// IndexOf with a string argument compares using the current culture.
				index = input.IndexOf(search);
			}
			
			// Whatever SetValue returns is OR'd into forceChanged, so the base can publish Output
			// and add Trigger even though the string itself did not change.
			forceChanged |= _Index.SetValue(index);
			forceChanged |= _Found.SetValue(index >= 0);

			return input;
		}
	}

	[VToolBoxItem("String Trim", "Trim", "Icons.ExpressionBase.png", "Zalrafen.Nodes.Design",
	 BaseItem = typeof(StringExpressionBase),
	 ParentItem = typeof(StringExpressionBase)
	)]
	[Serializable]
	[ClassIcon("Icons.ExpressionBase.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[Category("Logic")]
	public class StringExprTrim : StringExpressionBase
	{
		#region Members
		
		protected VBoolean _TrimStart;
		[DefaultValue(true)]
		[VBindable]
		[Category("String")]
		[Sort(10)]
		public bool TrimStart{ get{ return _TrimStart.Value; } set{ _TrimStart.SetValue(value); } }

		protected VString _StartChars;
		[TextEditor(VTextType.SingleLine, false)]
		[EditorAttribute("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[DefaultValue("")]
		[VBindable]
		[Category("String")]
		[Sort(11)]
		public string StartChars{ get{ return _StartChars.Value; } set{ _StartChars.SetValue(value); } }


		protected VBoolean _TrimEnd;
		[DefaultValue(true)]
		[VBindable]
		[Category("String")]
		[Sort(12)]
		public bool TrimEnd{ get{ return _TrimEnd.Value; } set{ _TrimEnd.SetValue(value); } }

		protected VString _EndChars;
		[TextEditor(VTextType.SingleLine, false)]
		[EditorAttribute("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		[DefaultValue("")]
		[VBindable]
		[Category("String")]
		[Sort(13)]
		public string EndChars{ get{ return _EndChars.Value; } set{ _EndChars.SetValue(value); } }

		#endregion
		
		public StringExprTrim(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
		{
			_TrimStart = new VBoolean(Zalrafen.Kernel.CModel.BGroup.Render, this, true);
			_StartChars = new VString(Zalrafen.Kernel.CModel.BGroup.Render, this, "");
			_TrimEnd = new VBoolean(Zalrafen.Kernel.CModel.BGroup.Render, this, true);
			_EndChars = new VString(Zalrafen.Kernel.CModel.BGroup.Render, this, "");
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_TrimStart);
			serializer.Write(_StartChars);
			serializer.Write(_TrimEnd);
			serializer.Write(_EndChars);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_TrimStart = (VBoolean)deserializer.ReadObject();
			_StartChars = (VString)deserializer.ReadObject();
			_TrimEnd = (VBoolean)deserializer.ReadObject();
			_EndChars = (VString)deserializer.ReadObject();
		}

		/// <summary>
		/// Null and empty input give an empty string. Example: "xxhi  " with StartChars "x" and
		/// empty EndChars loses the leading x's, then trailing white space, giving "hi".
		/// </summary>
		protected override string ValidateA(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, string input, ref bool forceChanged)
		{
			if(input == null || input == "") return "";
			
			string startChars = _StartChars.Value;
			string endChars   = _EndChars.Value;

			// An empty character list becomes null, and trimming with a null array removes white
			// space instead of nothing.
			if(startChars == "") startChars = null;
			if(endChars == "") endChars = null;

			bool trimStart = _TrimStart.Value;
			bool trimEnd   = _TrimEnd.Value;

			// Start is trimmed before end; each side is skipped when its flag is false.
			if(trimStart) input = input.TrimStart(startChars != null ? startChars.ToCharArray() : null);
			if(trimEnd) input = input.TrimEnd(endChars != null ? endChars.ToCharArray() : null);
			return input;
		}
	}

	[VToolBoxItem("String Length", "Length", "Icons.ExpressionBase.png", "Zalrafen.Nodes.Design",
	 BaseItem = typeof(StringExpressionBase),
	 ParentItem = typeof(StringExpressionBase)
	)]
	[Serializable]
	[ClassIcon("Icons.ExpressionBase.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[Category("Logic")]
	public class StringExprLength : StringExpressionBase
	{
		#region Members
		
		protected VInt32 _Length;
		[VBindable(VBindableSupport.Get)]
		[Category("String")]
		[Sort(11)]
		public int Length{ get { return _Length.Value; } }

		protected VBoolean _IsEmpty;
		[VBindable(VBindableSupport.Get)]
		[Category("String")]
		[Sort(12)]
		public bool IsEmpty{ get { return _IsEmpty.Value; } }

		#endregion
		
		public StringExprLength(Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
		{
			// Defaults of 0 and true match the result for an empty input.
			_Length	= new VInt32(Zalrafen.Kernel.CModel.BGroup.Trigger, this, 0);
			_IsEmpty = new VBoolean(Zalrafen.Kernel.CModel.BGroup.Trigger, this, true);
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Length);
			serializer.Write(_IsEmpty);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_Length = (VInt32)deserializer.ReadObject();
			_IsEmpty = (VBoolean)deserializer.ReadObject();
		}

		/// <summary>
		/// Null and empty input both give Length 0 and IsEmpty true; "abc" gives 3 and false.
		/// Output is the input unchanged, and both SetValue results feed forceChanged as in the
		/// search node.
		/// </summary>
		protected override string ValidateA(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, string input, ref bool forceChanged)
		{
			int length = 0;
			if(input != null && input != "")
			{
				length = input.Length;
			}
			forceChanged |= _Length.SetValue(length);
			forceChanged |= _IsEmpty.SetValue(length == 0);

			return input;
		}
	}
}
