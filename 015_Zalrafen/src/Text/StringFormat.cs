/*
 * Turns up to eight input values into one output string with a composite format pattern and a
 * chosen culture. It can also HTML- or URL-encode or decode the inputs and the result. Any change
 * in group A (pattern, culture, values, codecs) makes ValidateComponent2 rebuild the text. Group
 * B, which holds the output Formatted, is flagged only when the text really changed. A culture
 * change in the project invalidates group A, so the output follows the new culture.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Nodes;

using Microsoft.DirectX;
using D3D = Microsoft.DirectX.Direct3D;
using VMath = Zalrafen.Kernel.VMath;
using Zalrafen.OSD;

namespace Zalrafen.Text
{
	[SortAttribute(70)]
	[VToolBoxItem("Convert to Text", "ToText", "Icons.Format.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.Format.png", "Zalrafen.Nodes.Design")]
	[Category("Logic")]
	[PropertyBindingTransformerAttribute("Value0", "Formatted")]
	public class StringFormat : VComponent, INotifyCultureChanged
	{
		/// <summary>
		/// Only group A holds inputs, so only changes to it lead to recomputation.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.A; } }

		// vproperties (1/0)
		private VString _Formatted = null;
		/// <summary>
		/// Read-only output in group B, written only by ValidateComponent2.
		/// </summary>
		[VBindable(VBindableSupport.Output)]
		public string Formatted
		{
			get { return _Formatted.Value; }
		}

		protected VString _Format = null;
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[Sort(0)]
		[Category("Format")]
		[TextEditor(VTextType.WPF)]
		[DefaultValue("{0}")]
		public string Format
		{
			get { return _Format.Value; }
			set { _Format.SetValue(value); }
		}


		/// <summary>
		/// "Project" is the default culture name, and it is passed to VCultureInfo.GetCultureInfo
		/// together with the project file.
		/// </summary>
		protected VString _Culture = null;
		[Sort(1)]
		[Category("Format")]
		[DefaultValue("Project")]
		[Editor("Zalrafen.Kernel.Gfx.Design.CultureTypeEditor, Zalrafen.Kernel.Design", typeof(UITypeEditor))]
		public string Culture
		{
			get { return _Culture.Value; }
			set { _Culture.SetValue(value); }
		}

		/// <summary>
		/// The eight values fill placeholders {0} to {7}, in that order.
		/// </summary>
		protected VAnyObject _Value0 = null;
		[Category("Value")]
		[DefaultValue("Value")]
		public object Value0
		{
			get { return _Value0.Value; }
			set { _Value0.SetObjectValue(value); }
		}

		protected VAnyObject _Value1 = null;
		[Category("Value")]
		[DefaultValue("Value")]
		public object Value1
		{
			get { return _Value1.Value; }
			set { _Value1.SetObjectValue(value); }
		}

		protected VAnyObject _Value2 = null;
		[Category("Value")]
		[DefaultValue("Value")]
		public object Value2
		{
			get { return _Value2.Value; }
			set { _Value2.SetObjectValue(value); }
		}

		protected VAnyObject _Value3 = null;
		[Category("Value")]
		[DefaultValue("Value")]
		public object Value3
		{
			get { return _Value3.Value; }
			set { _Value3.SetObjectValue(value); }
		}

		protected VAnyObject _Value4 = null;
		[Category("Value")]
		[DefaultValue("Value")]
		public object Value4
		{
			get { return _Value4.Value; }
			set { _Value4.SetObjectValue(value); }
		}

		protected VAnyObject _Value5 = null;
		[Category("Value")]
		[DefaultValue("Value")]
		public object Value5
		{
			get { return _Value5.Value; }
			set { _Value5.SetObjectValue(value); }
		}

		protected VAnyObject _Value6 = null;
		[Category("Value")]
		[DefaultValue("Value")]
		public object Value6
		{
			get { return _Value6.Value; }
			set { _Value6.SetObjectValue(value); }
		}

		protected VAnyObject _Value7 = null;
		[Category("Value")]
		[DefaultValue("Value")]
		public object Value7
		{
			get { return _Value7.Value; }
			set { _Value7.SetObjectValue(value); }
		}

		/// <summary>
		/// Applied to each string input (WebEncodeInput) and, separately, to the finished text
		/// (WebEncodeOutput); None leaves text as it is.
		/// </summary>
		public enum WebCodec
		{
			None = 0,
			EncodeHTML = 1,
			DecodeHTML = 2,
			EncodeURL = 3,
			DecodeURL = 4,
		}

		protected VInt32 _WebEncodeInput = null;
		[Category("WebEncode")]
		[DefaultValue(WebCodec.None)]
		[Sort(1)]
		public WebCodec WebEncodeInput
		{
			get { return (WebCodec)_WebEncodeInput.Value; }
			set { _WebEncodeInput.SetValue((int)value); }
		}


		protected VInt32 _WebEncodeOutput = null;
		[Category("WebEncode")]
		[DefaultValue(WebCodec.None)]
		[Sort(2)]
		public WebCodec WebEncodeOutput
		{
			get { return (WebCodec)_WebEncodeOutput.Value; }
			set { _WebEncodeOutput.SetValue((int)value); }
		}


		public StringFormat(VSite site, string name)
			: base(site, name)
		{
			// The output starts empty and sits in group B, apart from the group A inputs.
			_Formatted = new VString(BGroup.B, this, "");

			_Format = new VString(BGroup.A, this, "{0}");
			_Culture = new VString(BGroup.A, this, "Project");

			_Value0 = new VAnyObject(BGroup.A, this, null);
			_Value1 = new VAnyObject(BGroup.A, this, null);
			_Value2 = new VAnyObject(BGroup.A, this, null);
			_Value3 = new VAnyObject(BGroup.A, this, null);
			_Value4 = new VAnyObject(BGroup.A, this, null);
			_Value5 = new VAnyObject(BGroup.A, this, null);
			_Value6 = new VAnyObject(BGroup.A, this, null);
			_Value7 = new VAnyObject(BGroup.A, this, null);

			_WebEncodeInput = new VInt32(BGroup.A, this, 0);
			_WebEncodeOutput = new VInt32(BGroup.A, this, 0);
		}


		/// <summary>
		/// Version 3 writes Culture last, after the codecs, so older data without these fields can
		/// still be read in order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion((byte)3);

			serializer.Write(_Formatted);

			serializer.Write(_Format);

			serializer.Write(_Value0);
			serializer.Write(_Value1);
			serializer.Write(_Value2);
			serializer.Write(_Value3);
			serializer.Write(_Value4);
			serializer.Write(_Value5);
			serializer.Write(_Value6);
			serializer.Write(_Value7);

			serializer.Write(_WebEncodeInput);
			serializer.Write(_WebEncodeOutput);

			serializer.Write(_Culture);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Older data gets defaults: before version 2, both codecs are None; before version 3,
			// the culture is "Project".
			short ver = deserializer.ReadVersion((byte)3);

			_Formatted = (VString)deserializer.ReadObject();

			_Format = (VString)deserializer.ReadObject();

			_Value0 = (VAnyObject)deserializer.ReadObject();
			_Value1 = (VAnyObject)deserializer.ReadObject();
			_Value2 = (VAnyObject)deserializer.ReadObject();
			_Value3 = (VAnyObject)deserializer.ReadObject();
			_Value4 = (VAnyObject)deserializer.ReadObject();
			_Value5 = (VAnyObject)deserializer.ReadObject();
			_Value6 = (VAnyObject)deserializer.ReadObject();
			_Value7 = (VAnyObject)deserializer.ReadObject();

			if (ver >= 2)
			{
				_WebEncodeInput = (VInt32)deserializer.ReadObject();
				_WebEncodeOutput = (VInt32)deserializer.ReadObject();
			}
			else
			{
				_WebEncodeInput = new VInt32(BGroup.A, this, 0);
				_WebEncodeOutput = new VInt32(BGroup.A, this, 0);
			}

			if (ver >= 3)
			{
				_Culture = (VString)deserializer.ReadObject();
			}
			else
			{
				_Culture = new VString(BGroup.A, this, "Project");
			}
		}


		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				string ret = "";

				try
				{
					// Always eight slots; unset values stay null, and String.Format prints null as
					// empty.
					object[] vals = new object[]
					{
						_Value0.Value, _Value1.Value, _Value2.Value, _Value3.Value,
						_Value4.Value, _Value5.Value, _Value6.Value, _Value7.Value,
					};

					// Replace ZalrafenUri by AbsoluteUri
					for (int i = 0; i < vals.Length; i++)
						if (vals[i] is ZalrafenUri)
							vals[i] = ((Uri)((ZalrafenUri)vals[i])).AbsoluteUri;

					WebCodec inCodec = (WebCodec)_WebEncodeInput.Value;
					WebCodec outCodec = (WebCodec)_WebEncodeOutput.Value;

					// Only strings get the input codec, so numbers and dates are formatted
					// untouched. URI values were turned into strings above, so they are encoded
					// too. For example, EncodeURL turns "a b" into "a+b".
					for (int i = 0; i < vals.Length; i++)
						if (vals[i] is string)
							switch (inCodec)
							{
								case WebCodec.EncodeHTML: vals[i] = System.Web.HttpUtility.HtmlEncode((string)vals[i]); break;
								case WebCodec.DecodeHTML: vals[i] = System.Web.HttpUtility.HtmlDecode((string)vals[i]); break;
								case WebCodec.EncodeURL: vals[i] = System.Web.HttpUtility.UrlEncode((string)vals[i]); break;
								case WebCodec.DecodeURL: vals[i] = System.Web.HttpUtility.UrlDecode((string)vals[i]); break;
							}

					var ci = VCultureInfo.GetCultureInfo(_Culture.Value, renderer.ProjectFile);

					// With a null pattern the output stays "". A placeholder above {7} throws
					// FormatException, which is caught below.
					string fmt = _Format.Value;
					// The culture sets number and date formats, e.g. "{0:N1} m" with 3.14159 gives
					// "3.1 m" or "3,1 m", depending on the decimal separator.
					if (fmt != null)
						ret = String.Format(ci, fmt, vals);

					// The output codec runs on the whole formatted text, so the pattern's literal
					// text is encoded too. For example, EncodeHTML turns "a<b" into "a&lt;b".
					switch (outCodec)
					{
						case WebCodec.EncodeHTML: ret = System.Web.HttpUtility.HtmlEncode(ret); break;
						case WebCodec.DecodeHTML: ret = System.Web.HttpUtility.HtmlDecode(ret); break;
						case WebCodec.EncodeURL: ret = System.Web.HttpUtility.UrlEncode(ret); break;
						case WebCodec.DecodeURL: ret = System.Web.HttpUtility.UrlDecode(ret); break;
					}
				}
				catch (Exception ex)
				{
					// On any failure the exception message becomes the output text, so errors show
					// instead of stale text.
					ret = ex.Message;
				}


				// Group B is added to the returned flags only when SetValue reports a change, so
				// unchanged text does not ripple onward.
				if (_Formatted.SetValue(ret))
					groups |= BGroup.B;
			}

			return groups;
		}


		/// <summary>
		/// Invalidating group A makes the next validation format again with the new culture.
		/// </summary>
		void INotifyCultureChanged.NotifyCultureChanged()
		{
			Invalidate(BGroup.A);
		}
	}
}
