/*
 * Defines text effect nodes that read a text resource through a Source link and publish a derived
 * text resource through a Result link. For the plain effects, TextEffectBase.GenerateResource runs
 * a fixed sequence. It checks the source, takes a snapshot from GetParameterSet, and finds or
 * creates a result resource whose text has the node as Parent. It then lets cleanSB fill that
 * result's characters, copies the source transformation, and calls GenerateResource2, where
 * subclasses move the characters. The two progress-based abstract bases add animation settings and
 * their own GenerateResource, which can point the result straight at the source while Active is
 * false. TextEffectNull leaves the result empty, and TextEffectPlane turns every character by one
 * matrix built from the first character and two rotation vectors.
 */
namespace Zalrafen.Text
{
    using System.Runtime.Serialization;
    using Microsoft.DirectX;
    using System.ComponentModel;

    using System;
    using Zalrafen.Fonts;

    using Zalrafen.Kernel.Sys;
    using Zalrafen.Kernel.Asset;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.Math;
    using Zalrafen.Kernel.Vectors;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Animation;
    using Zalrafen.Kernel.IO;
    using System.Drawing;
    using Zalrafen.Conv;

    #region TextEffectNull
    /// <summary>
    /// Effect node whose result holds no characters. Its cleanSB empties the result text, and
    /// GenerateResource2 is left at the base no-op. The base GenerateResource therefore only copies
    /// the source transformation onto the empty result.
    /// </summary>
    [VToolBoxItem("Effect Control", "EffectControl", "Icons.TextFX_EffectControl.png", "Zalrafen.Nodes.Design", BaseItem = typeof(TextEffectNull), ParentItem = typeof(TextEffectNull))]
    [ClassIcon("Icons.TextFX_EffectControl.png", "Zalrafen.Nodes.Design")]
    [Category("Text")]
    public class TextEffectNull : TextEffectBase
    {


        #region Construktor
        /// <summary>
        /// Only passes through to the base constructor, which creates the Source and Result links;
        /// this class adds no settings of its own.
        /// </summary>
        public TextEffectNull(VSite site, string name)
            : base(site, name)
        {
        }
        #endregion

        #region Properties





        #endregion
        #region Variablen
        #endregion
        #region Init



        /// <summary>
        /// Returns no snapshot. The null reaches cleanSB as ps, and this class's cleanSB never
        /// reads that argument.
        /// </summary>
        protected override ValueType GetParameterSet()
        {
            return  null;
        }

        #endregion

        #region Ausführung - basierend auf Differal-FX
        /// <summary>
        /// Empties the destination, which the base then keeps as the result text. Returning the
        /// source in the second slot lets the base copy the source transformation onto the empty
        /// result. A null source returns null, so the base skips both the transformation copy and
        /// GenerateResource2.
        /// </summary>
        protected override object[] cleanSB(VResourceManager manager, VText srcText, VText dstText, System.ValueType ps)
        {
            if (dstText != null)
            {
                dstText.Clear();
            }
            if (srcText != null)
            {
                return new object[] { dstText, new VText[] { srcText } };
            }
            else return null;
        }
        private struct PS
        {
            public PS(  VResText SourceText                              )
            {
                this.SourceText = SourceText;
            }

            // Text
            public VResText SourceText;
        }
        #endregion
    }
    #endregion
    #region TextEffectBase

    /// <summary>
    /// Base of every text effect node here. It owns the Source and Result links. It implements
    /// IVColorGeometry with members that carry no color data: Color is null, and DoColorTransform
    /// yields no characters.
    /// </summary>
    [ClassStyle(ClassStyleAttribute.Types.None)]
    public abstract class TextEffectBase : VNode, IVColorGeometry
    {
        /// <summary>
        /// Adds a defaultconstructor for easy XmlExport/Import Support
        /// </summary>
        public TextEffectBase()
            : this(null, "TextEffectBase")
        {
        }
        /// <summary>
        /// Both links are created in Groups1. Source accepts a VResText, and Result carries the
        /// LoopProof and DisableLiveUpdate flags. Subclass constructors run after this one, so the
        /// links exist before their own values are created.
        /// </summary>
        public TextEffectBase(VSite site, string name)
            : base(site, name)
        {
            this._TextSource = new VNodeLink(BGroup.Groups1, this, typeof(VResText), "Source");
            this._TextDest = new VNodeLink(BGroup.Groups1, this, typeof(VResText), "Result", VLinkFlags.LoopProof | VLinkFlags.DisableLiveUpdate);
        }

        #region Serialisierung
        /// <summary>
        /// Writes base data, a version byte of 1, then the source link only; the Result link is not
        /// part of the stream. Deserialize must read back in exactly this order. Any field added
        /// here needs the matching read there.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(this._TextSource);
        }
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // The version read here pairs with the byte written in Serialize; both sides change
            // together.
            deserializer.ReadVersion(1);
            this._TextSource = (VNodeLink)deserializer.ReadObject();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Always reports null, and assigned values are discarded, so no color state lives on this
        /// node.
        /// </summary>
        public VColor Color
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        /// <summary>
        /// Die interne Root eines Boards
        /// </summary>
        [Browsable(false)]
        public override Zalrafen.Kernel.IO.VSerializedResource SerializedRoot
        {
            // No serialized root resource is exposed by text effect nodes.
            get
            {
                return null;
            }
        }

        #endregion

        #region Variablen
        /// <summary>
        /// Input link. Every GenerateResource in this document casts its value to VResText.
        /// </summary>
        protected VNodeLink _TextSource;
        /// <summary>
        /// Output link. The base GenerateResource sets it to null when the source cannot render,
        /// and otherwise to a VResText whose text has this node as Parent. In the progress bases it
        /// can also point at the source resource itself.
        /// </summary>
        protected VNodeLink _TextDest;
        #endregion

        #region Init
        #endregion

        #region Ausführung
        /// <summary>
        /// Registers this node with the manager's color-transform handling, passing false as the
        /// second argument.
        /// </summary>
        public void RegisterForColorOps(VResourceManager manager)
        {
            manager.RegisterForColorTransform(this, false);
        }
        /// <summary>
        /// Reports success while producing no characters: chrs is null on return, so a caller
        /// receives nothing to recolor.
        /// </summary>
        public bool DoColorTransform(System.Collections.Generic.List<VColorOp> ops, out Fonts.VChar[] chrs)
        {
            chrs = null;
            return true;
        }
        /// <summary>
        /// Rebuilds the result in a fixed order: validate the source, take the snapshot, make sure
        /// the Result link points at a resource owned by this node, let cleanSB fill it, then call
        /// GenerateResource2. The snapshot is taken first because cleanSB and GenerateResource2
        /// both receive the same value.
        /// </summary>
        protected override void GenerateResource(VResourceManager manager)
        {
            // A missing link value and a source that cannot render are handled alike. The Result
            // link is cleared, so it no longer points at the previous result.
            if (this._TextSource.Value == null || !((VResText)this._TextSource.Value).CanRender)
            {
                // TextSource enthält keinen darstellbaren Text.
                this._TextDest.Value = null;
                return;
            }

            // Taken once per call, so cleanSB and GenerateResource2 see the same settings even if
            // properties change meanwhile.
            ValueType vt = this.GetParameterSet();


            VText[] texts = new VText[] { ((VResText)this._TextSource.Value).Text };
            VResText resText = (VResText)this._TextDest.Value;
            // The current result is kept only if its text is owned by this node. Otherwise, for
            // example when the link points at a foreign resource, the manager's VResText resources
            // are searched, and a new one is created only when none is owned by this node.
            if ((resText == null) ||
            (resText.Text.Parent != this))
            {
                resText = null;
                // Linear scan over the VResText resources the manager returns; the first one whose
                // text has this node as Parent is taken.
                foreach (VResource res in manager.FindByClass(typeof(VResText)))
                {
                    VResText txtRes = res as VResText;
                    if (txtRes.Text.Parent == this)
                    {
                        resText = txtRes;
                        break;
                    }
                }
                if (resText == null)
                {
                    // Creation runs under the manager's SyncRoot lock, so it cannot overlap with
                    // other code holding the same lock.
                    lock (manager.SyncRoot)
                    {
                        resText = new VResText(new VText(this), 0);
                    }
                }

                // Writing the link publishes the found or created resource as this node's result.
                this._TextDest.Value = resText;
            }

            // cleanSB may replace both texts. Element 0 becomes the result text, and element 1 is
            // the array whose first entry GenerateResource2 reads as its source. A null return
            // sets texts to null, so the final step is skipped.
            object[] cleaned = this.cleanSB(manager, texts[0], resText.Text, vt);
            if (cleaned != null)
            {
                resText.Text = (VText)cleaned[0];
                texts = (VText[])cleaned[1];
            }
            else texts = null;

            // The source transformation is copied before GenerateResource2 runs, so an override
            // can still replace it; TextEffectPlane resets it to identity.
            if ((texts != null) && (texts[0] != null))
            {
                resText.Text.Transformation = texts[0].Transformation;
                this.GenerateResource2(manager, texts[0], resText.Text, vt);
            }
        }
        /// <summary>
        /// Unless overridden, the result takes the source's characters, which GenerateResource2
        /// then places; null means no source characters.
        /// </summary>
        protected virtual object[] cleanSB(VResourceManager manager, VText srcText, VText dstText, System.ValueType ps)
        {
            if (srcText == null)
                return null;
            // Sets the result count to the source count before copying by index. For example, a
            // 5-character source over a 12-character result sets the count to 5, then copies
            // entries 0 to 4.
            dstText.VCharCount = srcText.VCharCount;
            for (int i = 0; i < srcText.VCharCount; i++)
                dstText[i] = srcText[i];
            // Returns the same result text and a one-element array holding the source, which is
            // the shape GenerateResource unpacks.
            return new object[] { dstText, new VText[] { srcText } };
        }
        /// <summary>
        /// Each concrete effect returns a value snapshot of its settings. The same object goes to
        /// cleanSB and to GenerateResource2, which cast it back to the subclass's own struct.
        /// </summary>
        protected abstract ValueType GetParameterSet();
        /// <summary>
        /// Placement hook that runs only when cleanSB returned a non-null source. The default
        /// leaves the copied characters as they are.
        /// </summary>
        protected virtual void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, ValueType ps)
        {
        }
        #endregion
    }
    #endregion

    #region TextEffectDifferal-FX
    /// <summary>
    /// Abstract base for progress-driven effects. It adds nine animation settings and its own
    /// GenerateResource. When a result exists and Active is false, that GenerateResource points the
    /// result at the source resource instead of running the effect.
    /// </summary>
    [ClassStyle(ClassStyleAttribute.Types.None)]
    public abstract class TextDifferalFXBase : TextEffectBase
    {



        public TextDifferalFXBase(VSite site, string name)
            : base(site, name)
        {
        }

        #region Serialisierung
        /// <summary>
        /// Appends version 1 and the nine settings after the base data. Deserialize reads them in
        /// the same order and casts each one. A changed order makes those casts fail where types
        /// differ, and silently swaps values between same-typed settings such as the VInt32 ones.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(this._Active);
            serializer.Write(this._Progress);
            serializer.Write(this._ProgressMode);
            serializer.Write(this._Direction);
            serializer.Write(this._Range);
            serializer.Write(this._RandomSeed);
            serializer.Write(this._ProgressSimulation);
            serializer.Write(this._Speed);
            serializer.Write(this._Invert);
        }
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // Each ReadObject result is cast to the field's own value type. The enum-backed
            // settings arrive as VInt32 and become enums only in the property getters.
            this._Active = (VBoolean)deserializer.ReadObject();
            this._Progress = (VSingle)deserializer.ReadObject();
            this._ProgressMode = (VInt32)deserializer.ReadObject();
            this._Direction = (VInt32)deserializer.ReadObject();
            this._Range = (VInt32)deserializer.ReadObject();
            this._RandomSeed = (VInt32)deserializer.ReadObject();
            this._ProgressSimulation = (VSingle)deserializer.ReadObject();
            this._Speed = (VSingle)deserializer.ReadObject();
            this._Invert = (VBoolean)deserializer.ReadObject();

        }
        #endregion

        #region Properties
        /// <summary>
        /// Setzt den Effekt auf Stop oder Play
        /// </summary>
        [Category("Progress")]
        [Sort(50)]
        [DefaultValue(true)]
        public bool Active
        {
            get { return this._Active.Value; }
            set { this._Active.SetValue(value); }
        }
        
        /// <summary>
        /// Setzt den Verlauf des Effekts in Prozent
        /// </summary>
        [Category("Progress")]
        [Sort(1)]
        [MinMax(0f, 100f)]
        [DefaultValue(0)]
        public float Progress
        {
            get { return this._Progress.Value; }
            set { this._Progress.SetValue(value); }
        }
        /// <summary>
        /// Setzt den Progress-Typen des Effektes (Statisch oder Dynamisch)
        /// </summary>
        [Category("Progress")] 
        [Sort(2)]
        [DefaultValue(ProgressType.static_)]
        public ProgressType ProgressMode
        {
            // Stored as an int and cast on read, so any integer written through SetValue comes
            // back as a ProgressType value even if it has no named member.
            get { return (ProgressType)this._ProgressMode.Value; }
            set { this._ProgressMode.SetValue((int)value); }
        }
        /// <summary>
        /// Setzt den Bewegungsablauf des Effektes
        /// </summary>
        [Category("Effect")]
        [Sort(2)]
        [DefaultValue(DirectionType.LeftRight)]
        public DirectionType Direction
        {
            get { return (DirectionType)this._Direction.Value; }
            set { this._Direction.SetValue((int)value); }
        }
        /// <summary>
        /// Setzt die Anzahl der Buchstaben, um die der Effekt früher einsetzen soll als der Darauffolgende
        /// </summary>
        [Category("Effect")]
        [Sort(1)]
        [MinMax(0, 100)]
        [DefaultValue(0)]
        [Description("The number of characters after which the next effect should start")]
        public int Range
        {
            get { return this._Range.Value; }
            set { this._Range.SetValue(value); }
        }
        /// <summary>
        /// Setzt eine Zahl für die Zufallserstellung der Buchstabenwerte
        /// </summary>
        [Category("Effect")]
        [Sort(0)]
        [MinMax(-1, 10000)]
        [DefaultValue(0)]
        [Description("This value defines when randomseed is used. (-1 for nothing) ")]
        public int RandomSeed
        {
            get { return this._RandomSeed.Value; }
            set { this._RandomSeed.SetValue(value); }
        }
        /// <summary>
        /// Setzt die Geschwindigkeit in Bezug auf einen Ablauf von 10 Sekunden
        /// </summary>
        [Category("Progress")]
        [Sort(5)]
        [MinMax(0.1f, 5f)]
        [DefaultValue(1)]
        public float Speed
        {
            get { return this._Speed.Value; }
            set { this._Speed.SetValue(value); }
        }
        /// <summary>
        /// Setzt den Effekt um - danach werden die Buchstaben gezeigt statt versteckt
        /// </summary>
        [Category("Effect")]
        [Sort(3)]
        [DefaultValue(false)]
        public bool Invert
        {
            get { return this._Invert.Value; }
            set { this._Invert.SetValue(value); }
        }

        [Browsable(false)]
        public float ProgressSimulation
        {
            // Hidden from the property grid, but still written and read with the other settings in
            // Serialize and Deserialize.
            get 
            {
                return this._ProgressSimulation.Value;
            }
            set
            {
                this._ProgressSimulation.SetValue(value);
            }
        }
        #endregion
        #region Variablen
        /// <summary>
        /// Backing values for the properties above; properties read them through Value and write
        /// them with SetValue.
        /// </summary>
        protected VBoolean _Active;
        protected VSingle _Progress;
        protected VInt32 _ProgressMode;
        protected VInt32 _Direction;
        protected VInt32 _Range;
        protected VInt32 _RandomSeed;
        protected VSingle _ProgressSimulation;
        protected VSingle _Speed;
        protected VBoolean _Invert;
        #endregion
        #region Init
        #endregion
        #region Ausführung
        protected override void GenerateResource(VResourceManager manager)
        {
            // vt is the subclass's snapshot and is what cleanSB and GenerateResource2 receive
            // later. The ps built here is only used for its Active flag.
            ValueType vt = this.GetParameterSet();
            VResText resText = (VResText)this._TextSource.Value;
            // A snapshot that is not this class's PS is rebuilt from the properties; the
            // source link must also be set, since it is cast and read without a null check.
            PS ps = (vt is PS) ? (PS)vt : new PS(this.Active, resText, this.Progress, this.ProgressMode, this.Direction, this.Range, this.RandomSeed, this.ProgressSimulation, this.Speed, this.Invert);
            // HasValue decides which checks run. With a result present, CanRender is tested only
            // on the inactive path; without one, a source that cannot render ends the call before
            // any result is created.
            if (this._TextDest.HasValue)
            {
                if (!ps.Active)
                {
                    // Inactive pass-through: the Result link gets the source resource itself, so
                    // the unmodified text is published. If the source cannot render, the link
                    // keeps its previous value.
                    if (((VResText)this._TextSource.Value).CanRender)
                    {
                        this._TextDest.Value = this._TextSource.Value;
                    }
                    // TextSource enthält keinen darstellbaren Text.
                    return;
                }
            }
            else
            {
                if (!((VResText)this._TextSource.Value).CanRender)
                {
                    // TextSource enthält keinen darstellbaren Text.
                    return;
                }
            }

            VText[] texts = new VText[] { ((VResText)this._TextSource.Value).Text };


            // resText, which held the source until now, is reused for the result resource.
            resText = (VResText)this._TextDest.Value;




            // Same ownership rule as TextEffectBase.GenerateResource: keep, find or create a
            // VResText whose text has this node as Parent.
            if ((resText == null) ||
            (resText.Text.Parent != this))
            {
                resText = null;
                foreach (VResource res in manager.FindByClass(typeof(VResText)))
                {
                    VResText txtRes = res as VResText;
                    if (txtRes.Text.Parent == this)
                    {
                        resText = txtRes;
                        break;
                    }
                }
                if (resText == null)
                {
                    lock (manager.SyncRoot)
                    {
                        resText = new VResText(new VText(this), 0);
                    }
                }
                this._TextDest.Value = resText;
            }

            // Passes vt rather than ps, so an override of cleanSB receives the subclass's own
            // snapshot type.
            object[] cleaned = this.cleanSB(manager, texts[0], resText.Text, vt);
            if (cleaned != null)
            {
                resText.Text = (VText)cleaned[0];
                texts = (VText[])cleaned[1];
            }
            else texts = null;

            // ------ Damit der scharfe Text erzeugt wird, um Fading zu verhindern
            VChar[] chars = resText.Text.VChars;
            // Runs only while the source text carries a Tag. The Tag is cleared first, so the next
            // call skips this block unless a Tag has been set again.
            if (this._TextSource.Value != null)
            {
                if (((VResText)this._TextSource.Value).Text.Tag != null)
                {
                    ((VResText)this._TextSource.Value).Text.Tag = null;
                    // The source is resized to the result's count. For example, an 8-character
                    // source with a 6-character result becomes 6 long, and every remaining
                    // character then gets the settings below.
                    if (((VResText)this._TextSource.Value).Text.VCharCount != chars.Length)
                    {
                        ((VResText)this._TextSource.Value).Text.VCharCount = chars.Length;
                    }
                    chars = ((VResText)this._TextSource.Value).Text.VChars;
                    System.Drawing.Color c = System.Drawing.Color.White;
                    for (int i = 0; i < chars.Length; i++)
                    {
                        // Full alpha and a Set color binding are written into each source
                        // character, and ForceRebuild is then called on the source resource.
                        chars[i].Alpha = 1.0f;
                        chars[i].Complex.BindColor = VChar.ColorBinding.Set;

                    }

                    ((VResText)this._TextSource.Value).ForceRebuild();
                    chars = ((VResText)this._TextSource.Value).Text.VChars;
                }
            }
            // -------------
            if ((texts != null) && (texts[0] != null))
            {
                resText.Text.Transformation = texts[0].Transformation;
                // GenerateResource2 also receives vt, which a subclass casts back to its own
                // struct.
                this.GenerateResource2(manager, texts[0], resText.Text, vt);
            }
            return;
        }
        /// <summary>
        /// Declared virtual without override, so it hides TextEffectBase.cleanSB. This class's
        /// GenerateResource calls this slot, which forwards to the base copy unless a subclass
        /// overrides it.
        /// </summary>
        protected virtual object[] cleanSB(VResourceManager manager, VText srcText, VText dstText, System.ValueType ps)
        {
            return base.cleanSB(manager, srcText, dstText, ps);
        }
        protected virtual void cleanVSVGText(VText text)
        {
        }
        /// <summary>
        /// Re-declares GetParameterSet as abstract, so every concrete subclass must supply its own
        /// snapshot.
        /// </summary>
        protected abstract override ValueType GetParameterSet();
        /// <summary>
        /// Also hides the base hook. A subclass overriding GenerateResource2 overrides this
        /// declaration, which is the one this class's GenerateResource calls.
        /// </summary>
        protected virtual void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, ValueType ps)
        {
        }
        /// <summary>
        /// Fallback snapshot built from the properties when vt is not of this type. As a private
        /// nested struct it never matches a subclass's own PS type.
        /// </summary>
        private struct PS
        {
            public VResText SourceText;
            public uint SourceTextGeneration;

            public bool Active;
            public float Progress;
            public ProgressType ProgressMode;
            public DirectionType Direction;
            public int Range;
            public int RandomSeed;
            public float ProgressSimulation;
            public float Speed;
            public bool Invert;

            public PS(bool Active, VResText SourceText, float Progress, ProgressType ProgressMode, DirectionType Direction, int Range, int RandomSeed, float ProgressSimulation, float Speed, bool Invert)
            {
                this.Active = Active;
                this.SourceText = SourceText;
                // Records the source's Generation at snapshot time, with 0 standing for no source.
                this.SourceTextGeneration = (uint)((SourceText == null) ? 0 : SourceText.Generation);
                this.Progress = Progress;
                this.ProgressMode = ProgressMode;
                this.Direction = Direction;
                this.Range = Range;
                this.RandomSeed = RandomSeed;
                this.ProgressSimulation = ProgressSimulation;
                this.Speed = Speed;
                this.Invert = Invert;
            }
        }

        private struct CSS
        {
            public VResText SourceText;
            public System.Collections.Generic.List<VResource> Result;

            public CSS(VResText SourceText, System.Collections.Generic.List<VResource> Result)
            {
                this.SourceText = SourceText;
                this.Result = Result;
            }
        }
        #endregion
    }
    #endregion

    #region <TextEffectDissolve-FX>
    /// <summary>
    /// Has the same nine settings, stream layout and GenerateResource flow as TextDifferalFXBase,
    /// with its own private PS and CSS types; TextEffectSpark derives from this class.
    /// </summary>
    [ClassStyle(ClassStyleAttribute.Types.None)]
    [System.ObsoleteAttribute("Use TextEffectDissolveFX instead")]
    public abstract class TextDissolveFXBase : TextEffectBase
    {
        public TextDissolveFXBase(VSite site, string name)
            : base(site, name)
        {
        }

        #region Serialisierung
        /// <summary>
        /// Writes version 1, then the settings in declaration order. TextEffectSpark appends its
        /// own block after this one, so this layout must stay fixed for that block to be read from
        /// the right position.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(this._Active);
            serializer.Write(this._Progress);
            serializer.Write(this._ProgressMode);
            serializer.Write(this._Direction);
            serializer.Write(this._Range);
            serializer.Write(this._RandomSeed);
            serializer.Write(this._ProgressSimulation);
            serializer.Write(this._Speed);
            serializer.Write(this._Invert);
        }
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // The read order mirrors Serialize field by field; a setting moved in one list must
            // move in the other.
            this._Active = (VBoolean)deserializer.ReadObject();
            this._Progress = (VSingle)deserializer.ReadObject();
            this._ProgressMode = (VInt32)deserializer.ReadObject();
            this._Direction = (VInt32)deserializer.ReadObject();
            this._Range = (VInt32)deserializer.ReadObject();
            this._RandomSeed = (VInt32)deserializer.ReadObject();
            this._ProgressSimulation = (VSingle)deserializer.ReadObject();
            this._Speed = (VSingle)deserializer.ReadObject();
            this._Invert = (VBoolean)deserializer.ReadObject();

        }
        #endregion

        #region Properties
        /// <summary>
        /// Setzt den Effekt auf Stop oder Play
        /// </summary>
        [Category("Progress")]
        [Sort(50)]
        [DefaultValue(true)]
        public bool Active
        {
            get { return this._Active.Value; }
            set { this._Active.SetValue(value); }
        }
        
        /// <summary>
        /// Setzt den Verlauf des Effekts in Prozent
        /// </summary>
        [Category("Progress")]
        [Sort(1)]
        [MinMax(0f, 100f)]
        [DefaultValue(0)]
        public float Progress
        {
            get { return this._Progress.Value; }
            set { this._Progress.SetValue(value); }
        }
        /// <summary>
        /// Setzt den Progress-Typen des Effektes (Statisch oder Dynamisch)
        /// </summary>
        [Category("Progress")]
        [Sort(2)]
        [DefaultValue(ProgressType.static_)]
        public ProgressType ProgressMode
        {
            get { return (ProgressType)this._ProgressMode.Value; }
            set { this._ProgressMode.SetValue((int)value); }
        }
        /// <summary>
        /// Setzt den Bewegungsablauf des Effektes
        /// </summary>
        [Category("Effect")]
        [Sort(2)]
        [DefaultValue(DirectionType.LeftRight)]
        public DirectionType Direction
        {
            get { return (DirectionType)this._Direction.Value; }
            set { this._Direction.SetValue((int)value); }
        }
        /// <summary>
        /// Setzt die Anzahl der Buchstaben, um die der Effekt früher einsetzen soll als der Darauffolgende
        /// </summary>
        [Category("Effect")]
        [Sort(1)]
        [MinMax(0, 100)]
        [DefaultValue(0)]
        [Description("The number of characters after which the next effect should start")]
        public int Range
        {
            get { return this._Range.Value; }
            set { this._Range.SetValue(value); }
        }
        /// <summary>
        /// Setzt eine Zahl für die Zufallserstellung der Buchstabenwerte
        /// </summary>
        [Category("Effect")]
        [Sort(0)]
        [MinMax(-1, 10000)]
        [DefaultValue(0)]
        [Description("This value defines when randomseed is used. (-1 for nothing) ")]
        public int RandomSeed
        {
            get { return this._RandomSeed.Value; }
            set { this._RandomSeed.SetValue(value); }
        }
        /// <summary>
        /// Setzt die Geschwindigkeit in Bezug auf einen Ablauf von 10 Sekunden
        /// </summary>
        [Category("Progress")]
        [Sort(5)]
        [MinMax(0.1f, 5f)]
        [DefaultValue(1)]
        public float Speed
        {
            get { return this._Speed.Value; }
            set { this._Speed.SetValue(value); }
        }
        /// <summary>
        /// Setzt den Effekt um - danach werden die Buchstaben gezeigt statt versteckt
        /// </summary>
        [Category("Effect")]
        [Sort(3)]
        [DefaultValue(false)]
        public bool Invert
        {
            get { return this._Invert.Value; }
            set { this._Invert.SetValue(value); }
        }

        /// <summary>
        /// Not shown in the property grid. TextEffectSpark's snapshot does not include this value.
        /// </summary>
        [Browsable(false)]
        public float ProgressSimulation
        {
            get { return this._ProgressSimulation.Value; }
            set { this._ProgressSimulation.SetValue(value); }
        }
        #endregion
        #region Variablen
        protected VBoolean _Active;
        protected VSingle _Progress;
        protected VInt32 _ProgressMode;
        protected VInt32 _Direction;
        protected VInt32 _Range;
        protected VInt32 _RandomSeed;
        protected VSingle _ProgressSimulation;
        protected VSingle _Speed;
        protected VBoolean _Invert;
        #endregion
        #region Init
        #endregion
        #region Ausführung
        /// <summary>
        /// For a TextEffectSpark, vt is Spark's private PS, which is a different type from this
        /// class's PS. The ps below is therefore rebuilt from the properties on every call, and
        /// only its Active flag is read.
        /// </summary>
        protected override void GenerateResource(VResourceManager manager)
        {
            ValueType vt = this.GetParameterSet();
            VResText resText = (VResText)this._TextSource.Value;
            // A snapshot that is not this class's own PS is replaced by one built from this
            // class's properties.
            PS ps = (vt is PS) ? (PS)vt : new PS(this.Active, resText, this.Progress, this.ProgressMode, this.Direction, this.Range, this.RandomSeed, this.ProgressSimulation, this.Speed, this.Invert);
            // An existing result plus Active false: downstream nodes get the source resource
            // directly, as long as it can render. Otherwise the link value stays as it was.
            if (this._TextDest.HasValue)
            {
                if (!ps.Active)
                {
                    if (((VResText)this._TextSource.Value).CanRender)
                    {
                        this._TextDest.Value = this._TextSource.Value;
                    }
                    // TextSource enthält keinen darstellbaren Text.
                    return;
                }
            }
            else
            {
                // Without a result yet, a source that cannot render ends the call before a result
                // resource is created.
                if (!((VResText)this._TextSource.Value).CanRender)
                {
                    // TextSource enthält keinen darstellbaren Text.
                    return;
                }
            }

            VText[] texts = new VText[] { ((VResText)this._TextSource.Value).Text };


            resText = (VResText)this._TextDest.Value;




            // Ownership check: only a VResText whose text has this node as Parent is accepted as
            // this node's result.
            if ((resText == null) ||
            (resText.Text.Parent != this))
            {
                resText = null;
                foreach (VResource res in manager.FindByClass(typeof(VResText)))
                {
                    VResText txtRes = res as VResText;
                    if (txtRes.Text.Parent == this)
                    {
                        resText = txtRes;
                        break;
                    }
                }
                if (resText == null)
                {
                    // Creation runs under the manager's SyncRoot lock, in step with other code
                    // holding it.
                    lock (manager.SyncRoot)
                    {
                        resText = new VResText(new VText(this), 0);
                    }
                }
                this._TextDest.Value = resText;
            }

            // Binds to the cleanSB slot declared in this class, not the one in TextEffectBase.
            object[] cleaned = this.cleanSB(manager, texts[0], resText.Text, vt);
            if (cleaned != null)
            {
                resText.Text = (VText)cleaned[0];
                texts = (VText[])cleaned[1];
            }
            else texts = null;

            // ------ Damit der scharfe Text erzeugt wird, um Fading zu verhindern
            VChar[] chars = resText.Text.VChars;
            if (this._TextSource.Value != null)
            {
                // For example, a tagged 4-character source with a 4-character result keeps its
                // length, each character's Alpha becomes 1.0, and ForceRebuild runs. With a
                // 6-character result the source count is first set to 6.
                if (((VResText)this._TextSource.Value).Text.Tag != null)
                {
                    ((VResText)this._TextSource.Value).Text.Tag = null;
                    if (((VResText)this._TextSource.Value).Text.VCharCount != chars.Length)
                    {
                        ((VResText)this._TextSource.Value).Text.VCharCount = chars.Length;
                    }
                    chars = ((VResText)this._TextSource.Value).Text.VChars;
                    System.Drawing.Color c = System.Drawing.Color.White;
                    for (int i = 0; i < chars.Length; i++)
                    {
                        chars[i].Alpha = 1.0f;
                        chars[i].Complex.BindColor = VChar.ColorBinding.Set;

                    }

                    ((VResText)this._TextSource.Value).ForceRebuild();
                    chars = ((VResText)this._TextSource.Value).Text.VChars;
                }
            }
            // -------------
            if ((texts != null) && (texts[0] != null))
            {
                // The result takes the source transformation before the hidden GenerateResource2
                // slot below runs.
                resText.Text.Transformation = texts[0].Transformation;
                this.GenerateResource2(manager, texts[0], resText.Text, vt);
            }
            return;
        }
        /// <summary>
        /// Hides TextEffectBase.cleanSB and forwards to it; overrides in subclasses attach here.
        /// </summary>
        protected virtual object[] cleanSB(VResourceManager manager, VText srcText, VText dstText, System.ValueType ps)
        {
            return base.cleanSB(manager, srcText, dstText, ps);
        }
        protected virtual void cleanVSVGText(VText text)
        {
        }
        protected abstract override ValueType GetParameterSet();
        /// <summary>
        /// Placement hook that this class's GenerateResource calls; a subclass override of
        /// GenerateResource2 lands on this slot.
        /// </summary>
        protected virtual void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, ValueType ps)
        {
        }
        /// <summary>
        /// Snapshot type private to this class. The type test in GenerateResource matches only
        /// values built from this exact struct.
        /// </summary>
        private struct PS
        {
            public VResText SourceText;
            public uint SourceTextGeneration;

            public bool Active;
            public float Progress;
            public ProgressType ProgressMode;
            public DirectionType Direction;
            public int Range;
            public int RandomSeed;
            public float ProgressSimulation;
            public float Speed;
            public bool Invert;

            public PS(bool Active, VResText SourceText, float Progress, ProgressType ProgressMode, DirectionType Direction, int Range, int RandomSeed, float ProgressSimulation, float Speed, bool Invert)
            {
                this.Active = Active;
                this.SourceText = SourceText;
                this.SourceTextGeneration = (uint)((SourceText == null) ? 0 : SourceText.Generation);
                this.Progress = Progress;
                this.ProgressMode = ProgressMode;
                this.Direction = Direction;
                this.Range = Range;
                this.RandomSeed = RandomSeed;
                this.ProgressSimulation = ProgressSimulation;
                this.Speed = Speed;
                this.Invert = Invert;
            }
        }

        private struct CSS
        {
            public VResText SourceText;
            public System.Collections.Generic.List<VResource> Result;

            public CSS(VResText SourceText, System.Collections.Generic.List<VResource> Result)
            {
                this.SourceText = SourceText;
                this.Result = Result;
            }
        }
        #endregion
    }
    #endregion

    #region TextEffectPlane
    /// <summary>
    /// Effect that rotates every result character by one shared matrix. The matrix is built from
    /// the first source character's size and transformation plus the Rotation and RotationXY_Z
    /// settings.
    /// </summary>
    [VToolBoxItem("Plane Effect", "Plane", "Icons.TextFxPlane.png", "Zalrafen.Nodes.Design", BaseItem = typeof(TextEffectBase), ParentItem = typeof(TextEffectBase))]
    [ClassIcon("Icons.TextFxPlane.png","Zalrafen.Nodes.Design")]
    [Category("Text")]
    public class TextEffectPlane : TextEffectBase
    {
        #region Construktor
        public TextEffectPlane(VSite site, string name)
            : base(site, name)
        {
            // Both rotation vectors start at (0,0,0), with -180 and 180 passed to the property
            // alongside the start value.
            this._Rotation = new VVectorProp3D(BGroup.Groups1, this, new Zalrafen.Kernel.Vectors.VVector3(0, 0, 0), -180, 180);
            this._RotationXY_Z = new VVectorProp3D(BGroup.Groups1, this, new Zalrafen.Kernel.Vectors.VVector3(0, 0, 0), -180, 180);
            
        }
        #endregion
        #region Serialisierung
        /// <summary>
        /// Writes version 1, then Rotation and RotationXY_Z after the base's source link;
        /// Deserialize reads them in that order.
        /// </summary>
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion((byte)1);
            serializer.Write(this._Rotation);
            serializer.Write(this._RotationXY_Z);
        }
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            this._Rotation = (VVectorProp3D)deserializer.ReadObject();
            this._RotationXY_Z = (VVectorProp3D)deserializer.ReadObject();
        }
        #endregion
        #region Properties
        [Category("Plane")]
        [Description("Vector3: Rotation of the internal plane")]
        [DefaultValue(typeof(VVector3), "0;0;0")]
        public VVector3 Rotation
        {
            get { return this._Rotation.Value; }
            set { this._Rotation.SetValue(value); }
        }
        [Category("Plane")]
        [Description("Vector3: Rotation offset of the internal plane")]
        [DefaultValue(typeof(VVector3), "0;0;0")]
        public VVector3 RotationXY_Z
        {
            get { return this._RotationXY_Z.Value; }
            set { this._RotationXY_Z.SetValue(value); }
        }
        #endregion
        #region Variablen
        protected VVectorProp3D _Rotation;
        protected VVectorProp3D _RotationXY_Z;
        #endregion
        #region Init
        /// <summary>
        /// Snapshot of the source resource and both rotation vectors, fixed before cleanSB so
        /// GenerateResource2 works on this call's values.
        /// </summary>
        protected override ValueType GetParameterSet()
        {
            return new PS((VResText)this._TextSource.Value, this._Rotation.Value, this._RotationXY_Z.Value);
        }
        #endregion
        #region Ausführung - basierend auf Circle - FX
        /// <summary>
        /// Builds one matrix from character 0 (scale from its glyph size, its transformation, then
        /// rotations) and appends it to every result character. chrs[0] is read without a length
        /// check, so this needs at least one source character.
        /// </summary>
        protected override void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, ValueType ps_vt)
        {
            PS ps = (PS)ps_vt;

            VChar[] chrs = srcText.VChars;
            ;

            Matrix resultMatrix, dstMat;
            // For non-dynamic text, character 0's matrix is premultiplied by the inverse of a
            // translation built from its own M41..M43 and written back before it feeds
            // resultMatrix.
            if (!srcText.Dynamic)
            {
                Matrix convertMat = Matrix.Translation(chrs[0].Transformation.M41, chrs[0].Transformation.M42, chrs[0].Transformation.M43);
                dstMat = Matrix.Multiply(Matrix.Invert(convertMat), chrs[0].Transformation);
                chrs[0].Transformation = dstMat;
            }



            resultMatrix = Matrix.Identity;

            // X is scaled by glyph Height/REF and Y by glyph Width/REF, while Z stays 1. For
            // example, a glyph whose height equals VFONT_CHAR_SIZE_REF and whose width is half of
            // it gives X 1 and Y 0.5.
            resultMatrix = Matrix.Scaling((chrs[0].VChar.Size.Height / VFont.VFONT_CHAR_SIZE_REF), (chrs[0].VChar.Size.Width / VFont.VFONT_CHAR_SIZE_REF), 1);


            // Under the row-vector convention of Microsoft.DirectX, Multiply(scale, charMatrix)
            // applies the scale first and the character's transformation after it.
            resultMatrix = Matrix.Multiply(resultMatrix, chrs[0].Transformation);

            // Overwrites the transformation GenerateResource copied from the source; from here on,
            // placement lives in each character's matrix.
            dstText.Transformation = Matrix.Identity;

            // A nonzero X offset turns by Rot.X + RotXYZ.X about axes 0 and 2, and a nonzero Y
            // offset turns by Rot.Y + RotXYZ.Y about axes 1 and 2. Z turns about axis 2 when its
            // offset is nonzero, otherwise about axes 0 and 1. For example, RotXYZ (0,0,0) and Rot
            // (30,0,45) run only the last branch: two 45 degree turns, with Rot.X not applied.
            if (ps.SourceText.Text != null)
            {
                if (ps.RotXYZ.X != 0)
                {
                    RotateAround(ref resultMatrix, ps.Rot.X + ps.RotXYZ.X, 0);
                    RotateAround(ref resultMatrix, ps.Rot.X + ps.RotXYZ.X, 2);
                }
                if (ps.RotXYZ.Y != 0)
                {
                    RotateAround(ref resultMatrix, ps.Rot.Y + ps.RotXYZ.Y, 1);
                    RotateAround(ref resultMatrix, ps.Rot.Y + ps.RotXYZ.Y, 2);
                }
                if (ps.RotXYZ.Z != 0)
                {
                    RotateAround(ref resultMatrix, ps.Rot.Z + ps.RotXYZ.Z, 2);
                }
                else
                {
                    RotateAround(ref resultMatrix, ps.Rot.Z + ps.RotXYZ.Z, 0);
                    RotateAround(ref resultMatrix, ps.Rot.Z + ps.RotXYZ.Z, 1);
                }

                // The result's bounding box keeps the source's X and Y extents and has both Z
                // values set to 0.
                dstText.SetLowLeftFront(srcText.LowLeftFront.X, srcText.LowLeftFront.Y, 0);
                dstText.SetUpRightRear(srcText.UpRightRear.X, srcText.UpRightRear.Y, 0);
            }
            else
            {
                // Used when the source resource has no text. Each rotation is premultiplied, so Z
                // acts first, then Y, then X, then the rest of resultMatrix. Rot components go
                // unchanged to RotationX/Y/Z, which take radians.
                resultMatrix = Matrix.Multiply(Matrix.RotationX(ps.Rot.X), resultMatrix);
                resultMatrix = Matrix.Multiply(Matrix.RotationY(ps.Rot.Y), resultMatrix);
                resultMatrix = Matrix.Multiply(Matrix.RotationZ(ps.Rot.Z), resultMatrix);
            }

            int i;
            VChar _tabChar;
            // Each result character gets its current matrix followed by resultMatrix. The new
            // matrix is set on a clone, which then replaces the entry cleanSB copied in.
            for (i = 0; i < srcText.VCharCount; i++)
            {
                _tabChar = (VChar)dstText[i].Clone();
                _tabChar.Transformation = Matrix.Multiply(dstText[i].Transformation, resultMatrix);
                dstText[i] = _tabChar;
            }
        }
        /// <summary>
        /// Rotates mat about an axis taken from mat's own entries; axe selects the entries, 0, 1 or
        /// any other value. Degrees become radians, e.g. 90 gives about 1.5708. The rotation is
        /// premultiplied, so it acts before mat's existing transform.
        /// </summary>
        private void RotateAround(ref Matrix mat, float degrees, int axe)
        {
            Vector3 vec = new Vector3();
            switch (axe)
            {
                case 0:
                    vec = new Vector3(0, -mat.M31, mat.M21);
                    break;
                case 1:
                    vec = new Vector3(0, mat.M32, -mat.M32);
                    break;
                default:
                    vec = new Vector3(-mat.M13, mat.M12, 0);
                    break;
            }
            mat = Matrix.Multiply(Matrix.RotationAxis(vec, (float)(degrees * Math.PI / 180.0d)), mat);
        }
        /// <summary>
        /// Values fixed at GetParameterSet time: the source resource, Rot from Rotation and RotXYZ
        /// from RotationXY_Z.
        /// </summary>
        private struct PS
        {
            public VResText SourceText;
            public Vector3 Rot;
            public Vector3 RotXYZ;

            public PS(VResText SourceText, Vector3 Rot, Vector3 RotXYZ)
            {
                this.SourceText = SourceText;
                this.Rot = Rot;
                this.RotXYZ = RotXYZ;
            }
        }
        #endregion
    }
    #endregion
}
