/*
 * Keeps a working copy of an array and edits it through five triggerable operations: reset from
 * BaseArray, insert, remove and two overwrites. Each edit is published as a fresh copy in
 * ResultArray. The trigger methods only set a pending flag and invalidate a group.
 * ValidateComponent2 later applies pending work in a fixed order (reset, insert, remove, overwrite
 * 1, overwrite 2), each only when its group is among the dirty groups. baseData is the state all
 * operations share, and edits accumulate on it until the next reset. Serialize and Deserialize
 * must keep the same field order, and OnDeserialization rebuilds baseData from the saved result.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using System.ComponentModel;

// ReSharper disable once CheckNamespace
namespace Zalrafen.Basics
{
    /// <summary>
    /// PRIMITIVE is the element type of every input and output array this component handles.
    /// </summary>
    [MetaData, Creator("Zalrafen.Designer.Wizards.ArrayMixerCreator, Zalrafen.Designer", "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer", typeof(Single))]
    public class GenericArrayMixer<PRIMITIVE, VPROPERTY> : VComponent, IManagedCategories where VPROPERTY : VProperty, new()
    {
        #region Variables

        #region Protected

        /// <summary>
        /// Source for a reset: its contents replace baseData when a reset runs. Editing it changes
        /// the result only if AutoReset is on or Reset is triggered.
        /// </summary>
        protected VArray<PRIMITIVE> _BaseArray;
        protected VBoolean _AutoReset;
        private VStaticMethod _Reset;

        protected VArray<PRIMITIVE> _InsertArray;
        protected VInt32 _InsertIndex;
        private VStaticMethod _Insert;

        protected VInt32 _RemoveIndex;
        /// <summary>
        /// Number of elements to remove, clipped to what remains after RemoveIndex.
        /// </summary>
        protected VInt32 _RemoveLength;
        private VStaticMethod _Remove;

        protected VArray<PRIMITIVE> _NewArray1;
        protected VInt32 _WriteIndex1;
        private VStaticMethod _Overwrite1;

        protected VArray<PRIMITIVE> _NewArray2;
        protected VInt32 _WriteIndex2;
        private VStaticMethod _Overwrite2;

        /// <summary>
        /// Output array; every assignment is either null or a new array from baseData.ToArray(), so
        /// consumers never receive the working list itself.
        /// </summary>
        protected VArray<PRIMITIVE> _ResultArray;

        #endregion
        
        #region Private

        /// <summary>
        /// Working list that every operation edits in place. It is null until a reset runs with a
        /// non-null BaseArray or a saved result is loaded; while null, insert and remove are
        /// ignored and an overwrite clears the result.
        /// </summary>
        private List<PRIMITIVE> baseData;
        /// <summary>
        /// Pending-operation flags set by the Method_ handlers and cleared in ValidateComponent2
        /// when the matching group is processed. A request whose group is not dirty stays pending
        /// for a later pass.
        /// </summary>
        private bool reset, remove, insert, overwrite_1, overwrite_2;

        #endregion

        #endregion

        #region Sort Categories stuff

        /// <summary>
        /// Category order used to group the properties; GetDefaultCollapsed returning null leaves
        /// no category collapsed.
        /// </summary>
        [Localizable(false)]
        private static string[] SORTED = { "Base", "Insert", "Remove", "Overwrite1", "Overwrite2" };
        public Boolean CanSort { get { return true; } }
        public String[] GetSortedCats() { return SORTED; }
        public String[] GetDefaultCollapsed() { return null; }

        #endregion

        #region Constructor & Serialization

        /// <summary>
        /// Group B holds the operation parameters but is never tested in ValidateComponent2, so
        /// editing an index or an array does not run an operation by itself; only a trigger does.
        /// </summary>
        protected override Zalrafen.Kernel.CModel.BGroup InputGroups
        {
            get { return Zalrafen.Kernel.CModel.BGroup.A | Zalrafen.Kernel.CModel.BGroup.B | Zalrafen.Kernel.CModel.BGroup.E | Zalrafen.Kernel.CModel.BGroup.F | Zalrafen.Kernel.CModel.BGroup.G | Zalrafen.Kernel.CModel.BGroup.H; }
        }

        // Constructor for Creating Components
        public GenericArrayMixer(VSite site, string name)
            : base(site, name)
        {
            _BaseArray = new VArray<PRIMITIVE>(Zalrafen.Kernel.CModel.BGroup.A, this);
            _AutoReset = new VBoolean(Zalrafen.Kernel.CModel.BGroup.A, this, false);
            // Each trigger sits in group Z and is named after the Method_ handler that records its
            // request.
            _Reset = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.Z, this, "Reset", "Method_Reset");

            _InsertArray = new VArray<PRIMITIVE>(Zalrafen.Kernel.CModel.BGroup.B, this);
            _InsertIndex = new VInt32(Zalrafen.Kernel.CModel.BGroup.B, this, 0);
            _Insert = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.Z, this, "Insert", "Method_Insert");

            // RemoveLength defaults to 1, so a bare Remove trigger deletes a single element.
            _RemoveLength = new VInt32(Zalrafen.Kernel.CModel.BGroup.B, this, 1);
            _RemoveIndex = new VInt32(Zalrafen.Kernel.CModel.BGroup.B, this, 0);
            _Remove = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.Z, this, "Remove", "Method_Remove");

            _NewArray1 = new VArray<PRIMITIVE>(Zalrafen.Kernel.CModel.BGroup.B, this);
            _WriteIndex1 = new VInt32(Zalrafen.Kernel.CModel.BGroup.B, this, 0);
            _Overwrite1 = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.Z, this, "Overwrite1", "Method_Overwrite1");

            _NewArray2 = new VArray<PRIMITIVE>(Zalrafen.Kernel.CModel.BGroup.B, this);
            _WriteIndex2 = new VInt32(Zalrafen.Kernel.CModel.BGroup.B, this, 0);
            _Overwrite2 = new VStaticMethod(Zalrafen.Kernel.CModel.BGroup.Z, this, "Overwrite2", "Method_Overwrite2");

            // The result lives in output group a, which ValidateComponent2 adds to the returned
            // groups whenever SetValue on the result returns true.
            _ResultArray = new VArray<PRIMITIVE>(Zalrafen.Kernel.CModel.BGroup.a, this);
        }

        /// <summary>
        /// Writes version 1 followed by every property in a fixed order. Deserialize reads back in
        /// exactly this order, so the two must be changed together.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // V1
            serializer.WriteVersion(1);

            serializer.Write(_BaseArray);
            serializer.Write(_AutoReset);
            serializer.Write(_Reset);

            serializer.Write(_InsertArray);
            serializer.Write(_InsertIndex);
            serializer.Write(_Insert);

            // RemoveLength is written before RemoveIndex, unlike the field declarations;
            // Deserialize mirrors this order.
            serializer.Write(_RemoveLength);
            serializer.Write(_RemoveIndex);
            serializer.Write(_Remove);

            serializer.Write(_NewArray1);
            serializer.Write(_WriteIndex1);
            serializer.Write(_Overwrite1);

            serializer.Write(_NewArray2);
            serializer.Write(_WriteIndex2);
            serializer.Write(_Overwrite2);

            serializer.Write(_ResultArray);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // V1
            var version = deserializer.ReadVersion(1);

            _BaseArray = (VArray<PRIMITIVE>)deserializer.ReadObject();
            _AutoReset = (VBoolean)deserializer.ReadObject();
            _Reset = (VStaticMethod)deserializer.ReadObject();

            _InsertArray = (VArray<PRIMITIVE>)deserializer.ReadObject();
            _InsertIndex = (VInt32)deserializer.ReadObject();
            _Insert = (VStaticMethod)deserializer.ReadObject();

            _RemoveLength = (VInt32)deserializer.ReadObject();
            _RemoveIndex = (VInt32)deserializer.ReadObject();
            _Remove = (VStaticMethod)deserializer.ReadObject();

            _NewArray1 = (VArray<PRIMITIVE>)deserializer.ReadObject();
            _WriteIndex1 = (VInt32)deserializer.ReadObject();
            _Overwrite1 = (VStaticMethod)deserializer.ReadObject();

            _NewArray2 = (VArray<PRIMITIVE>)deserializer.ReadObject();
            _WriteIndex2 = (VInt32)deserializer.ReadObject();
            _Overwrite2 = (VStaticMethod)deserializer.ReadObject();

            _ResultArray = (VArray<PRIMITIVE>)deserializer.ReadObject();
        }
        /// <summary>
        /// baseData is not serialized, so it is rebuilt from the saved result. Edits after loading
        /// continue from the last output rather than from BaseArray, and with no saved result the
        /// list stays null until a reset.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            if (_ResultArray.Value != null)
                baseData = new List<PRIMITIVE>(_ResultArray.Value);
        }

        #endregion

        #region Properties

        // Basic - Start

        [VCategory("Base")]
        [DefaultValue(null), Sort(1, 0)]
        public PRIMITIVE[] BaseArray
        {
            get { return _BaseArray.Value; }
            set { _BaseArray.SetValue(value); }
        }

        [VBindable, VCategory("Base")]
        [DefaultValue(false), Sort(2, 0)]
        public Boolean AutoReset
        {
            get { return _AutoReset.Value; }
            set { _AutoReset.SetValue(value); }
        }

        [VCategory("Base"), Sort(3, 0)]
        void Method_Reset(object sender, EventArgs e)
        {
            reset = true;
            Invalidate(BGroup.H);
        }

        // Basic - End
        // Insert - Start

        [VCategory("Insert")]
        [DefaultValue(null)]
        public PRIMITIVE[] InsertArray
        {
            get { return _InsertArray.Value; }
            set { _InsertArray.SetValue(value); }
        }

        [VBindable, VCategory("Insert"), MinMax(0)]
        [DefaultValue(0)]
        public Int32 InsertIndex
        {
            get { return _InsertIndex.Value; }
            set { _InsertIndex.SetValue(value); }
        }

        [VCategory("Insert")]
        void Method_Insert(object sender, EventArgs e)
        {
            // A VEventArgsInt32 supplies the insert position and any other non-null args set it to
            // 0. Null args keep the current InsertIndex.
            if (e != null) InsertIndex = (e is VEventArgsInt32) ? (e as VEventArgsInt32).Arg : 0;

            insert = true;
            // Group E gates the insert step in ValidateComponent2.
            Invalidate(BGroup.E);
        }

        // Insert - End
        // Remove - Start

        [VBindable, VCategory("Remove"), MinMax(0)]
        [DefaultValue(0)]
        public Int32 RemoveIndex
        {
            get { return _RemoveIndex.Value; }
            set { _RemoveIndex.SetValue(value); }
        }

        [VBindable, VCategory("Remove"), MinMax(1)]
        [DefaultValue(1)]
        public Int32 RemoveLength
        {
            get { return _RemoveLength.Value; }
            set { _RemoveLength.SetValue(value); }
        }

        [VCategory("Remove")]
        void Method_Remove(object sender, EventArgs e)
        {
            // Same index handling as Method_Insert; RemoveLength is never taken from the event.
            if (e != null) RemoveIndex = (e is VEventArgsInt32) ? (e as VEventArgsInt32).Arg : 0;

            remove = true;
            Invalidate(BGroup.F);
        }

        // Remove - End
        // Overwrite1 - Start

        [VCategory("Overwrite1")]
        [DefaultValue(null)]
        public PRIMITIVE[] NewArray1
        {
            get { return _NewArray1.Value; }
            set { _NewArray1.SetValue(value); }
        }

        [VBindable, VCategory("Overwrite1"), MinMax(0)]
        [DefaultValue(0)]
        public Int32 WriteIndex1
        {
            get { return _WriteIndex1.Value; }
            set { _WriteIndex1.SetValue(value); }
        }

        [VCategory("Overwrite1")]
        void Method_Overwrite1(object sender, EventArgs e)
        {
            // A VEventArgsInt32 sets the write position, other non-null args set 0, and null keeps
            // WriteIndex1.
            if (e != null) WriteIndex1 = (e is VEventArgsInt32) ? (e as VEventArgsInt32).Arg : 0;

            overwrite_1 = true;
            Invalidate(BGroup.G);
        }

        // Overwrite1 - End
        // Overwrite2 - Start

        [VCategory("Overwrite2")]
        [DefaultValue(null)]
        public PRIMITIVE[] NewArray2
        {
            get { return _NewArray2.Value; }
            set { _NewArray2.SetValue(value); }
        }

        [VBindable, VCategory("Overwrite2"), MinMax(0)]
        [DefaultValue(0)]
        public Int32 WriteIndex2
        {
            get { return _WriteIndex2.Value; }
            set { _WriteIndex2.SetValue(value); }
        }

        [VCategory("Overwrite2")]
        void Method_Overwrite2(object sender, EventArgs e)
        {
            if (e != null) WriteIndex2 = (e is VEventArgsInt32) ? (e as VEventArgsInt32).Arg : 0;

            overwrite_2 = true;
            // Both overwrites share group G, so one validation pass applies both pending
            // overwrites, the first before the second.
            Invalidate(BGroup.G);
        }

        // Overwrite2 - End
        // Output - Start

        [VBindable(VBindableSupport.Source), VCategory("Output")]
        [DefaultValue(null)]
        public PRIMITIVE[] ResultArray
        {
            // Read-only; only ValidateComponent2 assigns the result.
            get { return _ResultArray.Value; }
        }

        // Output - End

        #endregion

        #region ValidateComponent

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // A dirty group A (BaseArray or AutoReset edited) becomes a reset only when
                // AutoReset is on. Adding H lets the reset step below run in this same pass.
                if (_AutoReset.Value) {
                    reset = true;
                    groups |= BGroup.H;
                }
            }

            // Execute Methods ////////////////////////////////////////////////////////////////

            // Reset
            if (reset && (groups & BGroup.H) != 0)
            {
                // Copies BaseArray into the reused list, discarding all earlier edits. A null
                // BaseArray clears both the list and the result.
                if (_BaseArray.Value != null)
                {
                    if (baseData == null) baseData = new List<PRIMITIVE>();
                    baseData.Clear();
                    baseData.InsertRange(0, _BaseArray.Value);
                    if (_ResultArray.SetValue(baseData.ToArray())) groups |= BGroup.a;
                }
                else
                {
                    baseData = null;
                    if (_ResultArray.SetValue(null)) groups |= BGroup.a;
                }

                reset = false;
            }

            // Insert
            if (this.insert && (groups & BGroup.E) != 0)
            {
                if (baseData != null && _InsertArray.Value != null)
                {
                    int idx = _InsertIndex.Value;
                    // Valid positions run from 0 through Count inclusive, and Count appends. For
                    // example, with [x, y, z] and index 3 the insert array goes at the end; index
                    // 4 or -1 is ignored, but the request is still consumed.
                    if (idx >= 0 && idx <= baseData.Count)
                    {
                        baseData.InsertRange(idx, _InsertArray.Value);
                        if (_ResultArray.SetValue(baseData.ToArray())) groups |= BGroup.a;
                    }
                }

                insert = false;
            }

            // Remove
            if (this.remove && (groups & BGroup.F) != 0)
            {
                if (baseData != null)
                {
                    int idx = _RemoveIndex.Value;
                    // RemoveIndex must point at an existing element, and the length is clipped to
                    // the tail. For example, Count 5, index 3 and RemoveLength 4 give min(4, 2) =
                    // 2, removing elements 3 and 4. A RemoveLength of 0 or less removes nothing.
                    if (idx >= 0 && idx < baseData.Count)
                    {
                        int length = Math.Min(_RemoveLength.Value, (baseData.Count - idx));
                        if (length > 0)
                        {
                            baseData.RemoveRange(idx, length);
                            if (_ResultArray.SetValue(baseData.ToArray())) groups |= BGroup.a;
                        }
                    }
                }

                remove = false;
            }

            // Overwrite
            if (this.overwrite_1 || this.overwrite_2)
            {
                // Overwrite requests wait until group G is dirty, and only then are both flags
                // cleared together.
                if ((groups & BGroup.G) != 0)
                {
                    if (baseData != null)
                    {
                        if (this.overwrite_1)
                        {
                            int w1 = _WriteIndex1.Value;
                            // A negative write index is treated as 0, and an index at or past
                            // Count skips this overwrite.
                            if (w1 < 0) w1 = 0;
                            if (w1 < baseData.Count)
                            {
                                var new1 = _NewArray1.Value;
                                if (new1 != null)
                                {
                                    // Writes stop at the end of baseData, so an overwrite never
                                    // grows the list. For example, Count 5, index 3 and NewArray1
                                    // of length 4 give max = 5, so only new1[0] and new1[1] land
                                    // at positions 3 and 4.
                                    int max = Math.Min(baseData.Count, w1 + new1.Length);
                                    for (int i = w1, j = 0; i < max; i++) baseData[i] = new1[j++];
                                    if (_ResultArray.SetValue(baseData.ToArray())) groups |= BGroup.a;
                                }
                            }
                        }
                        // Runs after the first overwrite, so where both ranges overlap, the
                        // NewArray2 values remain.
                        if (this.overwrite_2)
                        {
                            int w2 = _WriteIndex2.Value;
                            if (w2 < 0) w2 = 0;
                            if (w2 < baseData.Count)
                            {
                                var new2 = _NewArray2.Value;
                                if (new2 != null)
                                {
                                    int max = Math.Min(baseData.Count, w2 + new2.Length);
                                    for (int i = w2, j = 0; i < max; i++) baseData[i] = new2[j++];
                                    if (_ResultArray.SetValue(baseData.ToArray())) groups |= BGroup.a;
                                }
                            }
                        }
                    }
                    else {
                        // Without a working list, an overwrite request clears the result.
                        if (_ResultArray.SetValue(null)) groups |= BGroup.a;
                    }

                    this.overwrite_1 = false;
                    this.overwrite_2 = false;
                }
            }

            // The base class receives the groups with a and H possibly added by the steps above.
            return base.ValidateComponent2(renderer, device, groups);
        }

        #endregion
    }
}
