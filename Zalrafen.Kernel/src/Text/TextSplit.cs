/*
 * Splits an input string into tokens on a set of separator characters and exposes the parts as
 * outputs: the token count, the token array, one selected token and whether the input is null or
 * whitespace. ValidateComponent2 runs in three stages keyed on the input groups that changed.
 * Group A (Custom, Lines, Tabs) rebuilds the separator array. Groups A or B (Input,
 * RemoveEmptyItems) redo the split. Any of A, B or C (Current) reselects the item. The seps and
 * toks fields carry results between passes, so a change to Current alone reuses the last split.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Tools;


namespace Zalrafen.Text

{
    [SmallAttribute]
    // Defines new bindings (hide base bindings)
    [PropertyBindingTransformerAttribute
        (typeof(string),       typeof(VString),
        "Input", "Item")]
    [MetaData]
    public class TextSplit : VComponent, IManagedCategories
    {
        /// <summary>
        /// Output fields use the lowercase groups a, b and c, which ValidateComponent2 ORs into the
        /// returned groups when their values change.
        /// </summary>
        VString _Item;
        VInt32 _Count;
        protected VArray<string> _Items;
        protected VBoolean _IsNullOrWhitespace;

        protected VString _Input;
        protected VInt32 _Current;
        protected VBoolean _RemoveEmptyItems;
         protected VString _Custom;
        protected VBoolean _Lines;
        protected VBoolean _Tabs;

      
        // Specifies all input values which when changed cause InnerValidate() to be called.
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.B | BGroup.C;
            }
        }

        public TextSplit(VSite site, string name)
            : base(site, name)
        {
            _Item = new VString(BGroup.a | BGroup.b | BGroup.c, this, "");
            _Count = new VInt32(BGroup.a | BGroup.b, this, 0);
            _Items = new VArray<string>(BGroup.a | BGroup.b, this, (string[])null);

            _IsNullOrWhitespace = new VBoolean(BGroup.a, this, true);

            // Inputs use the uppercase groups A, B and C. Each stage of ValidateComponent2 reads
            // only the fields of the groups it checks.
            _Current = new VInt32(BGroup.C, this, 0);
            _Input = new VString(BGroup.B, this, "");
            _RemoveEmptyItems = new VBoolean(BGroup.B, this, false);
            _Custom = new VString(BGroup.A, this, "");
            _Lines = new VBoolean(BGroup.A, this, true);
            _Tabs = new VBoolean(BGroup.A, this, false);

            _Item.Favored = true;
            _Current.Favored = true;
            _Input.Favored = true;
           
        }



        [VBindable(VBindableSupport.Source)]
        public string Item
        {
            get { return _Item.Value; }
        }

        [VBindable(VBindableSupport.Source)]
        public int Count
        {
            get { return _Count.Value; }
        }

        [VBindable(VBindableSupport.Source)]
        public string[] Items
        {
            get { return _Items.Value; }
        }

        [VBindable(VBindableSupport.Source)]
        public bool IsNullOrWhitespace
        {
            get { return _IsNullOrWhitespace.Value;  }
        }


        [System.ComponentModel.DefaultValue("")]
        [VCategory("Text"), Sort(0)]
        [System.ComponentModel.Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        [TextEditor(VTextType.PlainMultiLine, false)]
        public string Input
        {
            get
            {
                return _Input.Value;
            }
            set
            {

                _Input.SetValue(value);
            }
        }

        [VCategory("Text")]
        [System.ComponentModel.DefaultValue(0)]
        [Sort(1)]
        public int Current
        {
            get
            {
                return _Current.Value;
            }
            set
            {
                _Current.SetValue(value);
            }
        }

        [VCategory("Text")]
        [System.ComponentModel.DefaultValue(false)]
        [Sort(2)]
        public bool RemoveEmptyItems
        {
            get
            {
                return _RemoveEmptyItems.Value;
            }
            set
            {
                _RemoveEmptyItems.SetValue(value);
            }
        }

        [VCategory("Separator")]
        [System.ComponentModel.DefaultValue("")]
        [System.ComponentModel.Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        [TextEditor(VTextType.PlainSingleLine, false)]
        [Sort(0)]
        public string Custom
        {
            get
            {
                return _Custom.Value;
            }
            set
            {
                _Custom.SetValue(value);
            }
        }

        [VCategory("Separator")]
        [System.ComponentModel.DefaultValue(true)]
        [Sort(1)]
        public bool Lines
        {
            get
            {
                return _Lines.Value;
            }
            set
            {
                _Lines.SetValue(value);
            }
        }

        [VCategory("Separator")]
        [System.ComponentModel.DefaultValue(false)]
        [Sort(2)]
        public bool Tabs
        {
            get
            {
                return _Tabs.Value;
            }
            set
            {
                _Tabs.SetValue(value);
            }
        }




        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 3 added _IsNullOrWhitespace at the end of the stream. Write order must match
            // Deserialize field for field.
            serializer.WriteVersion(3, Zalrafen6.V6_01, "String Splitter");

            serializer.Write(_Item);
            serializer.Write(_Count);
            serializer.Write(_Input);
            serializer.Write(_Current);
            serializer.Write(_Custom);
            serializer.Write(_Lines);
            serializer.Write(_Tabs);

            serializer.Write(_Items);
            serializer.Write(_RemoveEmptyItems);
            serializer.Write(_IsNullOrWhitespace);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var V = deserializer.ReadVersion(3);

            _Item = (VString)deserializer.ReadObject();
            _Count = (VInt32)deserializer.ReadObject();
            _Input = (VString)deserializer.ReadObject();
            _Current = (VInt32)deserializer.ReadObject();
            _Custom = (VString)deserializer.ReadObject();
            _Lines = (VBoolean)deserializer.ReadObject();
            _Tabs = (VBoolean)deserializer.ReadObject();

            _Items = (VArray<string>)deserializer.ReadObject();
            _RemoveEmptyItems = (VBoolean)deserializer.ReadObject();
            // Streams older than version 3 have no stored _IsNullOrWhitespace, so a fresh one is
            // built with the same group and default as the constructor.
            if (V >= 3)
                _IsNullOrWhitespace = (VBoolean)deserializer.ReadObject();
            else
                _IsNullOrWhitespace = new VBoolean(BGroup.a, this, true);
        }

        /// <summary>
        /// Cached between passes: seps is rebuilt only on group A, and toks only on group A or B.
        /// </summary>
        char[] seps;
        string[] toks;
        [Localizable(false)]
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0) // Check for input A
            {                
                string s = "";
                {
                    var ss = _Custom.Value;
                    if (ss != null)
                    {
                        // Line breaks are stripped from the custom separators because line
                        // splitting is controlled by the Lines flag instead.
                        ss = ss.Replace("\n\r", ""); // Just to be sure
                        ss = ss.Replace("\n", "");
                        s += ss;
                    }
                    
                }
                if (_Lines.Value)
                {
                    s += "\n";
                }
                if (_Tabs.Value)
                {
                    s += "\t";
                }
                // Example: Custom "," with Lines on and Tabs off gives the separators ',' and
                // '\n'. With Custom empty and both flags off, the array is empty.
                seps = s.ToCharArray();
                
                // The a flag is added even if no output value changed, so a separator edit always
                // reports group a as changed.
                groups |= BGroup.a; // Mark group A as changed
            }


            var str = _Input.Value;
            if ((groups & (BGroup.A | BGroup.B)) != 0) // Check for input A and B
            {
                // An empty separator array is handled like a null input: toks becomes null and
                // Count becomes 0.
                if (str != null && seps != null && seps.Length != 0)
                {
                    // Carriage returns are removed so Windows line endings split on '\n' alone and
                    // leave no stray '\r' at the end of tokens. Example: "a,b\r\nc" becomes
                    // "a,b\nc", which gives ["a","b","c"].
                    str = str.Replace("\r", "");


                    // With empty items kept, "a,,b" gives ["a","","b"], Count 3. With them
                    // removed, it gives ["a","b"], Count 2.
                    if (_RemoveEmptyItems.Value)
                    {
                        toks = str.Split(seps, StringSplitOptions.RemoveEmptyEntries);
                    }
                    else
                    {
                        toks = str.Split(seps, StringSplitOptions.None);
                    }
                    
                    // SetValue's return value decides whether group b is reported, so an unchanged
                    // count adds no flag here.
                    if (_Count.SetValue(toks.Length))
                    {
                        groups |= BGroup.b;
                    }
                }
                else
                {
                    toks = null;
                    
                    if (_Count.SetValue(0))
                    {
                        groups |= BGroup.b;
                    }
                }


                // This test uses the input after '\r' removal and runs even when no split
                // happened, so it reflects the input regardless of separators.
                if (string.IsNullOrWhiteSpace(str))
                {
                    if (_IsNullOrWhitespace.SetValue(true))
                    {
                        groups |= BGroup.a;
                    }
                }
                else
                {
                    if (_IsNullOrWhitespace.SetValue(false))
                    {
                        groups |= BGroup.a;
                    }
                }
                



                if (_Items.SetValue(toks))
                {
                    groups |= BGroup.b;
                }
            }




   
            // When toks is null, this stage is skipped and Item keeps whatever value it had
            // before.
            if ((groups & (BGroup.A | BGroup.B | BGroup.C)) != 0 && toks != null) // Check for input A and B and C and calculation Worked
            {
                int n = toks.Length;
                int c = _Current.Value;

                // Current is a zero-based index into the tokens. Example: with ["a","b","c"],
                // Current 1 gives "b", while -1 or 3 give an empty string.
                if (c >= 0 && c < n)
                {
                    if (_Item.SetValue(toks[c]))
                    {
                        groups |= BGroup.c;
                    }
                }
                else
                {
                    if (_Item.SetValue(""))
                    {
                        groups |= BGroup.c;
                    }
                }

            }

            return groups;
        }


        /// <summary>
        /// Category order returned by GetSortedCats, matching the VCategory names on the
        /// properties.
        /// </summary>
        [Localizable(false)] static readonly string[] SORTED = new string[] { "Text", "Separator" };
        #region IManagedCategories Members

        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            // Returning null names no categories to start collapsed.
            return null;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        #endregion
    }
}
