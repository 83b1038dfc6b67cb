/*
 * Defines value-holding graph components: a generic array value, single int, bool, string and
 * color values, and a switcher that forwards one of several inputs. Each component declares its
 * inputs in BGroup.A (InputGroups returns A) and its outputs in BGroup.a. ValidateComponent2
 * copies inputs to outputs and adds BGroup.a to the returned groups when an output changed.
 * ValuesEqual compares the current value with the one remembered from its previous call. Serialize
 * and Deserialize must read and write fields in the same order. Dynamic per-element properties are
 * rebuilt in OnDeserialization from data that Deserialize buffers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Array component whose elements are separate dynamic input properties; validation collects
    /// their values into the single output array _Array.
    /// </summary>
    [MetaData]
    [CreatorAttribute("Zalrafen.Designer.Wizards.ArrayCreator, Zalrafen.Designer", 
        "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer", typeof(float))]
    [CustomVerbsAttribute("Zalrafen.Designer.Wizards.ArraysCV, Zalrafen.Designer", 
        typeof(ICustomVerbs))]
    public class GenericArrayValue<PRIMITIVE, VPROPERTY> : BaseValue, IArrayCVImplementer
        where VPROPERTY : VProperty, new()
    {
        /// <summary>
        /// One input per array element, kept index-aligned with pds; element i of the output comes
        /// from vProperties[i].Value.
        /// </summary>
        List<VPROPERTY> vProperties;
        /// <summary>
        /// Property descriptors for the elements, registered in Properties and index-aligned with
        /// vProperties; removal always trims the last entry of both lists.
        /// </summary>
        List<VDynamicPropertyDescriptor> pds;

        /// <summary>
        /// Shared by every descriptor whose element type is string, giving it a multi-line text
        /// editor in the designer.
        /// </summary>
        private static Attribute TEXTEDITOR_ATTR = new TextEditorAttribute(
                        VTextType.PlainMultiLine, false);
        private static Attribute EDITOR_ATTR = new System.ComponentModel.EditorAttribute
                           ("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor));

        #region Serialization / Inheritance
        /// <summary>
        /// Serialization tags read by Deserialize, held until OnDeserialization turns them into
        /// descriptors and then cleared.
        /// </summary>
        private object[] _deser;

        /// <summary>
        /// Writes version 4, then the output array, then the element count and one serialization
        /// tag per descriptor; Deserialize reads them back in this order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(4);
			
            serializer.Write(_Array);

            // A null pds list is written as zero elements.
            int Count = (this.pds != null) ? this.pds.Count : 0;
            serializer.Write(Count);

            for (int i=0; i<Count; i++)
                serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(this.pds[i]));
        }

        /// <summary>
        /// Only buffers the element tags; descriptors are created later in OnDeserialization.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(4);

            this._Array = (VArray<PRIMITIVE>) deserializer.ReadObject();

            int Count = deserializer.ReadInt32();
            // For example, a stored count of 3 leads to three ReadObject calls, one tag each.
            this._deser = new object[Count];

            for (int i = 0; i < Count; i++)
                this._deser[i] = deserializer.ReadObject();
        }

        /// <summary>
        /// Rebuilds pds and vProperties from the buffered tags, applying the same per-type
        /// attributes and defaults as the constructor, and registers each descriptor in Properties.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // Stays null if Deserialize did not run, so the lists set up by the constructor are
            // left untouched.
            if (this._deser != null)
            {
                this.pds = new List<VDynamicPropertyDescriptor>(this._deser.Length);
                this.vProperties = new List<VPROPERTY>(this._deser.Length);

                for (int i = 0; i < this._deser.Length; i++)
                {
                    VDynamicPropertyDescriptor pd = 
                        ((VDynamicPropertyDescriptor.SerialisationTag)this._deser[i]).Create();
					
                    // Type checks on the generic argument pick editor attributes: strings get the
                    // text editor, Color gets alpha editing and a Black default instead of
                    // default(Color).
                    if (typeof(PRIMITIVE) == typeof(string))
                        pd.AddAttribute(TEXTEDITOR_ATTR, EDITOR_ATTR);

                    if (typeof(PRIMITIVE) == typeof(System.Drawing.Color))
                    {
                        pd.AddAttribute(WithAlphaAttribute.Yes);
                        pd.SetDefaultValue(System.Drawing.Color.Black);
                    }
                    else
                        pd.SetDefaultValue(default(PRIMITIVE));

                    this.pds.Add(pd);
                    this.Properties.Add(pd);
                    // The element input is taken from the descriptor's VProperty, cast to
                    // VPROPERTY, so the two lists stay index-aligned.
                    this.vProperties.Add((VPROPERTY)pd.VProperty);
                }
            }

            // Cleared so a later OnDeserialization call does not rebuild the lists again.
            this._deser = null;
        }
        #endregion // Serialization / Inheritance

        protected override BGroup InputGroups { get { return BGroup.A; } }
		
        private PRIMITIVE[] prevValue;
        /// <summary>
        /// Returns false on the first call or when the length or any element differs from the
        /// remembered array; every call remembers the current array for the next one.
        /// </summary>
        protected override Boolean ValuesEqual()
        {
            bool Ret = true;
            if (null != this.prevValue)
            {
                PRIMITIVE[] a = this.prevValue;
                PRIMITIVE[] b = this._Array.Value;

                // Elements are compared with EqualityComparer<PRIMITIVE>.Default, so value types
                // are compared without boxing through object.Equals.
                if (a.Length == b.Length)
                {
                    for (int i = 0, Count = a.Length; i < Count; i++)
                        if (!EqualityComparer<PRIMITIVE>.Default.Equals(a[i], b[i]))
                        {
                            Ret = false;
                            break;
                        }
                }
                else
                    Ret = false;
            }
            else
                Ret = false;

            // The reference is stored without copying the elements.
            this.prevValue = this._Array.Value;
            return Ret;
        }

        /// <summary>
        /// Output array in group a, exposed through Array as a bindable source.
        /// </summary>
        protected VArray<PRIMITIVE> _Array;

        [VCategory("Value"), VBindable(VBindableSupport.Source)]
        public PRIMITIVE[] Array { get { return this._Array.Value; } }

        /// <summary>
        /// Creates an array with a single element.
        /// </summary>
        public GenericArrayValue(VSite site, string name) : this(site, name, 1) { }

        /// <summary>
        /// Builds count element inputs and descriptors; count is clamped into 1..ARRAYMAXSIZE, so 0
        /// or a negative number gives one element.
        /// </summary>
        public GenericArrayValue(VSite site, string name, int count)
            : base(site, name)
        {
            // The output has no initial array; it is first set by ValidateComponent2.
            this._Array = new VArray<PRIMITIVE>(BGroup.a, this, null);

            if (count < 1)
                count = 1;
            else if (count > ARRAYMAXSIZE)
                count = ARRAYMAXSIZE;

            this.vProperties = new List<VPROPERTY>(count);
            this.pds = new List<VDynamicPropertyDescriptor>(count);

            for (int i = 0; i < count; i++)
            {
                VPROPERTY vp = new VPROPERTY();
                vp.SetBGroup(BGroup.A);
                vp.SetOwner(this);
                vp.Favored = true;
                this.vProperties.Add(vp);

                // Descriptors are named with a four-digit index (Value0000, Value0001, ...) in the
                // category "Array".
                VDynamicPropertyDescriptor pd = new VDynamicPropertyDescriptor(
                    string.Format("Value{0:0000}", i), "Array", true, vp, typeof(PRIMITIVE), default(PRIMITIVE));

				if (typeof(PRIMITIVE) == typeof(string))
                    pd.AddAttribute(TEXTEDITOR_ATTR, EDITOR_ATTR);
				
                if (typeof(PRIMITIVE) == typeof(System.Drawing.Color))
                {
                    pd.AddAttribute(WithAlphaAttribute.Yes);
                    pd.SetDefaultValue(System.Drawing.Color.Black);
                }
                else
                    pd.SetDefaultValue(default(PRIMITIVE));

                this.pds.Add(pd);
                this.Properties.Add(pd);
                // Resetting makes each new element input take the default set just above.
                pd.ResetValue(this);
            }
        }

        /// <summary>
        /// Appends count elements after the existing ones, with the same setup as the constructor,
        /// and invalidates group A so the output array is rebuilt; zero or negative count does
        /// nothing.
        /// </summary>
        public void AddArrayComponent(int count)
        {
            if (count <= 0)
                return;

            for (int i = 0; i < count; i++)
            {
                // The index continues from the current count: with 3 elements, the new one is
                // named Value0003.
                int j = vProperties.Count;

                VPROPERTY vp = new VPROPERTY();
                vp.SetBGroup(BGroup.A);
                vp.SetOwner(this);
                vp.Favored = true;
                this.vProperties.Add(vp);

                VDynamicPropertyDescriptor pd = new VDynamicPropertyDescriptor(
                    string.Format("Value{0:0000}", j), "Array", true, vp, typeof(PRIMITIVE), default(PRIMITIVE));

				if (typeof(PRIMITIVE) == typeof(string))
                    pd.AddAttribute(TEXTEDITOR_ATTR, EDITOR_ATTR);
				
                if (typeof(PRIMITIVE) == typeof(System.Drawing.Color))
                {
                    pd.AddAttribute(WithAlphaAttribute.Yes);
                    pd.SetDefaultValue(System.Drawing.Color.Black);
                }
                else
                    pd.SetDefaultValue(default(PRIMITIVE));

                this.pds.Add(pd);
                this.Properties.Add(pd);
                pd.ResetValue(this);
            }
            this.Invalidate(BGroup.A);
        }

        /// <summary>
        /// Removes up to count elements from the end, always leaving at least one, then invalidates
        /// group A so the output shrinks.
        /// </summary>
        public void RemoveArrayComponent(int count)
        {
            if (count <= 0)
                return;

            // For example, with 3 elements a request to remove 5 becomes 2, leaving Value0000.
            count = Math.Min(count, vProperties.Count - 1);

            for (int i = 0; i < count; i++)
            {
                int j = vProperties.Count;
                VPROPERTY vp = vProperties[j-1];
                // The descriptor is removed from Properties before the element input is disposed
                // and dropped from both lists.
                SaveRemoveProperty(this.Properties, vp.PropertyDescriptor);
                vp.Dispose();
                vProperties.RemoveAt(j-1);
                pds.RemoveAt(j-1);
            }
            this.Invalidate(BGroup.A);
        }

        private PRIMITIVE[] dataTmp;
        /// <summary>
        /// When inputs changed, gathers each element value into dataTmp and hands it to _Array;
        /// only an actual change adds BGroup.a and queues the Changed event.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if (0 != (groups & BGroup.A))
            {
                int Count = this.vProperties.Count;

                // The buffer is reused and only reallocated when the element count differs from
                // its length.
                if (null == this.dataTmp || this.dataTmp.Length != Count)
                    this.dataTmp = new PRIMITIVE[Count];

                // Each element is cast from the input's Value to PRIMITIVE.
                for (int i = 0; i < Count; i++) 
                    this.dataTmp[i] = (PRIMITIVE)this.vProperties[i].Value;
                

                if (this._Array.SetValue(this.dataTmp))
                {
                    groups |= BGroup.a;
                    this._Changed.EnqueueFire(EventArgs.Empty, 0);
                }
            }
            return groups;
        }
    }

    /// <summary>
    /// Single integer value in one input of group A, with bindings transformed through its Value
    /// property.
    /// </summary>
    [MetaData]
    [PropertyBindingTransformerAttribute(typeof(Int32), typeof(VInt32), "Value", "Value")]
    public class IntValue : BaseValue
    {
        #region Serialization / Inheritance
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Value);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            this._Value = (VInt32)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Records the loaded value, so the first ValuesEqual after loading compares against it
            // instead of seeing no previous value.
            this.prevValue = this._Value.Value;
        }
        #endregion // Serialization / Inheritance

        protected override BGroup InputGroups { get { return BGroup.A; } }

        private Int32? prevValue;
        /// <summary>
        /// Returns true when the remembered value equals the current one; otherwise the right-hand
        /// side stores the current value, and since that assignment gives a non-null result, the
        /// comparison with null makes the method return false.
        /// </summary>
        protected override Boolean ValuesEqual()
        {
            return (null != this.prevValue && this.prevValue.Value == this._Value.Value)
                || ((this.prevValue = this._Value.Value) == null);
        }

        /// <summary>
        /// The tooltip shows the current integer.
        /// </summary>
        public override string GetToolTip()
        {
            return this._Value.Value.ToString();
        }

        protected VInt32 _Value;
        [VCategory("Value")]
        [DefaultValue(0)]
        public int Value
        {
            get { return this._Value.Value; }
            set { this._Value.SetValue(value); }
        }

        public IntValue(VSite site, string name) : base(site, name) 
        {
            this._Value = new VInt32(BGroup.A, this, 0);
            this._Value.Favored = true;
        }
    }
    
    /// <summary>
    /// Single boolean value, built like IntValue with one input in group A.
    /// </summary>
    [MetaData]
    [PropertyBindingTransformerAttribute(typeof(Boolean), typeof(VBoolean), "Value", "Value")]
    public class BoolValue : BaseValue
    {
        #region Serialization / Inheritance
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Value);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            this._Value = (VBoolean)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // Primes the remembered value so an unchanged value after loading compares as equal.
            this.prevValue = this._Value.Value;
        }
        #endregion // Serialization / Inheritance

        protected override BGroup InputGroups { get { return BGroup.A; } }

        private Boolean? prevValue;
        /// <summary>
        /// Uses the same pattern as IntValue: true only when a remembered value matches, otherwise
        /// store the current value and return false.
        /// </summary>
        protected override Boolean ValuesEqual()
        {
            return (null != this.prevValue && this.prevValue.Value == this._Value.Value)
                || ((this.prevValue = this._Value.Value) == null);
        }

        public override string GetToolTip()
        {
            return this._Value.Value.ToString();
        }

        protected VBoolean _Value;
        [VCategory("Value")]
        [DefaultValue(false)]
        public bool Value
        {
            get { return this._Value.Value; }
            set { this._Value.SetValue(value); }
        }

        public BoolValue(VSite site, string name) : base(site, name) 
        {
            this._Value = new VBoolean(BGroup.A, this, false);
            this._Value.Favored = true;
        }
    }

    /// <summary>
    /// Single string value with a multi-line text editor in the designer; the initial value is an
    /// empty string.
    /// </summary>
    [MetaData]
	[PropertyBindingTransformerAttribute(typeof(String), typeof(VString), "Value", "Value")]
    public class StringValue : BaseValue
    {
        #region Serialization / Inheritance
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Value);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            this._Value = (VString)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            this.prevValue = this._Value.Value;
        }
        #endregion // Serialization / Inheritance

        protected override BGroup InputGroups { get { return BGroup.A; } }

        private String prevValue;
        /// <summary>
        /// Treats two nulls as equal and two strings with the same length and characters as equal;
        /// every other case remembers the current string and returns false.
        /// </summary>
        protected override Boolean ValuesEqual()
        {
            if (this.prevValue == null && this._Value.Value == null)
                return true;

            // The length check rejects strings of different lengths before the full Equals
            // comparison.
            if (this.prevValue  != null && this._Value.Value  != null && 
                this.prevValue.Length == this._Value.Value.Length && 
                this.prevValue.Equals(this._Value.Value))
                return true;

            this.prevValue = this._Value.Value;
            return false;
        }

        public override string GetToolTip()
        {
            string s = this._Value.Value;
            // A null value is shown as the text <null>.
            return s != null ? s : "<null>";
        }

        protected VString _Value;
        [VCategory("Value")]
        [DefaultValue("")]
        [TextEditor(VTextType.PlainMultiLine, true)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        public string Value
        {
            get { return this._Value.Value; }
            set { this._Value.SetValue(value); }
        }

        public StringValue(VSite site, string name) : base(site, name) 
        {
            this._Value = new VString(BGroup.A, this, "");
            this._Value.Favored = true;
        }
    }

    /// <summary>
    /// Color value whose input is a Color in group A, with a derived alpha percentage output and a
    /// designer icon showing the color.
    /// </summary>
    [MetaData]
    [PropertyBindingTransformerAttribute(typeof(System.Drawing.Color), typeof(VColor), "Color", "Color")]
    public class ColorValueNode : BaseValue, IDynamicIcon
    {
        #region Serialization / Inheritance
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 2 writes the color and the alpha output; Deserialize reads them in the same
            // order.
            serializer.WriteVersion(2);
            serializer.Write(_Color);
            serializer.Write(_Alpha);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);
            this._Color = (VColor)deserializer.ReadObject();
            this._Alpha = (VSingle)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // The remembered color is primed so unchanged data after loading compares as equal.
            this.prevValue = this._Color.Value;
        }
        #endregion // Serialization / Inheritance

        protected override BGroup InputGroups { get { return BGroup.A; } }

        System.Nullable<System.Drawing.Color> prevValue;
        protected override Boolean ValuesEqual()
        {
            // The Nullable Equals call is true only when a color is remembered and equals the
            // current one.
            if (this.prevValue.HasValue && this.prevValue.Equals(this._Color.Value))
                return true;

            this.prevValue = this._Color.Value;
            return false;
        }

        public override string GetToolTip()
        {
            return this._Color.Value.ToString();
        }

        VColor _Color;
        [VBindable]
        [VCategory("Color")]
        [WithAlpha(true)]
        [DefaultValue(typeof(System.Drawing.Color), "White")]
        [Visual(VisualFlag.RepaintAll)]
        public System.Drawing.Color Color
        {
            get { return this._Color.Value; }
            set { this._Color.SetValue(value); }
        }

        /// <summary>
        /// Output in group a, read-only and filled by ValidateComponent2.
        /// </summary>
        VSingle _Alpha;
        [VBindable(VBindableSupport.Source)]
        [VCategory("Color")]
        [Percentage]
        public float Alpha
        {
            get { return this._Alpha.Value; }
        }

        /// <summary>
        /// On input change, marks the icon for redraw and converts the alpha byte to a percentage;
        /// the base class then does its own validation.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if (0 != (groups & BGroup.A))
            {
                this.iconValid = false;
                // Dividing by 2.55 maps 0..255 to 0..100, e.g. A = 255 gives 100 and A = 51 gives
                // 20; only a changed alpha adds BGroup.a.
                if (this._Alpha.SetValue(this._Color.Value.A / 2.55f))  
                    groups |= BGroup.a;
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        private bool iconFailed = false;
        private bool iconValid = false;
        private System.Drawing.Image iconResult = null;
        /// <summary>
        /// Static, so the class icon is fetched once and shared by every instance.
        /// </summary>
        private static System.Drawing.Image iconTemplate = null;
        /// <summary>
        /// Returns an icon with the current color drawn as a circle over a background image; the
        /// bitmap is kept and only redrawn after iconValid is cleared.
        /// </summary>
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // No icon is made outside design mode or after the class icon once could not be found
            // for this instance.
            if (this.iconFailed || !VRenderer.DesignMode)
                return null;

            if (null == iconTemplate)
            {
                this.iconValid = false;
                iconTemplate = classIconProvider.GetClassIcon(this.GetType());

                if (null == iconTemplate)
                {
                    this.iconFailed = true;
                    return null;
                }
            }

            // Each instance draws on its own copy of the shared template, so instances do not
            // overwrite each other's icon.
            if (null == this.iconResult)
                this.iconResult = (System.Drawing.Image)(new System.Drawing.Bitmap(iconTemplate));

            if (!this.iconValid)
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(this.iconResult))
                {
                    var background = Zalrafen.Designer.Shared.UIStyle.IconManager.LookupImage("NodeIcons.Color.Alpha");
                    // SourceCopy replaces the copied pixels with the background, alpha included,
                    // so no earlier drawing shows through.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImage(background, 0, 0, this.iconResult.Width, this.iconResult.Height);

                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    System.Drawing.Color x = this.Color;

                    // The circle bounds are scaled by UIStyle.WithDpi.
                    var rect = Zalrafen.Designer.Shared.UIStyle.WithDpi(new System.Drawing.RectangleF(6.25f, 6f, 19, 19));
                    // SourceOver blends the circle by its own alpha, so a translucent color lets
                    // the background show through.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                    g.FillEllipse(new System.Drawing.SolidBrush(x), rect);
                }
                this.iconValid = true;
            }
            return this.iconResult;
        }
        
        /// <summary>
        /// The color starts as White, matching its DefaultValue, and Alpha starts at 0 until the
        /// first validation computes it.
        /// </summary>
        public ColorValueNode(VSite site, string name) : base(site, name) 
        {
            this._Color = new VColor(BGroup.A, this, System.Drawing.Color.White);
            this._Color.Favored = true;
            this._Alpha = new VSingle(BGroup.a, this, 0);
        }
    }

    /// <summary>
    /// Forwards to Output the value of the input selected by Case, out of a growable list of object
    /// inputs named Value000, Value001 and so on.
    /// </summary>
    [MetaData]
    [Small]
    [PropertyBindingTransformerAttribute(typeof(Object), typeof(VAnyObject), "Value000", "Output")]
    [CustomVerbsAttribute("Zalrafen.Designer.Wizards.ValueSwitcherCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    public class ValueSwitcher : VComponent, IDynamicIcon
    {
        #region IDynamicIcon Members

        /// <summary>
        /// Shows the icon of the component bound to the selected input when that component provides
        /// a dynamic icon; otherwise shows the class icon.
        /// </summary>
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            var prop = GetInputProperty();
            if (null != prop && null != prop.Binding && prop.Binding.SourceC is IDynamicIcon)
                return ((IDynamicIcon)prop.Binding.SourceC).GetImage(classIconProvider, renderer);
            else
                return classIconProvider.GetClassIcon(this.GetType()); 
        }

        #endregion // IDynamicIcon Members

        #region Serialization / Inheritance

        /// <summary>
        /// Version 4 appends the count output after the other fields; the inputs are written as one
        /// array.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(4);
            serializer.Write(_Output);
            serializer.Write(_Case);
            serializer.Write(this._Set);
            serializer.Write(this.properties.ToArray());
            serializer.Write(_Count);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Data older than version 4 has no count field, so a count output with value 8 is
            // created in its place.
            var Version = deserializer.ReadVersion(4);
            _Output = (VAnyObject)deserializer.ReadObject();
            _Case = (VInt32)deserializer.ReadObject();
            _Set = (VStaticMethod)deserializer.ReadObject();
            _deser_any_object = (VAnyObject[])deserializer.ReadObject();
            if (Version >= 4)
                _Count = (VInt32)deserializer.ReadObject();
            else
                _Count = new VInt32(BGroup.a, this, 8);
        }

        /// <summary>
        /// Rebuilds a descriptor for each loaded input and then sets Count from the input list,
        /// overriding whatever count was read.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            if (null != this._deser_any_object)
            {
                this.properties = new List<VAnyObject>();
                for (int i = 0; i < this._deser_any_object.Length; i++)
                {
                    // Descriptor names use three-digit indices, e.g. Value000 for the first input,
                    // in the category "Value".
                    var pd = new VDynamicPropertyDescriptor(
                                string.Format(IndexFormat, i), 
                                "Value", 
                                true, 
                                this._deser_any_object[i], typeof(object));
                    this.properties.Add(this._deser_any_object[i]);
                    Properties.Add(pd);

                }
                this._deser_any_object = null;
            }
            this._Count.SetValue(this.properties.Count);
        }

        private VAnyObject[] _deser_any_object;
        private List<VAnyObject> properties;
        #endregion // Serialization / Inheritance

        #region Values

        protected override BGroup InputGroups { get { return BGroup.A; } }

        /// <summary>
        /// Number of inputs a new switcher starts with.
        /// </summary>
        private const int NUM_DEFAULT_VALUES = 8;
        private static string IndexFormat = "Value{0:000}";
        private VStaticMethod _Set;
        [VBindable(VBindableSupport.Source)]
        public object Output { get { return this._Output.Value; } }
        private VAnyObject _Output;

        [VBindable(VBindableSupport.Source)]
        public int Count { get { return _Count.Value; } }
        protected VInt32 _Count;

        /// <summary>
        /// Input selecting which value to forward; GetInputProperty clamps it to the existing
        /// inputs.
        /// </summary>
        protected VInt32 _Case;
        [VCategory("Case")]
        [DefaultValue(0)]
        [MinMax(0, 4095)]
        public int Case
        {
            get { return this._Case.Value; }
            set { this._Case.SetValue(value); }
        }

        /// <summary>
        /// Called with event arguments; takes the integer argument as the new Case when the
        /// arguments carry one, otherwise resets Case to 0.
        /// </summary>
        [VCategory("Case")]
        private void Set(Object sender, EventArgs e)
        {
            this.Case = e is VEventArgsInt32 ? ((VEventArgsInt32)e).Arg : 0;
        }

        #endregion // Values

        /// <summary>
        /// Creates the Case and Set inputs, the Count and Output outputs, and eight object inputs
        /// with their descriptors.
        /// </summary>
        public ValueSwitcher(VSite site, string name)
            : base(site, name)
        {
            this._Case = new VInt32(BGroup.A, this, 0);

            this._Set = new VStaticMethod(BGroup.A, this, "Set", "Set");

            this._Count = new VInt32(BGroup.a, this, NUM_DEFAULT_VALUES);
            this._Output = new VAnyObject(BGroup.a, this, null);
            this.properties = new List<VAnyObject>();
            for (int i = 0; i < NUM_DEFAULT_VALUES; i++)
            {
                VAnyObject v = new VAnyObject(BGroup.A, this, null);
                VDynamicPropertyDescriptor pd = new VDynamicPropertyDescriptor(string.Format(IndexFormat, i), "Value", true, v, typeof(object));
                this.properties.Add(v);
                Properties.Add(pd);
            }
        }

        /// <summary>
        /// Appends one input named after the current count, e.g. Value008 when eight exist, and
        /// invalidates group A so Count and Output are recomputed.
        /// </summary>
        public void AddCase()
        {
            int i = this.properties.Count;
            VAnyObject v = new VAnyObject(BGroup.A, this, null);
            VDynamicPropertyDescriptor pd = new VDynamicPropertyDescriptor(string.Format(IndexFormat, i), "Value", true, v, typeof(object));
            this.properties.Add(v);
            Properties.Add(pd);
            this.Invalidate(BGroup.A);
        }

        /// <summary>
        /// Removes the last input unless only one remains, removing its descriptor before disposing
        /// it.
        /// </summary>
        public void RemoveCase()
        {
            int j = this.properties.Count;
            if (j > 1)
            {
                VAnyObject vp = properties[j - 1];
                SaveRemoveProperty(Properties, vp.PropertyDescriptor);
                vp.Dispose();
                properties.RemoveAt(j - 1);
                this.Invalidate(BGroup.A);
            }
        }

        /// <summary>
        /// Clamps Case into the input list: a negative value selects the first input and a value
        /// past the end selects the last, e.g. Case 10 with 8 inputs gives index 7.
        /// </summary>
        private VAnyObject GetInputProperty()
        {
            int c = this._Case.Value;
            if (c < 0)
                c = 0;
            else if (c >= this.properties.Count)
                c = this.properties.Count - 1;
            return this.properties[c];
        }

        /// <summary>
        /// On any input change, copies the selected input's value to Output, refreshes Count and
        /// always adds BGroup.a, even when nothing differs.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if (0 != (groups & BGroup.A))
            {
                this._Output.Value = GetInputProperty().Value;
                this._Count.Value = this.properties.Count;
                groups |= BGroup.a;
            }
            return groups;
        }

        public override string GetToolTip()
        {
            // The tooltip adds the current case number after the base tooltip, e.g. "... @ 3".
            return string.Format("{0} @ {1}", base.GetToolTip(), this._Case.Value);
        }
    }

}
