/*
 * Combines a variable list of up to 26 matrix operands, labelled A to Z, into one Result matrix.
 * Each operand is a pair of dynamic properties, a matrix and a modifier, kept at the same index in
 * two parallel arrays. AddMatrix and RemoveMatrix grow and shrink that list at its end. Validation
 * folds the operands in order with the chosen operation and then applies the result modifier.
 * Serialization stores the pairs as tags, and OnDeserialization rebuilds the descriptors from them
 * once the stream is read, also converting an older layout that held operands only.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Basics
{
    [CustomVerbs("Zalrafen.Designer.Wizards.MatrixMultCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [MetaData]
    public class MatrixOperation : VComponent, IDynamicIcon
    {
        /// <summary>
        /// Flags for a single operand or for the result. With both set (value 3), the matrix is
        /// inverted first and transposed afterwards.
        /// </summary>
        [Flags]
        public enum MatrixMod : int
        {
            [Browsable(false)]
            None = 0,

            [GroupFlags(BGroup.A | BGroup.B)]
            Invert = 1,
            [GroupFlags(BGroup.A | BGroup.B)]
            Transpose = 2,
        }

        /// <summary>
        /// Sets how each further operand is combined with the running result; the value is stored
        /// as an int in _Operation.
        /// </summary>
        public enum MatrixOp : int
        {
            Multiply = 0,
            Divide = 1,
            Add = 2,
            Sub = 3,
        }

        protected VInt32 _Operation;
        protected VBoolean _Reverse;
        protected VInt32 _ResultModifier;

        /// <summary>
        /// Number of operand slots. 'A' + 25 is 'Z', so every slot gets a one-letter category name.
        /// </summary>
        private const int MAX = 26;

        /// <summary>
        /// Output matrix in group a, filled by ValidateComponent2 and exposed through Result.
        /// </summary>
        protected VMatrix _Result;

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A;
            }
        }

        /// <summary>
        /// Parallel arrays in which slot i holds operand i and its modifier. Filled slots must be
        /// contiguous from index 0, because validation stops at the first empty one.
        /// </summary>
        VDynamicPropertyDescriptor[] vPropsOp = new VDynamicPropertyDescriptor[MAX];
        VDynamicPropertyDescriptor[] vPropsMod = new VDynamicPropertyDescriptor[MAX];

        public MatrixOperation(VSite site, string name) : base(site, name)
        {
            _Operation = new VInt32(BGroup.A, this, (int)(MatrixOp.Multiply));
            _Reverse = new VBoolean(BGroup.A, this, false);
            _Result = new VMatrix(BGroup.a, this, new SlimDX.Matrix());

            _ResultModifier = new VInt32(BGroup.A, this, (int)MatrixMod.None);

            // A new component starts with two operands, MatrixA and MatrixB.
            AddMatrix(false);
            AddMatrix(false);
        }

        [VCategory("Matrix") , DefaultValue(MatrixOp.Multiply), VBindable, Sort(-3)]
        public MatrixOp Operation
        {
            get
            {
                return (MatrixOp)_Operation.Value;
            }
            set
            {
                _Operation.SetValue((int)value);
            }
        }

        [VCategory("Matrix"), DefaultValue(false), VBindable, Sort(-2)]
        public bool Reverse
        {
            get
            {
                return _Reverse.Value;
            }
            set
            {
                _Reverse.SetValue(value);
            }
        }

        [VCategory("Matrix"), DefaultValue(MatrixMod.None), VBindable, Sort(-1)]
        public MatrixMod ResultModifier
        {
            get
            {
                return (MatrixMod)_ResultModifier.Value;
            }
            set
            {
                _ResultModifier.SetValue((int)value);
            }
        }

        /// <summary>
        /// Fills the first empty slot with a new operand pair. For example, slot 2 gets category
        /// MatrixC with properties MatrixCOperand and MatrixCModifier, holding an identity matrix
        /// and no modifier. With justTest set it only reports whether a slot is free, and false
        /// means all 26 are in use.
        /// </summary>
        public bool AddMatrix(bool justTest)
        {
            for (int i = 0; i < MAX; i++)
            {
                if (vPropsOp[i] == null)
                {
                    if (!justTest)
                    {
                        string category = string.Format("Matrix{0}", (char)('A' + i));

                        vPropsOp[i] = new VDynamicPropertyDescriptor(category + "Operand", category, true, new VMatrix(BGroup.A, this, SlimDX.Matrix.Identity), typeof(SlimDX.Matrix));
                        Properties.Add(vPropsOp[i]);

                        vPropsMod[i] = new VDynamicPropertyDescriptor(category + "Modifier", category, true, new VInt32(BGroup.A, this, (int)MatrixMod.None), typeof(MatrixMod));
                        Properties.Add(vPropsMod[i]);

                        // Marks group A stale so the Result is recomputed with the new operand.
                        Invalidate(BGroup.A);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes the highest filled slot and disposes its two properties. The loop stops above
        /// index 0, so the first operand is never removed, and false comes back once only MatrixA
        /// is left. With justTest set it only reports whether a removal is possible.
        /// </summary>
        public bool RemoveMatrix(bool justTest)
        {
            for (int i = MAX - 1; i > 0; i--)
            {
                if (vPropsOp[i] != null)
                {
                    if (!justTest)
                    {
                        VComponent.SaveRemoveProperty(Properties, vPropsOp[i]);
                        vPropsOp[i].VProperty.Dispose();
                        vPropsOp[i] = null;

                        VComponent.SaveRemoveProperty(Properties, vPropsMod[i]);
                        vPropsMod[i].VProperty.Dispose();
                        vPropsMod[i] = null;

                        Invalidate(BGroup.A);
                    }

                    return true;
                }
            }

            return false;
        }

        [VCategory("Matrix"), VBindable(VBindableSupport.Source)]
        public SlimDX.Matrix Result
        {
            get
            {
                return _Result.Value;
            }
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);

            serializer.Write(_Operation);
            serializer.Write(_Reverse);
            serializer.Write(_Result);

            // Operand tags go into indices 0 to MAX-1 and modifier tags into MAX to 2*MAX-1, while
            // empty slots stay null. OnDeserialization relies on this length and layout.
            var props = new VDynamicPropertyDescriptor.SerialisationTag[MAX * 2];

            for (int i = 0; i < MAX; i++)
            {
                if (vPropsOp[i] != null)
                {
                    props[i] = new VDynamicPropertyDescriptor.SerialisationTag(vPropsOp[i]);
                }

                if (vPropsMod[i] != null)
                {
                    props[MAX + i] = new VDynamicPropertyDescriptor.SerialisationTag(vPropsMod[i]);
                }
            }

            serializer.Write(props);
            serializer.Write(_ResultModifier);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Reads must follow the write order of Serialize exactly.
            var version = deserializer.ReadVersion(2);

            _Operation = (VInt32)deserializer.ReadObject();
            _Reverse = (VBoolean)deserializer.ReadObject();
            _Result = (VMatrix)deserializer.ReadObject();

            // The tag array is parked as late data under the key "props" and only turned into
            // descriptors in OnDeserialization, which must use the same key.
            deserializer.AddLateData<VDynamicPropertyDescriptor.SerialisationTag[]>(this, "props", (VDynamicPropertyDescriptor.SerialisationTag[])deserializer.ReadObject());
            // Version 1 streams end before this field, so such components get a result modifier of
            // None.
            _ResultModifier = version >= 2 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.A, this, (int)MatrixMod.None);

        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // Starts from empty arrays so that only slots present in the stored tags get
            // descriptors.
            vPropsOp = new VDynamicPropertyDescriptor[MAX];
            vPropsMod = new VDynamicPropertyDescriptor[MAX];

            VDynamicPropertyDescriptor.SerialisationTag[] stag2;
            if (((IDeserializer)sender).TryGetLateData(this, "props", out stag2))
            {
                // An array of length MAX holds operands only. In that case each tag name is turned
                // into a category by prefixing "Matrix": a tag named B becomes category MatrixB
                // with name MatrixBOperand. A longer array holds operands and modifiers in the
                // layout written by Serialize.
                bool old = stag2.Length == MAX;

                for (int i = 0; i < MAX; i++)
                {
                    string category = null;

                    if (stag2[i] != null)
                    {
                        if (old)
                        {
                            category = "Matrix" + stag2[i].name;
                            stag2[i].category = category;
                            stag2[i].name = stag2[i].category + "Operand";
                        }
                        vPropsOp[i] = stag2[i].Create();
                        Properties.Add(vPropsOp[i]);
                    }

                    if (!old)
                    {
                        if (stag2[MAX + i] != null)
                        {
                            vPropsMod[i] = stag2[MAX + i].Create();
                            Properties.Add(vPropsMod[i]);
                        }
                    }
                    else
                    {
                        // The operand-only layout carries no modifiers, so each restored operand
                        // gets a new one set to None in the same category.
                        if (vPropsOp[i] != null)
                        {
                            string name = vPropsOp[i].Name;
                            name = name.Substring(name.Length - 1);

                            vPropsMod[i] = new VDynamicPropertyDescriptor(category + "Modifier", category, true, new VInt32(BGroup.A, this, (int)MatrixMod.None), typeof(MatrixMod));
                            Properties.Add(vPropsMod[i]);
                        }
                    }
                }
            }

        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Only a change in group A recomputes; otherwise the groups go back unchanged.
            if ((groups & BGroup.A) != 0)
            {
                // Stays identity when slot 0 holds no operand.
                SlimDX.Matrix mat = SlimDX.Matrix.Identity;

                bool reverse = _Reverse.Value;
                MatrixOp operation = Operation;

                try
                {
                    for (int i = 0; i < vPropsOp.Length; i++)
                    {
                        var op = vPropsOp[i];

                        if (op == null) break;

                        SlimDX.Matrix matrix = (SlimDX.Matrix)op.GetValue(this);

                        var mod = (MatrixMod)(int)vPropsMod[i].GetValue(this);

                        if ((mod & MatrixMod.Invert) != 0) matrix.Invert();
                        if ((mod & MatrixMod.Transpose) != 0) matrix = SlimDX.Matrix.Transpose(matrix);

                        // The first operand seeds the running result rather than being combined
                        // with identity, so Add and Sub do not involve the identity matrix.
                        if (i == 0)
                        {
                            mat = matrix;
                            continue;
                        }

                        // Reverse swaps the argument order. With Multiply and operands A, B and C,
                        // the result is (A*B)*C normally and C*(B*A) when reversed.
                        switch (operation)
                        {
                            case MatrixOp.Multiply: mat = reverse ? SlimDX.Matrix.Multiply(matrix, mat) : SlimDX.Matrix.Multiply(mat, matrix); break;
                            case MatrixOp.Divide: mat = reverse ? SlimDX.Matrix.Divide(matrix, mat) : SlimDX.Matrix.Divide(mat, matrix); break;
                            case MatrixOp.Add: mat = reverse ? SlimDX.Matrix.Add(matrix, mat) : SlimDX.Matrix.Add(mat, matrix); break;
                            case MatrixOp.Sub: mat = reverse ? SlimDX.Matrix.Subtract(matrix, mat) : SlimDX.Matrix.Subtract(mat, matrix); break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After an exception the error is logged, and the value built before the
                    // failing step still goes through the result modifier and into Result.
                    VLog.Error(this, string.Format(SR.E20058, operation), ex, VPopup.Never);
                }

                MatrixMod mod2 = ResultModifier;

                if ((mod2 & MatrixMod.Invert) != 0) mat.Invert();
                if ((mod2 & MatrixMod.Transpose) != 0) mat = SlimDX.Matrix.Transpose(mat);

                // Group a, which holds Result, is added to the returned groups only when SetValue
                // returns true.
                if (_Result.SetValue(mat)) groups |= BGroup.a;

            }

            return groups;
        }

        /// <summary>
        /// Picks an icon variant by the operation's int value, 0 to 3, and falls back to the plain
        /// class icon if that lookup throws.
        /// </summary>
        Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            try
            {
                return classIconProvider.GetClassIcon(this.GetType(), (int)Operation);
            }
            catch
            {
                return classIconProvider.GetClassIcon(this.GetType());
            }
        }
    }
}
