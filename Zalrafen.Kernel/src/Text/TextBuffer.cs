/*
 * Holds a text value and releases it to TextOut only when it is passed. During validation, a
 * change of Text (input group A) is recorded and raises Changed. The recorded text is copied to
 * TextOut, raising Passed, once Pass has been called or Bypass is set. Pass only sets a flag, so
 * the copy happens in the next ValidateComponent2 run. Serialize and Deserialize keep the
 * properties, events and method in one fixed order, and through ILegacyComponentResolvable the
 * component can replace itself with a ValueBuffer holding one string item, moving its bindings
 * across.
 */
using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Drawing.Design;

namespace Zalrafen.Text
{
    [MetaData]
    [PropertyBindingTransformer(typeof(string),
                                typeof(VString),
                                "Text", "TextOut")]
    public class TextBuffer : VComponent, IValueGenerator, IManagedCategories, ILegacyComponentResolvable
    {
        /// <summary>
        /// Category order returned by GetSortedCats.
        /// </summary>
        [Localizable(false)]
        private static string[] SORTED = { "Text", "Misc" };

        /// <summary>
        /// A is the group of the Text, Bypass and Pass members created in the constructor, so
        /// changes to any of them reach ValidateComponent2.
        /// </summary>
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.Z;
            }
        }


        #region Events
        private VStaticEvent _Changed;
        private VStaticEvent _Passed;
        private VStaticMethod _Pass;

        protected VBoolean _Bypass;
        protected VString _Text;
        private VString _TextOut;
        #endregion

        #region Methods
        /// <summary>
        /// Set by Pass or by Bypass, and cleared at the end of ValidateComponent2. Pass does not
        /// invalidate the component, so the request waits for the next validation run.
        /// </summary>
        private bool passNow;

        private void Pass(object sender, EventArgs e)
        {
            passNow = true;
        }
        #endregion

        #region Properties
        [VCategory("Text")]
        [System.ComponentModel.DefaultValueAttribute(false)]
        [Sort(2)]
        public bool Bypass
        {
            get { return _Bypass.Value; }
            set { _Bypass.SetValue(value); }

        }

        [VCategory("Text")]
        [System.ComponentModel.DefaultValueAttribute("Text")]
        [Sort(1)]
        [TextEditor(VTextType.PlainMultiLine, false)]
        [System.ComponentModel.Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        public string Text
        {
            get { return _Text.Value; }
            set { _Text.SetValue(value); }
        }


        [VCategory("Text")]
        [VBindable(VBindableSupport.Source)]
        public string TextOut
        {
            get { return _TextOut.Value; }
        }
        #endregion

        public TextBuffer(VSite site, string name) : base(site, name)
        {
            _Text = new VString(BGroup.A, this, "Text");
            _Text.Favored = true;
            // TextOut sits in output group a and starts empty. It changes only when a pending text
            // is passed.
            _TextOut = new VString(BGroup.a, this, "");

            _Bypass = new VBoolean(BGroup.A, this, false);
            _Bypass.Favored = true;
            _Pass = new VStaticMethod(BGroup.A, this, "Pass", "Pass", true);
            _Changed = new VStaticEvent(BGroup.a, this, "Changed", "Text");
            _Passed = new VStaticEvent(BGroup.a, this, "Passed", "Text");
        }

        #region Serialization
        /// <summary>
        /// The order of writes must match the reads in Deserialize exactly, starting with the
        /// version number.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Text);
            serializer.Write(_TextOut);
            serializer.Write(_Bypass);
            serializer.Write(_Changed);
            serializer.Write(_Pass);
            serializer.Write(_Passed);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Text = (VString)deserializer.ReadObject();
            _TextOut = (VString)deserializer.ReadObject();
            _Bypass = (VBoolean)deserializer.ReadObject();
            _Changed = (VStaticEvent)deserializer.ReadObject();
            _Pass = (VStaticMethod)deserializer.ReadObject();
            _Passed = (VStaticEvent)deserializer.ReadObject();
        }
        #endregion

        #region Updating
        /// <summary>
        /// lastText is the latest Text seen, and nextText is non-null while that text waits to be
        /// passed, so each change is passed at most once. Example: Text becomes "x" and Pass is
        /// called twice; the first run copies "x" to TextOut and nulls nextText, and the second
        /// finds nothing pending and fires nothing.
        /// </summary>
        private string lastText;
        private string nextText;

        protected override Zalrafen.Kernel.CModel.BGroup ValidateComponent2
            (Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.CModel.BGroup groups)
        {
            if ((groups & BGroup.A) != BGroup.None)
            {
                string inval = _Text.Value;
                // Comparing against lastText keeps an unchanged Text that is validated again from
                // firing Changed a second time.
                if (lastText != inval)
                {
                    lastText = inval;
                    nextText = inval;
                    _Changed.EnqueueFire(EventArgs.Empty, 0);
                }

                // With Bypass set, every validation of group A passes at once, so TextOut follows
                // Text within the same run.
                if (_Bypass.Value)
                    passNow = true;
            }

            if (passNow || (groups & BGroup.Z) != BGroup.None)
            {
                // Adding group a to the returned groups reports TextOut as changed along with the
                // incoming groups.
                if (passNow && nextText != null)
                {
                    nextText = null;
                    _TextOut.Value = lastText;
                    groups |= BGroup.a;
                    _Passed.EnqueueFire(EventArgs.Empty);
                }
                // Cleared even when nothing was pending, so a Pass call with no new text is
                // dropped rather than kept for the next change.
                passNow = false;
            }

            return base.ValidateComponent2(renderer, device, groups);
        }
        #endregion

        #region IManagedCategories Members

        public bool CanSort
        {
            get
            {
                return true;
            }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        #endregion

        #region ILegacyComponentResolvable Members

        /// <summary>
        /// Returns null when the replacement is possible (and, unless justTest, carried out), or a
        /// reason string when any member is bound or exposed.
        /// </summary>
        [Localizable(false)]
        string ILegacyComponentResolvable.AutoResolve(bool justTest, out int sort, out int resolvingNodes)
        {
            sort = 10;
            resolvingNodes = 1;

            VBinding[] inBinding, outBinding;
            if (ResolveHelper.IsAnyBound(this, new[] { "TextOut", "Changed", "Passed" }, out inBinding, out outBinding,
                "Text", "Bypass", "Pass"))
                return "Properties or methods are bound";

            if (ResolveHelper.IsExposed(_Text))
                return "Texture exposed";
            if (ResolveHelper.IsExposed(_Bypass))
                return "Bypass exposed";
            if (ResolveHelper.IsExposed(_Pass))
                return "Pass method exposed";

            if (ResolveHelper.IsExposed(_TextOut))
                return "TextOut exposed";
            if (ResolveHelper.IsExposed(_Changed))
                return "Changed event exposed";
            if (ResolveHelper.IsExposed(_Passed))
                return "Passed event exposed";

            // The new ValueBuffer gets a string item named Text, which gives the members InText
            // and OutText. Incoming bindings move onto InText, Bypass and Pass. Outgoing ones move
            // onto the output property p2 and the Changed and Passed events. After that this
            // component is disposed.
            if (!justTest)
            {
                ValueBuffer c = new ValueBuffer(this.Site, this.Name);

                VProperty p1; VProperty p2;
                c.AddStringItem("Text", out p1, out p2);

                ResolveHelper.ExchangeComponent(this, c);
                ResolveHelper.ReBind(c, "InText", this, "Text", inBinding);
                ResolveHelper.ReBind(c, "Bypass", this, "Bypass", inBinding);
                ResolveHelper.ReBindMethod(c, "Pass", "Pass", inBinding);

                ResolveHelper.RebindTargets(outBinding, "TextOut", p2);
                ResolveHelper.RebindTargets(outBinding, "Changed", c.Events["Changed"]);
                ResolveHelper.RebindTargets(outBinding, "Passed", c.Events["Passed"]);

                Dispose();
            }
            return null;
        }

        #endregion
    }
}
