/*
 * Describes how a material texture gets its UV coordinates. PgMapping keeps a UV source enum in an
 * integer member, which CreateMembers creates from the subclass's DefaultTexUvSource and which
 * Serialize and Deserialize write and read in matching order. PgMappingProperty keeps no UV source
 * of its own. It forwards UvSource and Transformation to another mapping held in MappingRef, and
 * falls back to defaults when nothing is linked.
 */
using System;
using System.ComponentModel;
using SlimDX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using BGroup = Zalrafen.Kernel.CModel.BGroup;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public abstract class PgMapping : DeferrablePropertyGroup, IMapping, ISwitchableControllerInterface, IControllerInterface
    {
        #region Overrides & Properties

        public virtual System.Nullable<SlimDX.Matrix> Transformation { get; protected set; }

        public override string DisplayName { get { return UvSourceInternal.ToString(); } }
        
        public override MemberExtractionType CanExtract
        {
            get
            {
                // Extraction is offered only when the component provides material definitions, and
                // the two reference-style subclasses are excluded; every other case reports None.
                if (Component is IMaterialDefinitionProvider && !(this is PgMappingProjection) && !(this is PgMappingProperty))
                    return MemberExtractionType.Content | MemberExtractionType.AllMembers;
                else
                    return MemberExtractionType.None;
            }
        }

        public override MemberExtraction Extraction
        {
            get
            {
                // A new descriptor is built on every read, pairing PgMappingProperty with
                // MappingProvider under the names given here.
                return new PgToPgHostNodeExtraction(
                    typeof(PgMappingProperty),
                    "MappingRef",
                    typeof(MappingProvider),
                    _ => "",
                    "Mapping",
                    "MappingRef"
                );
            }
        }

        #endregion
        #region Property Members

        protected VInt32 _UvSource;

        #endregion
        #region Properties

        /// <summary>
        /// Routes the interface through the virtual UvSourceInternal, so a subclass override also
        /// changes what IMapping callers read and write.
        /// </summary>
        Engine.TexUvSource IMapping.UvSource
        {
            get { return this.UvSourceInternal; }
            set { this.UvSourceInternal = value; }
        }

        public   virtual Engine.TexUvSource UvSourceInternal 
        {
            get { return (Engine.TexUvSource)_UvSource.Value; }
            set { _UvSource.SetValue((int)value); }
        }

        #endregion
        #region Constructors
         
        public PgMapping(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        { }

        #endregion
        #region PropertyGroup methods
         
        protected override void CreateMembers()
        {
            base.CreateMembers();

            // The starting value comes from the subclass's DefaultTexUvSource, so each subclass
            // picks its own initial UV source.
            _UvSource = new VInt32(BGroup.A, Component, (int)DefaultTexUvSource);
        }

         
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Base data goes first, then the version tag and the UV source; Deserialize must read
            // in exactly this order.
            serializer.WriteVersion(1);
            serializer.Write(_UvSource);
        }

         
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _UvSource = (VInt32)deserializer.ReadObject();
        }

        #endregion

        protected abstract Engine.TexUvSource DefaultTexUvSource { get; }
    }

    [MetaData]
    public class PgMappingProperty : PgMapping
    {
        public override System.Nullable<SlimDX.Matrix> Transformation
        {
            // Null when no mapping is linked or the link has no value, otherwise the linked
            // mapping's matrix; writes are discarded.
            get { return MappingRef?.Value?.Transformation; }
            protected set {  }
        }

        public override string StaticName { get { return DN; } }
        public override string DisplayName { get { return ""; } }

        #region Property Members

        [OrdinaryProperty(null, BGroup = BGroup.A)]
        protected VController<IMapping> MappingRef;

        #endregion

        public override Engine.TexUvSource UvSourceInternal 
        {
            // Uses the linked mapping's UV source, or Default when the link or its value is null;
            // writes are ignored, so IMapping.UvSource assignments have no effect here.
            get { return MappingRef?.Value?.UvSource ?? Engine.TexUvSource.Default;}
            set { }
        }
        
        public PgMappingProperty(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) 
        { }


        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // Goes through base to clear PgMapping's stored matrix, because this class's own
            // setter discards writes, though the getter above never reads that value. The pg flag
            // is added on every call without checking for group A.
            base.Transformation = null;
            groups = groups | BGroup.pg;
        }

        protected override Engine.TexUvSource DefaultTexUvSource 
            => Engine.TexUvSource.Default;
    }
}
