/*
 * Builds one text output from a growing or shrinking list of input values, using a composite
 * format pattern, a named culture and optional HTML, URL or JSON encoding or decoding. The
 * constructor creates eight value slots, each exposed as a dynamic property named from FORMAT, and
 * AddCase and RemoveCase append or drop the last slot. When group A is validated,
 * ValidateComponent2 gathers the slot values, applies the input codec to string values, formats
 * them, applies the output codec, and stores the result behind Formatted. Serialization writes the
 * fields in a fixed order, and the slot list is rebuilt from late data after deserialization.
 */
using System;
using System.Collections.Generic;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using DesignerSide = System.Drawing.Design.UITypeEditor;

using NonSerialized = System.NonSerializedAttribute;
using DD = System.ComponentModel.DefaultValueAttribute;
using Localize = System.ComponentModel.LocalizableAttribute;

using Zalrafen.Kernel.Gfx;
using System.Web;

namespace Zalrafen.Text
{
    [MetaData]
    [PropertyBindingTransformer(typeof(object), typeof(VAnyObject), "Value00", "Formatted")]
    [CustomVerbs("Zalrafen.Designer.Wizards.ConvertToTextCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    public class StringFormat : VComponent, INotifyCultureChanged
    {
        /// <summary>
        /// Holds the result text in group a; only ValidateComponent2 sets it after construction,
        /// and Formatted reads it.
        /// </summary>
        private VString     _Formatted;

        protected VString   _Format = null;
        protected VString   _Culture = null;
        /// <summary>
        /// Both codecs are stored as int and cast to WebCodec in the property accessors and in
        /// ValidateComponent2.
        /// </summary>
        protected VInt32    _WebEncodeInput = null;
        protected VInt32    _WebEncodeOutput = null;

        /// <summary>
        /// Slot i supplies argument {i} of the format pattern, so its order must match the order of
        /// the dynamic properties added to Properties.
        /// </summary>
        private List<VAnyObject> properties = null;


        protected override BGroup InputGroups => BGroup.A;

        /// <summary>
        /// Zero-pads the slot index to two digits: 3 gives Value03 and 12 gives Value12.
        /// </summary>
        private static string FORMAT = "Value{0:00}";

        /// <summary>
        /// None matches no case in the codec switches, so the text passes through unchanged.
        /// </summary>
        public enum WebCodec
        {
            None = 0,

            EncodeHTML,
            DecodeHTML,

            EncodeURL,
            DecodeURL,

            EncodeJSON,
            DecodeJSON

        }

        /// <summary>
        /// c-tor
        /// </summary>
        public StringFormat(VSite site, string name)
            : base(site, name)
        {
            _Formatted  = new VString(BGroup.a, this, "");
            // The default pattern {0} passes the first slot's value straight through.
            _Format     = new VString(BGroup.A, this, "{0}");
            _Culture    = new VString(BGroup.A, this, "Machine");
            _WebEncodeInput    = new VInt32(BGroup.A, this, (int)WebCodec.None);
            _WebEncodeOutput   = new VInt32(BGroup.A, this, (int)WebCodec.None);

            properties  = new List<VAnyObject>();
            // Creates the initial slots Value00 to Value07.
            for(int i = 0; i < 8; i++)
            {
                VAnyObject val  = new VAnyObject(BGroup.A, this, null);
                VDynamicPropertyDescriptor p  = new VDynamicPropertyDescriptor(string.Format(FORMAT, i), "Value", true, val, typeof(object));
                
                properties.Add(val);
                
                this.Properties.Add(p);
            }
        }

        #region Properties

        [VBindable(VBindableSupport.Source)]
        public string Formatted
        {
            get { return _Formatted.Value; }
        }

        [Sort(0, 0)]
        [VCategory("Format")]
        [DD("{0}")]
        [TextEditor(VTextType.PlainMultiLine, false)]
        [System.ComponentModel.Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(DesignerSide))]
        public string Format
        {
            get { return _Format.Value; }
            set { _Format.SetValue(value); }
        }

        [Sort(1, 0)]
        [VCategory("Format")]
        [DD("Machine")]
        [System.ComponentModel.Editor("Zalrafen.Designer.Wizards.CultureTypeEditor, Zalrafen.Designer", typeof(DesignerSide))]
        public string Culture
        {
            get { return _Culture.Value; }
            set { _Culture.SetValue(value); }
        }

        [VCategory("WebEncode")]
        [DD(WebCodec.None)]
        [Sort(1, 0)]
        public WebCodec WebEncodeInput
        {
            get { return (WebCodec)_WebEncodeInput.Value; }
            set { _WebEncodeInput.SetValue((int)value); }
        }

        [VCategory("WebEncode")]
        [DD(WebCodec.None)]
        [Sort(2, 0)]
        public WebCodec WebEncodeOutput
        {
            get { return (WebCodec)_WebEncodeOutput.Value; }
            set { _WebEncodeOutput.SetValue((int)value); }
        }

        #endregion

        #region Serialization

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 4; the write order here must match the read order in Deserialize.
            serializer.WriteVersion(4);
            serializer.Write(this._Formatted);
            serializer.Write(this._Format);
            serializer.Write(this._WebEncodeInput);
            serializer.Write(this._WebEncodeOutput);
            serializer.Write(_Culture);
            // The slots are written as an array, so a count changed by AddCase or RemoveCase is
            // kept.
            serializer.Write(properties.ToArray());
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(4);

            _Formatted  = (VString)deserializer.ReadObject();
            _Format     = (VString)deserializer.ReadObject();
            _WebEncodeInput = (VInt32)deserializer.ReadObject();
            _WebEncodeOutput = (VInt32)deserializer.ReadObject();
            _Culture    = (VString)deserializer.ReadObject();
            // The slot array is held as late data under "props" and is applied only in
            // OnDeserialization.
            deserializer.AddLateData(this, "props", (VAnyObject[])deserializer.ReadObject());
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            VAnyObject[] props;
            // When late data is present, the list and one dynamic property per stored slot are
            // rebuilt, so the saved count is restored.
            if(((IDeserializer)sender).TryGetLateData(this, "props", out props))
            {
                properties      = new List<VAnyObject>();
                for (int i = 0; i < props.Length; i++)
                {
                    VDynamicPropertyDescriptor p  = new VDynamicPropertyDescriptor(string.Format(FORMAT, i), "Value", true, props[i], typeof(object));

                    properties.Add( props[i] );
                    Properties.Add( p );
                }
            }
            
            // A stored culture of "Project" is replaced with "Machine" on load.
            if (_Culture.Value == "Project")
            {
                _Culture.SetValue("Machine");
            }
        }
        #endregion

        /// <summary>
        /// Add a new Value nn to the node
        /// </summary>
        public void AddCase()
        {
            // The new index equals the current count, so with eight slots the new property is
            // Value08.
            int count = properties.Count;

            VAnyObject val  = new VAnyObject(BGroup.A, this, null);
            VDynamicPropertyDescriptor p  = new VDynamicPropertyDescriptor(string.Format(FORMAT, count), "Value", true, val, typeof(object));
                
            properties.Add(val);

            Properties.Add(p);

        }

        /// <summary>
        /// Remove a Value nn from the node
        /// </summary>
        public void RemoveCase()
        {
            int count   = properties.Count;

            // At least one slot always remains, and only the last slot is ever removed.
            if(count > 1)
            {
                VAnyObject oldprop = properties[count-1];

                // The descriptor is taken out of Properties before its value is disposed.
                SaveRemoveProperty(Properties, oldprop.PropertyDescriptor);
                oldprop.Dispose();
                properties.RemoveAt(count-1);

                // Group A is invalidated so the text is formatted again with fewer arguments.
                Invalidate(BGroup.A);
            }
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Work happens only when group A is among the requested groups.
            if ((groups & BGroup.A) != 0)
            {
                string format = "";


                try
                {
                    int count   = properties.Count;
                    object[] objs  = new object[properties.Count];

                    for (int i = 0; i < count; i++)
                    {
                        objs[i]     = properties[i].Value;

                        // A Uri becomes its AbsoluteUri string, so it then passes the string check
                        // below and goes through the input codec.
                        if(objs[i] is Uri)
                            objs[i] = ((Uri)objs[i]).AbsoluteUri;
                    }

                    var inputEncode   = (WebCodec)_WebEncodeInput.Value;

                    for (int i = 0; i < objs.Length; i++)
                    {
                        // Only string values are encoded or decoded; other types reach
                        // string.Format unchanged.
                        if (objs[i] is string)
                        {
                            switch (inputEncode)
                            {
                                case WebCodec.EncodeHTML: objs[i] = HttpUtility.HtmlEncode((string)objs[i]); break;
                                case WebCodec.DecodeHTML: objs[i] = HttpUtility.HtmlDecode((string)objs[i]); break;
                                case WebCodec.EncodeURL: objs[i] = HttpUtility.UrlEncode((string)objs[i]); break;
                                case WebCodec.DecodeURL: objs[i] = HttpUtility.UrlDecode((string)objs[i]); break;
                                case WebCodec.EncodeJSON: objs[i] = Zalrafen.Remoting4.StringEncoding.Encode((string)objs[i], '"', ',', true, false, true); break;
                                // QuoteString wraps the value in quotes unless it already starts
                                // with one, so abc is decoded as "abc".
                                case WebCodec.DecodeJSON: objs[i] = Zalrafen.Remoting4.StringEncoding.Decode(QuoteString((string)objs[i]), '"'); break;
                            }
                        }
                        else if ((objs[i] == null) && (inputEncode == WebCodec.EncodeJSON))
                        {
                            // Under EncodeJSON a null value becomes the text null; with other
                            // codecs it stays null, which string.Format renders as empty.
                            objs[i] = "null";
                        }
                    }

                    var cultureName = _Culture.Value;
                    var culture     = VCultureInfo.GetCultureInfo(cultureName);


                    var formatString = _Format.Value;
                    // A null pattern leaves the result as the empty string.
                    if(formatString != null)
                        format = string.Format(culture, formatString, objs);

                    var outputEncode  = (WebCodec)_WebEncodeOutput.Value;
                    // The output codec acts on the whole formatted string after the input codec,
                    // so EncodeHTML on both sides encodes the values twice.
                    switch (outputEncode)
                    {
                        case WebCodec.EncodeHTML: format = HttpUtility.HtmlEncode(format); break;
                        case WebCodec.DecodeHTML: format = HttpUtility.HtmlDecode(format); break;
                        case WebCodec.EncodeURL: format = HttpUtility.UrlEncode(format); break;
                        case WebCodec.DecodeURL: format = HttpUtility.UrlDecode(format); break;
                        case WebCodec.EncodeJSON: format = Zalrafen.Remoting4.StringEncoding.Encode(format, '"', ',', true, false, true); break;
                        case WebCodec.DecodeJSON: format = Zalrafen.Remoting4.StringEncoding.Decode(QuoteString(format), '"'); break;
                    }

                
                }
                catch(Exception ex)
                {
                    // The exception message becomes the output text, so an error shows in
                    // Formatted instead of propagating.
                    format  = ex.Message;
                }
                // When SetValue returns true, group a is added to the returned groups.
                if (this._Formatted.SetValue(format))
                    groups |= BGroup.a;
            }
            return groups;
        }

        [Localize(false)]
        private static string QuoteString(string str)
        {
            // A null value, or a string that already starts with a quote, is returned as is.
            if ((str != null) && !str.StartsWith("\"")) str     = "\"" + str + "\"";
            return str;
        }

        void INotifyCultureChanged.NotifyCultureChanged()
        {
            // A culture change invalidates group A so that the text is formatted again under the
            // new culture.
            Invalidate(BGroup.A);
        }

        public override string GetToolTip()
        {
            // The tooltip shows the format pattern when it is non-empty, otherwise the base
            // tooltip.
            if (!string.IsNullOrEmpty(_Format.Value))
            {
                return _Format.Value;
            }
            return base.GetToolTip();
        }

    }
}
