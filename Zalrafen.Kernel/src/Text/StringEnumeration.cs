/*
 * Maps the Input string to its position in the comma-separated Names list and exposes that
 * position as a bindable Index. Validation works in two groups. Group B re-parses Names into
 * trimmed tokens, keeps an original-cased copy, and builds a token-to-position table. Group A
 * looks up Input in the cached tokens and sets Index. Group A relies on count, toks and
 * caseSensitive left by the latest group B pass; before any such pass, count is 0 and every lookup
 * gives -1.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Drawing.Design;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Remoting;

namespace Zalrafen.Text
{
    [MetaData]
    public class StringEnumeration : VComponent, IManagedCategories, IStringEnum
    {
        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.B; }
        }

        public StringEnumeration(VSite site, string name)
            : base(site, name)
        {
            // Names and CaseSensitive belong to both groups, so changing them re-parses the tokens
            // and repeats the lookup. Input belongs only to group A, and Index is created under
            // group a.
            _Names = new VString(BGroup.A | BGroup.B, this, @"On, Off");
            _CaseSensitive = new VBoolean(BGroup.A | BGroup.B, this, false);

            _Input = new VString(BGroup.A, this, @"On");
            _Index = new VInt32(BGroup.a, this, 0);

        }

        [VBindable(VBindableSupport.Source)]
        public int Index
        {
            get { return _Index.Value; }
        }

        VInt32 _Index;

        [Sort(0)]
        [VCategory("Enumeration")]
        [DefaultValue(@"")]
        [TextEditor(VTextType.PlainSingleLine, false)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public string Names
        {
            get { return _Names.Value; }
            set { _Names.SetValue(value); }
        }
        protected VString _Names;

        [Sort(2)]
        [VCategory("Enumeration")]
        [StringEnum()]
        public string Input
        {
            get { return _Input.Value; }
            set { _Input.SetValue(value); }
        }

        public void ResetInput()
        {
            // With the default Names "On, Off", Input is reset to "On". The null check covers the
            // time before the first group B pass.
            if (null != toksOrig && toksOrig.Length > 0)
                Input = toksOrig[0];
        }

        protected VString _Input;

        [Sort(1)]
        [VCategory("Enumeration")]
        [DefaultValue(false)]
        public bool CaseSensitive
        {
            get { return _CaseSensitive.Value; }
            set { _CaseSensitive.SetValue(value); }
        }
        protected VBoolean _CaseSensitive;

        int count;
        string [] toksOrig = null;
        string[] toks = null;
        Hashtable hash = null;
        bool caseSensitive;

        #region SerializationHandling

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // The write order must match the read order in Deserialize field for field.
            serializer.WriteVersion(1);
            serializer.Write(_Names);
            serializer.Write(_CaseSensitive);
            serializer.Write(_Input);
            serializer.Write(_Index);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _Names = (VString)deserializer.ReadObject();
            _CaseSensitive = (VBoolean)deserializer.ReadObject();
            _Input = (VString)deserializer.ReadObject();
            _Index = (VInt32)deserializer.ReadObject();
        }

        #endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {

            if ((groups & BGroup.B) != 0)
            {
                count = 0;
                caseSensitive = _CaseSensitive.Value;

                string names = _Names.Value;
                if (null == names)
                    names = "";

                // "On, Off" splits into "On" and " Off", which are then trimmed. An empty or null
                // Names yields one empty token, so count is at least 1 after this step.
                toks = names.Split(',');
                count = toks.Length;
                toksOrig = new string[count];

                if (null == hash)
                    hash = new Hashtable();
                else
                    hash.Clear();

                for (int i = 0; i < count; i++)
                {
                    toks[i] = toks[i].Trim();
                    toksOrig[i] = toks[i];
                    if (!caseSensitive)
                        toks[i] = toks[i].ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    // With duplicate tokens, the table keeps the last position, while the direct
                    // comparisons below return the first match. So in a three-token list, "a, b,
                    // a" maps "a" to 2.
                    hash[toks[i]] = i;
                }
            }

            if ((groups & BGroup.A) != 0)
            {
                string input = _Input.Value;
                // Input is lowered with the same invariant culture as the tokens, using the flag
                // cached by the last group B pass.
                if (!caseSensitive && input != null)
                    input = input.ToLower(System.Globalization.CultureInfo.InvariantCulture);

                // The result stays -1 when Input is null or matches no token.
                int newVal = -1;
                if (null != input)
                {
                    // Lists of one or two tokens are compared directly without the table. Case 0
                    // is reached only before any group B pass.
                    switch (count)
                    {
                        case 0: break;
                        case 1: if (toks[0].Equals(input)) newVal = 0; break;

                        case 2:
                            if (toks[0].Equals(input)) { newVal = 0; break; };
                            if (toks[1].Equals(input)) { newVal = 1; break; }
                            break;

                        default:
                            object oo = hash[input];
                            if (null != oo)
                            {
                                newVal = (int) oo;
                            }
                            break;
                    }
                }

                // When SetValue returns true, group a is added to the groups this method returns.
                if (_Index.SetValue(newVal))
                    groups |= BGroup.a;
            }

            return groups;
        }


        [Localizable(false)]
        private static string[] SORTED = { "Text", "Separator" };
        #region IManagedCategories Members

        public bool CanSort { get { return true; } }
        public string[] GetDefaultCollapsed() { return null; }
        public string[] GetSortedCats() { return SORTED; }
        public string[] GetNames(string property)
        {
            // Supplies the original-cased tokens as the choice list for Input only. The result is
            // null before the first group B pass.
            if (property == "Input") return toksOrig;
            return null;
        }

        #endregion

        public override string GetToolTip()
        {
            // With the default Names and Input "Off", the text ends in "@ 1"; it ends in "@ -1"
            // when nothing matches.
            return string.Format("{0} @ {1}", base.GetToolTip(), _Index.Value);
        }
    }
}
