/*
 * Holds depth-of-field settings as V-typed members and turns them into a chain of builder passes.
 * The members are created with defaults in CreateMembers, or read back in Deserialize, and are
 * exposed through attributed properties. Add3dEffects reads those properties and appends heads to
 * the IppBuilder in this order: a split scatter head, a quarter-size downsample, optional bleed
 * blurs, and then paired merge-blur heads. Serialize and Deserialize must handle members in the
 * same order, and Deserialize gates later members on the stored version. PgIblf is an abstract
 * property group that only writes and reads its own version and offers an empty Add3dEffects hook.
 */
using System;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using System.Runtime.Serialization;
using Zalrafen.Kernel;

namespace Zalrafen.Kernel.Layers {
    [MetaData]
    public class PgSimpleDof : PgDepthOfField
    {
        protected VSingle _Amount;
        protected VSingle _FocusDistance;
        protected VSingle _FocusRange;
        protected VSingle _FarRange;
        protected VSingle _NearBlur;
        protected VSingle _FarBlur;
        protected VSingle _NearBleed;
        /// <summary>
        /// Stores QualityEnum as its ordinal, so 2 means Medium by the enum's declaration order.
        /// </summary>
        protected VInt32 _Quality;
        /// <summary>
        /// Starts as true for new instances but as false when read from data older than version 3.
        /// </summary>
        protected VBoolean _Alpha;

        public override string StaticName
        {
            get { return DN; }
        }

        public override string DisplayName
        {
            get { return ""; }
        }

        public PgSimpleDof(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {}

        /// <summary>
        /// Percentage scale for both blur sizes: Add3dEffects uses Amount / 100, so 50 halves the
        /// near and far CoC and 0 removes them.
        /// </summary>
        [Sort(5)]
        [System.ComponentModel.DefaultValue(100f)]
        [MinMax(0f, 100f, 0.1f)]
        public float Amount {
            get { return _Amount.Value; }
            set { _Amount.SetValue(value); }
        }

        [Sort(10)]
        [System.ComponentModel.DefaultValue(30f)]
        [MinMax(0f, Single.MaxValue, 0.02f)]
        public float FocusDistance {
            get { return _FocusDistance.Value; }
            set { _FocusDistance.SetValue(value); }
        }

        [Sort(11)]
        [System.ComponentModel.DefaultValue(1f)]
        [MinMax(0f, Single.MaxValue, 0.02f)]
        public float FocusRange {
            get { return _FocusRange.Value; }
            set { _FocusRange.SetValue(value); }
        }

        [Sort(12)]
        [System.ComponentModel.DefaultValue(10f)]
        [MinMax(0f, Single.MaxValue, 0.02f)]
        public float FarRange {
            get { return _FarRange.Value; }
            set { _FarRange.SetValue(value); }
        }

        [Sort(13)]
        [System.ComponentModel.DefaultValue(1f)]
        [MinMax(0f, 4f, 0.01f)]
        [Percentage]
        public float NearBlur {
            get { return _NearBlur.Value; }
            set { _NearBlur.SetValue(value); }
        }

        [Sort(14)]
        [System.ComponentModel.DefaultValue(1f)]
        [MinMax(0f, 4f, 0.01f)]
        [Percentage]
        public float FarBlur {
            get { return _FarBlur.Value; }
            set { _FarBlur.SetValue(value); }
        }

        /// <summary>
        /// Multiplies the near CoC into the bleed radius; 0 skips the bleed passes entirely.
        /// </summary>
        [Sort(15)]
        [System.ComponentModel.DefaultValue(2f)]
        [MinMax(0f, 4f, 0.01f)]
        public float NearBleed {
            get { return _NearBleed.Value; }
            set { _NearBleed.SetValue(value); }
        }

        [Sort(20)]
        [System.ComponentModel.DefaultValue(QualityEnum.Medium)]
        public QualityEnum Quality {
            // The value is cast without checking, so an out-of-range stored integer reaches the
            // switch in Add3dEffects and falls to its Medium default.
            get { return (QualityEnum)_Quality.Value; }
            set { _Quality.SetValue((Int32)value); }
        }

        [Sort(21)]
        [System.ComponentModel.DefaultValue(true)]
        public bool Alpha {
            get { return _Alpha.Value; }
            set { _Alpha.SetValue(value); }
        }
        
        /// <summary>
        /// Starting values match the DefaultValue attributes, and Quality 2 is Medium.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();

            _FocusDistance = new VSingle(BGroup.A, Component, 30);
            _FocusRange = new VSingle(BGroup.A, Component, 1);
            _FarRange = new VSingle(BGroup.A, Component, 10);

            _NearBlur = new VSingle(BGroup.A, Component, 1);
            _FarBlur = new VSingle(BGroup.A, Component, 1);
            _NearBleed = new VSingle(BGroup.A, Component, 2);

            _Amount = new VSingle(BGroup.A, Component, 100);
            _Quality = new VInt32(BGroup.A, Component, 2);
            _Alpha = new VBoolean(BGroup.A, Component, true);
        }

        /// <summary>
        /// Writes version 3 followed by all nine members, in the exact order Deserialize reads them
        /// back.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(3);

            serializer.Write(_FocusDistance);
            serializer.Write(_FocusRange);
            serializer.Write(_FarRange);

            serializer.Write(_NearBlur);
            serializer.Write(_FarBlur);
            serializer.Write(_NearBleed);
            serializer.Write(_Amount);
            serializer.Write(_Quality);
            serializer.Write(_Alpha);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            int version = deserializer.ReadVersion( 3 );

            _FocusDistance = (VSingle)deserializer.ReadObject();
            _FocusRange = (VSingle)deserializer.ReadObject();
            _FarRange = (VSingle)deserializer.ReadObject();

            _NearBlur = (VSingle)deserializer.ReadObject();
            _FarBlur = (VSingle)deserializer.ReadObject();
            _NearBleed = (VSingle)deserializer.ReadObject();

            // Version 1 data has no Amount or Quality, so they get their defaults. The two objects
            // stored in their place are still read to keep the stream aligned, then disposed by a
            // callback at PropertySet rank.
            if (version >= 2) 
            {
                _Amount = (VSingle)deserializer.ReadObject();
                _Quality = (VInt32)deserializer.ReadObject();
            }
            else
            {
                _Amount = new VSingle(BGroup.A, Component, 100);
                _Quality = new VInt32(BGroup.A, Component, 2);
                var disposables = new [] { (IDisposable)deserializer.ReadObject(), (IDisposable)deserializer.ReadObject() };
                deserializer.AddDeserializationCallback(DeserializationCallbackRank.PropertySet, o => { foreach (var d in disposables) d.Dispose(); }, null);
            }

            if (version >= 3)
            {
                _Alpha = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                // Version 1 and 2 data always load with Alpha off.
                _Alpha = new VBoolean(BGroup.A, Component, false);
            }
        }

        /// <summary>
        /// Requests the normal buffer mask and the image as inputs.
        /// </summary>
        public override RenderRequirements RenderRequirements { get { return RenderRequirements.NormalBufferMask | RenderRequirements.Image; } }
        
        public override void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare, ref Matrix44 cs2ss, IppState source)
        {
            // Keeps only the Pos and ImageCoord bits. A source with just ImageCoord, or ImageCoord
            // with PosZ, reads the Normal texture; anything else reads Position.
            var igbuffer = source.GBuffer & (IppGBufferSpec.Pos | IppGBufferSpec.ImageCoord);
            TextureIndex normalId = igbuffer == IppGBufferSpec.ImageCoord ? TextureIndex.Normal :
                igbuffer == (IppGBufferSpec.ImageCoord | IppGBufferSpec.PosZ) ? TextureIndex.Normal :
                TextureIndex.Position;

            // prepare runs before any head is appended.
            prepare();

            int downsample, resolution;
            // VeryLow and Low share the same values, and unlisted values use Medium. Every case
            // gives a resolution of at least 3.
            switch (Quality) {
            case QualityEnum.VeryLow:
                downsample = 2;
                resolution = 3;
                break;
            case QualityEnum.Low:
                downsample = 2;
                resolution = 3;
                break;
            case QualityEnum.Medium:
            default:
                downsample = 4;
                resolution = 8;
                break;
            case QualityEnum.High:
                downsample = 9;
                resolution = 16;
                break;
            case QualityEnum.VeryHigh:
                downsample = 14;
                resolution = 16;
                break;
            }
            bool alpha = Alpha;

            // Example: Amount 100, NearBlur 1, FarBlur 1 and clusterSizeX 1000 give maxCoc 5 and
            // minCoc -5. The far CoC is kept negative.
            float coef = Amount / 100f;

            float maxCoc = NearBlur * 0.005f * layout.clusterSizeX * coef;
            float minCoc = -FarBlur * 0.005f * layout.clusterSizeX * coef;

            float blurCoc = Math.Max(maxCoc, -minCoc);
            float hscale = 1, vscale = 1, nmin = -1, nmax = 1;

            // The threshold avoids dividing by zero when Amount or both blurs are 0; nmin, nmax
            // and the scales then stay at -1, 1, 1 and 1. Example: maxCoc 10 and minCoc -5 give
            // blurCoc 10, nmin -1, nmax 0.5, vscale 2 and hscale 1.
            if (blurCoc > 1e-15f)
            {
                nmin = -maxCoc / blurCoc;
                nmax = -minCoc / blurCoc;
                if (minCoc < 0)
                    vscale = blurCoc / -minCoc;
                if (maxCoc > 0)
                    hscale = blurCoc / maxCoc;
            }

            // Marks where the merge heads are later rebuilt from. With alpha the mark is taken
            // before the split head; without alpha it is taken after it.
            IppBuilderState splitEndState = null;

            // We need the combiner to start a new context (otherwise the split part couldn't be included properly in the context of the merge code)
            if (alpha)
            {
                bld.Seal(); /*Must merge before starting a new parallel block, since merges from inside a parallel block can't produce anything but _CM_CTM_Context and the DoV.*/
                bld.SaveState(out splitEndState);
            }

            // The split head carries Coc in its G-buffer only when alpha is on.
            bld.NewHead(IppSampleMode.Split, false, false);
            bld.Current.GBuffer = alpha ? IppGBufferSpec.Z | IppGBufferSpec.Coc : IppGBufferSpec.Z;
            
            // The three depths mark where the focus zone begins and ends, and where far blur is
            // fully reached. With the defaults 30, 1 and 10 they are 29.5, 30.5 and 40.5.
            bld.Current.HeadDofScatterSplit( source, normalId, alpha, 0,
                FocusDistance - FocusRange * 0.5f, nmin, FocusDistance + FocusRange * 0.5f, FocusDistance + FocusRange * 0.5f + FarRange, nmax,
                cs2ss.k.z, cs2ss.l.z);

            // With alpha, the merge reads the split head's state. Without alpha, this is replaced
            // below by the state after the downsample.
            var normalIdState = bld.Current;

            // We need the combiner to start a new context (otherwise the split part couldn't be included properly in the context of the merge code)
            if (!alpha)
            {
                bld.Seal(); /*Must merge before starting a new parallel block, since merges from inside a parallel block can't produce anything but _CM_CTM_Context and the DoV.*/
                bld.SaveState(out splitEndState);
            }

            // Quarter-size pass: the output is scaled by 0.25 on each axis, and the head is sealed
            // before the bleed passes.
            bld.NewHead(IppSampleMode.DoFSplitDownsample4, false, false);
            bld.Current.GBuffer = IppGBufferSpec.Z | IppGBufferSpec.Coc;
            bld.Current.HeadDofSepDownsample4(alpha);
            bld.Current.OutputSizeScaleHead(0.25f, 0.25f);
            bld.Seal();

            if (!alpha)
                normalIdState = bld.Current;

            // Example: maxCoc 5 and NearBleed 2 give 2.5. The value is positive only when
            // NearBlur, Amount and NearBleed are all above zero.
            float blurBleed = maxCoc * 0.25f * NearBleed;

            if (blurBleed > 0)
            {
                // Runs the same CoC blur twice, with its last flag false and then true, and seals
                // the pair without merging.
                bld.NewHead(IppSampleMode.DoFSplitBlurBleedCoc, false, false);
                bld.Current.GBuffer = IppGBufferSpec.Z | IppGBufferSpec.Coc;
                bld.Current.HeadDofSepBlurCoc(blurBleed, false);
                bld.NewHead(IppSampleMode.DoFSplitBlurBleedCoc, false, false);
                bld.Current.GBuffer = IppGBufferSpec.Z | IppGBufferSpec.Coc;
                bld.Current.HeadDofSepBlurCoc(blurBleed, true);
                bld.SealDoNotMerge();
            }

            // Low-resolution input for the merges, taken after the downsample or after the bleed
            // passes when they ran.
            var rescaledNormalIdState = bld.Current;

            // Example: blurCoc 5 at Medium gives a lowResBlur of 10 and a per-step resolution of
            // 10 / 4 = 2.5.
            float lowResBlur = 2 * blurCoc;
            float lowResResolution = lowResBlur / downsample;

            {
                // Returns the builder to the saved split point, so the merge heads follow it
                // rather than the downsample chain.
                bld.LoadState(ref splitEndState);
            }

            // The split blur parts (add cannot and must not change the state!)
            bld.NewHead(IppSampleMode.DoFSplitMergeBlur, false, false);
            bld.Current.GBuffer = IppGBufferSpec.Z;
            // The blur is normalised by clusterSizeX for the first head and by clusterSizeY for
            // the second, whose last flag is true; downsample is passed as the sample count.
            bld.Current.HeadDofSepMergeBlur(normalIdState, rescaledNormalIdState, alpha, lowResBlur / layout.clusterSizeX, hscale, vscale, downsample, false);
            bld.NewHead(IppSampleMode.DoFSplitMergeBlur, false, false);
            bld.Current.GBuffer = IppGBufferSpec.Z;
            bld.Current.HeadDofSepMergeBlur(normalIdState, rescaledNormalIdState, alpha, lowResBlur / layout.clusterSizeY, hscale, vscale, downsample, true);

            // Second pair of merges using the finer step and the resolution count. Given the
            // quality table, this pair always runs.
            if (resolution > 1)
            {
                bld.NewHead(IppSampleMode.DoFSplitMergeBlur, false, false);
                bld.Current.GBuffer = IppGBufferSpec.Z;
                bld.Current.HeadDofSepMergeBlur(normalIdState, rescaledNormalIdState, alpha, lowResResolution / layout.clusterSizeX, hscale, vscale, resolution, false);
                bld.NewHead(IppSampleMode.DoFSplitMergeBlur, false, false);
                bld.Current.GBuffer = IppGBufferSpec.Z;
                bld.Current.HeadDofSepMergeBlur(normalIdState, rescaledNormalIdState, alpha, lowResResolution / layout.clusterSizeY, hscale, vscale, resolution, true);
            }

            // Without alpha, a tail is added that sets the alpha output.
            if (!alpha)
            {
                int finalAlphaWr = bld.NewTail(IppProcessType.Normal);
                bld.Current.TailSetAlpha(finalAlphaWr);
            }
        }

        /// <summary>
        /// The order of these values fixes the ordinals stored in _Quality.
        /// </summary>
        public enum QualityEnum { VeryLow, Low, Medium, High, VeryHigh };
    }

    /// <summary>
    /// Base for groups that only add a version stamp to the inherited serialisation and expose an
    /// overridable Add3dEffects.
    /// </summary>
    [MetaData]
    public abstract class PgIblf : DeferrablePropertyGroup
    {
        public PgIblf(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) {}
        
        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1 carries no members of its own; Deserialize reads back the same stamp.
            serializer.WriteVersion(1);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion( 1 );
        }
        
        /// <summary>
        /// Does nothing by default, so subclasses append their own builder heads.
        /// </summary>
        virtual public void Add3dEffects(IppBuilder bld, LayoutEngine layout, Action prepare)
        {
        }
    }
}
