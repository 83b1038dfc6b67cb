/*
 * Float model property that can instead be driven by an Lfo. While an Lfo is attached, the Lfo is
 * serialized in place of the value behind a marker integer, the property reports extractable
 * content, and ExpressionsString describes the Lfo. Assigning a value, calling SetValue or
 * applying a binding detaches the Lfo first, and disposal releases it. Extraction turns Lfo-driven
 * properties into a Mover component and binds them to its Value output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
    public class VSingle : VProperty<float>
    {
        /// <summary>
        /// A stored float and an Lfo are told apart only by whether the first 32 bits read back
        /// equal this integer.
        /// </summary>
        private const int LFO_MAGIC = 2144093775;

        /// <summary>
        /// Changed only through SetLfo, which releases the previous Lfo before storing the new one.
        /// </summary>
        private Lfo lfo;

        public VSingle() { }

        public override MemberExtractionType CanExtract {
            get {
                if (this.LFO == null)
                    return base.CanExtract;
                else
                    return MemberExtractionType.Content;
            }
        }

        /// <summary>
        /// Each read with an Lfo attached creates a new LfoExtraction.
        /// </summary>
        public override MemberExtraction Extraction
        {
            get {
                if (this.LFO == null)
                    return base.Extraction;
                else
                    return new LfoExtraction();
            }
        }

        /// <summary>
        /// Builds one Mover from the first Lfo found among the VSingle members, adds it next to the
        /// first member's owner, and binds every unbound Lfo-driven VSingle to the Mover's Value.
        /// Bound members are removed from the list. It returns false for a null list, for a list
        /// with no Lfo, or when the first member has no owner.
        /// </summary>
        public class LfoExtraction : MemberExtraction
        {
            public LfoExtraction() : base(null) { }

            public override bool Extract(List<IMember> members)
            {
                if (members == null) 
                    return false;

                var lfoes = (from p in members.OfType<VSingle>() select p.LFO).Where(lfo => lfo != null).ToArray();
                if (lfoes.Length == 0) 
                    return false;

                // All Lfo-driven members share this first Lfo's settings, even when their own Lfos
                // differ.
                var lfo = lfoes.FirstOrDefault();

                // The owner comes from members[0], which does not have to be one of the VSingle
                // members.
                var baseComponent = members[0].Owner;
                if (baseComponent == null) 
                    return false;

                // The update bracket is closed in finally, so the site's update is ended even if
                // adding or binding throws.
                baseComponent.Site.BeginUpdate();
                try
                {
                    var mover = new Basics.Mover(baseComponent.Site, members[0].Name ?? global::SR.Extraction_Mover);

                    if (lfo != null)
                    {
                        // Maps the Lfo shape to a Mover function plus Swing: for example, Triangle
                        // becomes Linear with Swing, and HalfSine becomes Sine without Swing.
                        // ConstMin and ConstMax leave the Mover's function and swing as created.
                        switch (lfo.Type)
                        {
                            case LfoType.Linear:
                                mover.Function = Basics.Mover.MoveFunction.Linear;
                                mover.Swing = false;
                                break;
                            case LfoType.Triangle:
                                mover.Function = Basics.Mover.MoveFunction.Linear;
                                mover.Swing = true;
                                break;
                            case LfoType.Sine:
                                mover.Function = Basics.Mover.MoveFunction.Sine;
                                mover.Swing = true;
                                break;
                            case LfoType.HalfSine:
                                mover.Function = Basics.Mover.MoveFunction.Sine;
                                mover.Swing = false;
                                break;
                            case LfoType.Cosine:
                                mover.Function = Basics.Mover.MoveFunction.Cosine;
                                mover.Swing = true;
                                break;
                            case LfoType.HalfCosine:
                                mover.Function = Basics.Mover.MoveFunction.Cosine;
                                mover.Swing = false;
                                break;
                            case LfoType.Sqare:
                                mover.Function = Basics.Mover.MoveFunction.Alternate;
                                mover.Swing = true;
                                break;
                            case LfoType.Noise:
                                mover.Function = Basics.Mover.MoveFunction.Random;
                                mover.Swing = true;
                                break;
                            case LfoType.Infinite:
                                mover.Function = Basics.Mover.MoveFunction.Infinite;
                                mover.Swing = false;
                                break;
                            case LfoType.ConstMin:
                                break;
                            case LfoType.ConstMax:
                                break;
                        }
                        // Range, duration and offset are copied for every Lfo type, the constant
                        // ones included.
                        mover.Min = lfo.Min;
                        mover.Max = lfo.Max;
                        mover.Duration = lfo.Duration;
                        mover.Offset = lfo.Offset;
                    }
                    baseComponent.Parent.Components.Add(mover);

                    // Resolves to null when the Mover has no "Value" entry or it is not a
                    // VPropertyDescriptor.
                    var val = (mover.Properties["Value"] as VPropertyDescriptor)?.VProperty;

                    // ToArray takes a snapshot because members is modified inside the loop.
                    foreach (var prop in members.OfType<VSingle>().Where(p => p.lfo != null && !p.IsBound).ToArray())
                    {
                        prop.BindTo(val);
                        members.Remove(prop);
                    }
                }
                finally
                {
                    baseComponent.Site.EndUpdate();
                }

                // Reports success once the Mover is added, even if no property ended up bound.
                return true;
            }
        }

        protected override string ExpressionsString => this.lfo?.ToString();

        #region init

        public VSingle(Zalrafen.Kernel.CModel.BGroup bGroup, VComponent owner, float initialValue = 0f)
            : base(bGroup, owner)
        {
            this._value = initialValue; 
        }

        #endregion

        #region IMemberable

        protected override void SerializeValue(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            if (this.lfo != null)
            {
                serializer.Write(LFO_MAGIC);
                this.lfo.Serialize(serializer);
            }
            else
                serializer.Write(_value);
        }

        /// <summary>
        /// Reads four bytes as an Int32. Unless they equal the marker, the bits are reinterpreted
        /// as a float without numeric conversion, so 0x3F800000 becomes 1.0f. With the marker, the
        /// Lfo is deserialized and acquired, and the value is reset to 0.
        /// </summary>
        protected override unsafe void DeserializeValue(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context, byte version)
        {
            int i = deserializer.ReadInt32();
            if (i == LFO_MAGIC)
            {
                Lfo.Acquire(this, Lfo.Deserialize(deserializer));
                this._value = 0;
            }
            else 
                this._value = *(float*)&i;
        }

        /// <summary>
        /// Detaches the Lfo before the base cleanup, so it is released through Lfo.Release.
        /// </summary>
        protected override void UnreferenceValueDueDispose()
        {
            if (this.lfo != null)
                SetLfo(null);

            base.UnreferenceValueDueDispose();
        }

        #endregion

        #region Base Overrides

        public override float Value {
            get { return base.Value; }
            // Assigning a value ends Lfo control first and refreshes the owner's editors, then
            // stores through the base setter.
            set {
                if (this.lfo != null)
                {
                    this.SetLfo(null);
                    Zalrafen.Kernel.Global.GLOBALBRIDGE?.RefreshEditors(this.Owner, false);
                }
                base.Value = value; 
            }
        }

        /// <summary>
        /// Differs from the Value setter by also recalculating source types on a VModule site after
        /// dropping the Lfo.
        /// </summary>
        public override bool SetValue(float value)
        {
            if (this.lfo != null)
            {
                this.SetLfo(null);

                (this.Owner?.Site as Sys.VModule)?.CalcSourceTypes();
                Zalrafen.Kernel.Global.GLOBALBRIDGE?.RefreshEditors(this.Owner, false);
            }

            return base.SetValue(value);
        }

        protected override VPropertyBinding SetBinding(VPropertyBinding b, bool checkOnly)
        {
            // The Lfo is dropped only when a non-null binding is actually applied; a check-only
            // call or clearing the binding keeps it.
            if (b != null && !checkOnly && this.lfo != null)
            {
                this.SetLfo(null);
                Zalrafen.Kernel.Global.GLOBALBRIDGE?.RefreshEditors(this.Owner, false);
            }

            return base.SetBinding(b, checkOnly);
        }

        #endregion

        #region Special

        public Lfo LFO => lfo;

        /// <summary>
        /// Assigning the same instance does nothing. Otherwise the old Lfo, possibly null, is
        /// released before the new one is stored.
        /// </summary>
        internal void SetLfo(Lfo lfo)
        {
            if ((this.lfo != lfo))
            {
                Lfo.Release(this, this.lfo);
                this.lfo = lfo; 
            }
        }

        internal bool IsDynamic => this.IsBound || this.lfo != null;

        /// <summary>
        /// Used for Lfo-driven updates, so it does not detach the Lfo the way SetValue does. It
        /// refuses while a binding exists and returns true only when EqualityFunc sees a change;
        /// the change then invalidates the property and is pushed to an exposure descriptor.
        /// </summary>
        internal bool SetValueByLfo(float value)
        {
            if (binding != null) return false;

            if (!EqualityFunc(this._value, value))
            {
                this._value = value;
                Invalidate();

                if (this.PropertyDescriptor is VExposurePropertyDescriptor desc)
                    desc.SetValue(this, value);

                return true;
            }
            return false;
        }

        #endregion
    }
}
