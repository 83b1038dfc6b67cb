/*
 * Supplies SVG markup as an editable string to the SVG texture pipeline of PgSvgLoader. New
 * instances start with an SVG that is read once from an embedded assembly resource and cached in a
 * static field. An ASyncHelper built in CreateHelpers turns the markup into a VResSvgDocument
 * through SvgToTexture.SvgDocRG, and Document hands that result to the base class. Validate runs
 * the helper when BGroup.A is flagged and adds BGroup.B when it returns true, before the base
 * class validates. PgSvgTextLoaderWS differs only by passing withSize true to the base.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Runtime.Serialization;
using Zalrafen.ImageProc;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using SPath = System.IO.Path;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgSvgTextLoader : PgSvgLoader
    {
        protected VString _SVG;

        public override MemberExtractionType CanExtract
        {
            get { return MemberExtractionType.Content; }
        }
        /// <exclude/>
        public override MemberExtraction Extraction
        {
            get { return new PgToPgHostNodeExtraction(typeof(PgTextureProperty), "Texture", typeof(SvgToTexture), new Func<PropertyGroup, string>((x) => "SVG*"), "Loader", "Texture"); }
        }

        public override string StaticName
        {
            get { return DN; }
        }
        public override string DisplayName
        {
            get { return ""; }
        }
        [VBindable]
        [VCategory("Drawing")]
        [Sort(0x1, 0x0)]
        [DefaultValue("<svg></svg>")]
        [TextEditor(VTextType.XML, true)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        public String SVG
        {
            get { return this._SVG.Value; }
            set { this._SVG.SetValue(value); }
        }
        #region OVERRIDE METHODS
        public override void ExposeToSolidLayer()
        {
            // Exposes the markup first, then lets the base class expose its own members.
            this._SVG.Expose(null, "Layer");
            base.ExposeToSolidLayer();
        }
        #endregion

        //
        // CTOR
        //
        public PgSvgTextLoader(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset, false) { }

        /// <summary>
        /// Used by PgSvgTextLoaderWS to pass withSize true; the public constructor passes false.
        /// </summary>
        protected PgSvgTextLoader(IGroupProperty groupProperty, PropertyGroupPreset preset, bool withSize)
            : base(groupProperty, preset, withSize) { }

        /// <exclude/>
        protected override void CreateMembers()
        {
            base.CreateMembers();

            // The lock lets only one thread read the embedded resource on first use; every later
            // instance reuses the cached string.
            lock (typeof(PgSvgTextLoader))
            {
                if (PgSvgTextLoader.zalrafenSVG == null)
                {
                    using (var stream = typeof(PgSvgTextLoader).Assembly.GetManifestResourceStream("Internal.Images.zalrafen.svg"))
                    {
                        using (var sr = new StreamReader(stream))
                        {
                            PgSvgTextLoader.zalrafenSVG = sr.ReadToEnd();
                        }
                    }
                }
            }
            // Each instance gets its own VString, seeded with the shared cached markup.
            this._SVG = new VString(BGroup.A, this.Component, PgSvgTextLoader.zalrafenSVG);
            this._SVG.Favored = true;
        }

        static string zalrafenSVG;

        /// <summary>
        /// Created in CreateHelpers and disposed in DisposeHelpers; Document reads its Resource and
        /// yields null while the helper does not exist.
        /// </summary>
        private ASyncHelper<VResSvgDocument, SvgToTexture.SvgDocPS> loader;

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // After the base data, only the markup is written, under version 1.
            serializer.WriteVersion(1);
            serializer.Write(this._SVG);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var version = deserializer.ReadVersion(1);
            this._SVG = (VString)deserializer.ReadObject();
        }

        protected override VResSvgDocument Document
        {
            get { return this.loader?.Resource; }
        }

        private SvgToTexture.SvgDocPS CreatePS(bool isAsync)
        {
            // Null markup becomes an empty string, so the generator never receives null.
            return new SvgToTexture.SvgDocPS(this._SVG.Value ?? "", isAsync);
        }

        protected override void CreateHelpers()
        {
            // The helper is tied to BGroup.A and CreatePS, and it is built before the base class
            // creates its own helpers.
            this.loader = new ASyncHelper<VResSvgDocument, SvgToTexture.SvgDocPS>(this, BGroup.A, CreatePS, SvgToTexture.SvgDocRG.Singleton);
            base.CreateHelpers();
        }

        protected override void DisposeHelpers()
        {
            this.loader.Dispose();
            base.DisposeHelpers();
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // BGroup.B is added only when group A is flagged and the helper's Validate returns
            // true. It is set before base.Validate runs, so the base class sees it.
            if (groups.HasFlag(BGroup.A) && this.loader.Validate(renderer, ASync, null))
                groups |= BGroup.B;
            base.Validate(renderer, device, ref groups);
        }
    }

    [MetaData]
    public class PgSvgTextLoaderWS : PgSvgTextLoader
    {
        #region CTOR
        public PgSvgTextLoaderWS(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset, true) { }
        #endregion
    }
}
