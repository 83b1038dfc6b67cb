/*
 * Holds four named collections of font presets: typefaces, texture styles, mesh styles and 2D
 * styles. It reports a change to any of them through one PresetModified event tagged with that
 * collection's type. Every constructor and Deserialize subscribe presets_CollectionModified to the
 * four current collections and then call SetHelpPresets, so any code that swaps in a collection
 * must repeat both steps. Contents can be built from defaults, copied from another instance,
 * cloned, written to and read from the kernel serializer in a fixed order, or exchanged as a flat
 * list of XML elements whose element name picks the target collection.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// [Serializable] marks the type for runtime serialization, while IVSerializable supplies the
    /// kernel's own versioned format below.
    /// </summary>
    [Serializable]
	public class VFontPresets : IConfiguration, IVSerializable, IEquatable<VFontPresets>, ICloneable
	{
        #region Default Presets

        /// <summary>
        /// Builds a new instance through the public constructor, so event wiring and help presets
        /// exist before any entry is added. No outside handler can be attached yet, so these Adds
        /// reach no PresetModified listener. Names repeat across collections, for example "Plain"
        /// in three of them; this works because each collection is separate.
        /// </summary>
        public static VFontPresets CreateDefault()
        {
            VFontPresets ps = new VFontPresets();
            // Each typeface string is parsed by VTypeface2.ParseTypeface, and the result is cast
            // to VFontProperties so it can be stored in a VFontPropertiesRef.
            ps.typefaces.Add(new VFontPropertiesRef("Default",   (VFontProperties) VTypeface2.ParseTypeface("Arial")));
            ps.typefaces.Add(new VFontPropertiesRef("Headline",  (VFontProperties) VTypeface2.ParseTypeface("Arial, Bold")));
            ps.typefaces.Add(new VFontPropertiesRef("Text",      (VFontProperties) VTypeface2.ParseTypeface("Arial")));
            ps.typefaces.Add(new VFontPropertiesRef("Highlight", (VFontProperties) VTypeface2.ParseTypeface("Arial, Italic")));
            ps.typefaces.Add(new VFontPropertiesRef("Code"     , (VFontProperties) VTypeface2.ParseTypeface("Courier New, Bold")));

            // Both texture styles use medium quality and the sharp effect; the second also adds a
            // medium blur effect.
            ps.textureStyles.Add(new VFontPropertiesRef("Plain", (VFontProperties) new VTextureFontStyle(VFontQuality.Medium, new VTextureFontSharpEffect())));
            ps.textureStyles.Add(new VFontPropertiesRef("Blur Shadow", (VFontProperties) new VTextureFontStyle(VFontQuality.Medium, new VTextureFontSharpEffect(), new VTextureFontBlurEffect(VTextureFontBlurLevel.Medium))));

            // Plain passes only the quality. Extruded and Beveled also pass 1, a VMeshFontBevel
            // value, a float (0 against 0.05f) and side flags, with Beveled combining five flags
            // where Extruded uses AllSides.
            ps.meshStyles.Add(new VFontPropertiesRef("Plain", (VFontProperties) new VMeshFontStyle(VFontQuality.Medium)));
            ps.meshStyles.Add(new VFontPropertiesRef("Extruded", (VFontProperties) new VMeshFontStyle(VFontQuality.Medium, 1, VMeshFontBevel.None, 0, VMeshFontFlags.AllSides)));
            ps.meshStyles.Add(new VFontPropertiesRef("Beveled", (VFontProperties) new VMeshFontStyle(VFontQuality.Medium, 1, VMeshFontBevel.Rounded, 0.05f, VMeshFontFlags.FrontSide|VMeshFontFlags.BackSide|VMeshFontFlags.Hull|VMeshFontFlags.FrontBevel|VMeshFontFlags.BackBevel)));

            // Fills the empty set created by the constructor, which stays subscribed to
            // presets_CollectionModified.
            ps.font2DStyles.Add(CreateDefault2DFontStyles().ToArray());

            return ps;
        }

        /// <summary>
        /// Clears the current 2D set and refills it with the defaults, so its subscription stays
        /// and PresetModified is raised.
        /// </summary>
        public void ResetDefault2DFontStyles()
        {
            this.font2DStyles.Clear();
            // ToArray turns the fresh default collection into the array form that Add takes, and
            // the temporary collection itself is then dropped.
            this.font2DStyles.Add(CreateDefault2DFontStyles().ToArray());
        }

        /// <summary>
        /// Returns a standalone collection of thirteen named 2D styles. The first is built with
        /// V2DFontStyle(false) and the rest from four layer slots each. It has no subscriber of its
        /// own, so callers copy its entries into a collection they already own.
        /// </summary>
        public static VFontPropertiesRefCollection CreateDefault2DFontStyles()
        {
            VFontPropertiesRefCollection ds = new VFontPropertiesRefCollection();
            // One four-slot array is reused for every layered style. Each block writes all four
            // slots before the constructor call, so no layer from the previous style is left in
            // the array when the next one is built. Unused slots hold DFLayer.None.
            VAdv2DTextureFont.DFLayer[] layers = new VAdv2DTextureFont.DFLayer[4];

            ds.Add(new VFontPropertiesRef("Plain",  (VFontProperties) new V2DFontStyle(false)));

            // Outlined puts its outline layer in slot 0, ahead of MasterPlain in slot 1, and uses
            // -0.001f as the third vector component. Contour later keeps the same order and
            // vector.
            layers[0] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline,       new SlimDX.Color4(System.Drawing.Color.Blue), new SlimDX.Vector3(0f, 0f, -0.001f), 0f, 3.55f, 0f, VAdv2DTextureFont.Texturing.None);
            layers[1] = VAdv2DTextureFont.DFLayer.MasterPlain;
            layers[2] = VAdv2DTextureFont.DFLayer.None;
            layers[3] = VAdv2DTextureFont.DFLayer.None;
            ds.Add(new VFontPropertiesRef("Outlined", (VFontProperties) new V2DFontStyle(layers)));
            
            layers[0] = VAdv2DTextureFont.DFLayer.MasterPlain;
            // Blur Shadow and Hard Shadow both put MasterPlain first and a black layer with vector
            // (0.05f, -0.05f, 0.05f) second.
            layers[1] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Ballon,      new SlimDX.Color4(System.Drawing.Color.Black), new SlimDX.Vector3(0.05f, -0.05f, 0.05f), 0f, 0f, 6, VAdv2DTextureFont.Texturing.None);
            layers[2] = VAdv2DTextureFont.DFLayer.None;
            layers[3] = VAdv2DTextureFont.DFLayer.None;
            ds.Add(new VFontPropertiesRef("Blur Shadow", (VFontProperties) new V2DFontStyle(layers)));
            
            layers[0] = VAdv2DTextureFont.DFLayer.MasterPlain;
            // This differs from Blur Shadow only in the layer style (Plain instead of Ballon) and
            // in 0 instead of 6 for the last numeric argument.
            layers[1] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Plain,        new SlimDX.Color4(System.Drawing.Color.Black), new SlimDX.Vector3(0.05f, -0.05f, 0.05f), 0f, 0f, 0, VAdv2DTextureFont.Texturing.None);
            layers[2] = VAdv2DTextureFont.DFLayer.None;
            layers[3] = VAdv2DTextureFont.DFLayer.None;
            ds.Add(new VFontPropertiesRef("Hard Shadow", (VFontProperties) new V2DFontStyle(layers)));

            // Several styles pass Color4 as four floats instead of converting a
            // System.Drawing.Color, so keep the component order when editing them.
            layers[0] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(1.0f, 1.0f, 0.0784313771f, 0.0784313771f), new SlimDX.Vector3(0f, 0f, -0.001f), -1.75f, 1.6f, 0f, VAdv2DTextureFont.Texturing.None);
            layers[1] = VAdv2DTextureFont.DFLayer.MasterPlain;
            layers[2] = VAdv2DTextureFont.DFLayer.None;
            layers[3] = VAdv2DTextureFont.DFLayer.None;
            ds.Add(new VFontPropertiesRef("Contour", (VFontProperties) new V2DFontStyle(layers)));

            layers[0] = VAdv2DTextureFont.DFLayer.MasterPlain;
            // Pseudo 3D keeps MasterPlain first and stacks two Ballon layers at the zero vector,
            // leaving slot 3 as None.
            layers[1] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Ballon,   new SlimDX.Color4(1.0f, 0f, 0.78431374f, 0.92156863f), SlimDX.Vector3.Zero, 3.75f, 0, 5.8f, VAdv2DTextureFont.Texturing.None);
            layers[2] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Ballon,   new SlimDX.Color4(1.0f, 0f, 0f, 0.8235294f), SlimDX.Vector3.Zero, 7, 0, 0, VAdv2DTextureFont.Texturing.None);
            layers[3] = VAdv2DTextureFont.DFLayer.None;
            ds.Add(new VFontPropertiesRef("Pseudo 3D", (VFontProperties) new V2DFontStyle(layers)));
            
            // Neon Glow fills all four slots with MasterPlain placed last, after two outlines and
            // a Halo layer.
            layers[0] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(System.Drawing.Color.Red), new SlimDX.Vector3(0f, 0f, -0.001f), 0f, 1.4f, 0f, VAdv2DTextureFont.Texturing.None);
            layers[1] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(1.0f, 0f, 1.0f, 0.1176470593f), new SlimDX.Vector3(0f, 0f, -0.001f), 7.3f, 1.4f, 0f, VAdv2DTextureFont.Texturing.None);
            layers[2] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Halo,    new SlimDX.Color4(0.7f, 1.0f, 1.0f, 0f), new SlimDX.Vector3(0,0,-0.001f), 4.3f, 2, 1, VAdv2DTextureFont.Texturing.None);
            layers[3] = VAdv2DTextureFont.DFLayer.MasterPlain;
            ds.Add(new VFontPropertiesRef("Neon Glow", (VFontProperties) new V2DFontStyle(layers)));
            
            // Outline Neon, Outline Only and Outline 3D start with DFLayer.Empty, so none of the
            // three holds MasterPlain in any slot.
            layers[0] = VAdv2DTextureFont.DFLayer.Empty;
            layers[1] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(System.Drawing.Color.White), SlimDX.Vector3.Zero, 2, 1.3f, 0f, VAdv2DTextureFont.Texturing.None);
            layers[2] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(1.0f, 0f, 0.2352941185f, 1.0f), SlimDX.Vector3.Zero, 2.6f, 8f, 4f, VAdv2DTextureFont.Texturing.None);
            layers[3] = VAdv2DTextureFont.DFLayer.None;
            ds.Add(new VFontPropertiesRef("Outline Neon", (VFontProperties) new V2DFontStyle(layers)));
            
            layers[0] = VAdv2DTextureFont.DFLayer.MasterPlain;;
            layers[1] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(System.Drawing.Color.Black), SlimDX.Vector3.Zero, 1.3f, 2f, 0f, VAdv2DTextureFont.Texturing.None);
            layers[2] = VAdv2DTextureFont.DFLayer.None;
            layers[3] = VAdv2DTextureFont.DFLayer.None;
            ds.Add(new VFontPropertiesRef("Outline Contrast", (VFontProperties) new V2DFontStyle(layers)));
            
            layers[0] = VAdv2DTextureFont.DFLayer.Empty;
            layers[1] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(System.Drawing.Color.White), SlimDX.Vector3.Zero, 2, 2, 0f, VAdv2DTextureFont.Texturing.None);
            layers[2] = VAdv2DTextureFont.DFLayer.None;
            layers[3] = VAdv2DTextureFont.DFLayer.None;
            ds.Add(new VFontPropertiesRef("Outline Only", (VFontProperties) new V2DFontStyle(layers)));
            
            layers[0] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(System.Drawing.Color.Lime), SlimDX.Vector3.Zero, 2, 1, 0f, VAdv2DTextureFont.Texturing.None);
            layers[1] = VAdv2DTextureFont.DFLayer.MasterPlain;;
            layers[2] = VAdv2DTextureFont.DFLayer.None;
            layers[3] = VAdv2DTextureFont.DFLayer.None;
            ds.Add(new VFontPropertiesRef("Outline Fine", (VFontProperties) new V2DFontStyle(layers)));

            layers[0] = VAdv2DTextureFont.DFLayer.MasterPlain;;
            // Outline Multi keeps MasterPlain in slot 0 and stacks three outlines whose fourth
            // arguments grow as 1.3f, 3 and 4.7f.
            layers[1] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(1.0f, 0.92156863f, 0f, 0f), SlimDX.Vector3.Zero, 1.3f, 1f, 0f, VAdv2DTextureFont.Texturing.None);
            layers[2] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(1f, 0f, 1f, 0.11764706f), SlimDX.Vector3.Zero, 3, 1f, 0f, VAdv2DTextureFont.Texturing.None);
            layers[3] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(System.Drawing.Color.Yellow), SlimDX.Vector3.Zero, 4.7f, 1f, 0f, VAdv2DTextureFont.Texturing.None);
            ds.Add(new VFontPropertiesRef("Outline Multi", (VFontProperties) new V2DFontStyle(layers)));

            layers[0] = VAdv2DTextureFont.DFLayer.Empty;
            // The three outlines share the same numeric arguments and differ in colour and in the
            // third vector component: -0.1f, 0 and 0.1f.
            layers[1] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(System.Drawing.Color.Lime),  new SlimDX.Vector3(0f, 0f, -0.1f), 1.3f, 2f, 0f, VAdv2DTextureFont.Texturing.None);
            layers[2] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(System.Drawing.Color.White), SlimDX.Vector3.Zero           , 1.3f, 2f, 0f, VAdv2DTextureFont.Texturing.None);
            layers[3] = new VAdv2DTextureFont.DFLayer(VAdv2DTextureFont.DFLayerStyle.Outline, new SlimDX.Color4(System.Drawing.Color.Yellow), new SlimDX.Vector3(0f, 0f, 0.1f ), 1.3f, 2f, 0f, VAdv2DTextureFont.Texturing.None);
            ds.Add(new VFontPropertiesRef("Outline 3D", (VFontProperties) new V2DFontStyle(layers)));

            return ds;
        }
        #endregion

        #region Ctor

        /// <summary>
        /// Each field must stay subscribed to presets_CollectionModified. The handler identifies
        /// the collection by reference, so an event from a collection not held in one of these
        /// fields raises nothing.
        /// </summary>
        private VFontPropertiesRefCollection typefaces;
        private VFontPropertiesRefCollection textureStyles;
        private VFontPropertiesRefCollection meshStyles;
        private VFontPropertiesRefCollection font2DStyles;

		/// <summary>
		/// Starts with four empty collections; default entries come only from CreateDefault.
		/// </summary>
		public VFontPresets()
		{
            this.typefaces = new VFontPropertiesRefCollection();
            this.textureStyles = new VFontPropertiesRefCollection();
            this.meshStyles = new VFontPropertiesRefCollection();
            this.font2DStyles = new VFontPropertiesRefCollection();

            this.typefaces.CollectionModified   += presets_CollectionModified;
            this.textureStyles.CollectionModified += presets_CollectionModified;
            this.meshStyles.CollectionModified += presets_CollectionModified;
            this.font2DStyles.CollectionModified += presets_CollectionModified;

            this.SetHelpPresets();
		}

        /// <summary>
        /// Used by Clone: it keeps the given collections as they are, without copying them, and
        /// wires them exactly like the public constructor.
        /// </summary>
        private VFontPresets(VFontPropertiesRefCollection typefaces, VFontPropertiesRefCollection textureStyles, VFontPropertiesRefCollection meshStyles, VFontPropertiesRefCollection font2DStyles)
        {
            this.typefaces = typefaces;
            this.textureStyles = textureStyles;
            this.meshStyles = meshStyles;
            this.font2DStyles = font2DStyles;

            this.typefaces.CollectionModified += presets_CollectionModified;
            this.textureStyles.CollectionModified += presets_CollectionModified;
            this.meshStyles.CollectionModified += presets_CollectionModified;
            this.font2DStyles.CollectionModified += presets_CollectionModified;

            this.SetHelpPresets();
        }

        /// <summary>
        /// Assigns three help entries each to the typeface, texture and mesh collections and flags
        /// every one with IsHelp; the 2D collection gets none. Every constructor and Deserialize
        /// call this, so help entries are reassigned there, overwriting any carried in cloned or
        /// read collections.
        /// </summary>
        private void SetHelpPresets()
        {
#pragma warning disable 612, 618 // Disable warnings about debug presets
            this.typefaces.HELP1 = VTypeface2.ParseTypeface("Verdana");
            this.typefaces.HELP1.IsHelp = true;
            this.typefaces.HELP2 = VTypeface2.ParseTypeface("Verdana, Bold");
            this.typefaces.HELP2.IsHelp = true;
            this.typefaces.HELP3 = VTypeface2.ParseTypeface("Verdana, Italic");
            this.typefaces.HELP3.IsHelp = true;

            this.textureStyles.HELP1 = new VTextureFontStyle(VFontQuality.Medium, new VTextureFontSharpEffect());
            this.textureStyles.HELP1.IsHelp = true;
            // HELP2 differs from HELP1 and HELP3 only by adding a high-level blur effect.
            this.textureStyles.HELP2 = new VTextureFontStyle(VFontQuality.Medium, new VTextureFontSharpEffect(), new VTextureFontBlurEffect(VTextureFontBlurLevel.High));
            this.textureStyles.HELP2.IsHelp = true;
            this.textureStyles.HELP3 = new VTextureFontStyle(VFontQuality.Medium, new VTextureFontSharpEffect());
            this.textureStyles.HELP3.IsHelp = true;

            this.meshStyles.HELP1 = new VMeshFontStyle(VFontQuality.Medium);
            this.meshStyles.HELP1.IsHelp = true;
            this.meshStyles.HELP2 = new VMeshFontStyle(VFontQuality.Medium);
            this.meshStyles.HELP2.IsHelp = true;
            this.meshStyles.HELP3 = new VMeshFontStyle(VFontQuality.Medium);
            this.meshStyles.HELP3.IsHelp = true;
#pragma warning restore 612, 618
        }

        #endregion

        #region Accessors

        public VFontPropertiesRefCollection Typefaces 
        { 
            get { return this.typefaces; }
        }

        public VFontPropertiesRefCollection TextureStyles
        { 
            get { return this.textureStyles; }
        }

        public VFontPropertiesRefCollection MeshStyles
        { 
            get { return this.meshStyles; }
        }

        public VFontPropertiesRefCollection Font2DStyles
        {
            get { return this.font2DStyles; }
        }

        /// <summary>
        /// Returns null for any value outside the four listed cases, so callers must check the
        /// result; TryGetFirst maps such values differently.
        /// </summary>
        public VFontPropertiesRefCollection this[VFontPresetType presetType]
        { 
            get 
            {
                switch (presetType) 
                {
                    case VFontPresetType.Typeface:     return this.typefaces;
                    case VFontPresetType.TextureStyle: return this.textureStyles;
                    case VFontPresetType.MeshStyle:    return this.meshStyles;
                    case VFontPresetType.Font2DStyle:  return this.font2DStyles;
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Unlike the indexer, any type other than texture, typeface or 2D falls to the mesh
        /// collection, so an unknown value never yields a null collection here. The result and pref
        /// both come from that collection's TryGetFirst.
        /// </summary>
        public bool TryGetFirst(VFontPresetType presetType, ref VFontPropertiesRef pref)
        {
            VFontPropertiesRefCollection coll = null;

            switch (presetType)
            {
                case VFontPresetType.TextureStyle: coll = this.textureStyles; break;
                case VFontPresetType.Typeface: coll = this.typefaces; break;
                case VFontPresetType.Font2DStyle: coll = this.font2DStyles; break;
                default: coll = this.meshStyles; break;
            }

            return coll.TryGetFirst(ref pref);
        }

        #endregion

        #region Events

        public event VFontPresetEventHandler PresetModified;

        /// <summary>
        /// Compares sender by reference against the four current fields and raises PresetModified
        /// with the matching type. A sender that matches none of them is ignored, such as a
        /// collection that Deserialize replaced but that still carries this subscription.
        /// </summary>
        private void presets_CollectionModified(object sender, EventArgs e)
        {
            if (sender == this.typefaces)
            {
                this.OnPresetsModified(VFontPresetType.Typeface);
            }
            else if (sender == this.textureStyles)
            {
                this.OnPresetsModified(VFontPresetType.TextureStyle);
            }
            else if (sender == this.meshStyles)
            {
                this.OnPresetsModified(VFontPresetType.MeshStyle);
            }
            else if (sender == this.font2DStyles)
            {
                this.OnPresetsModified(VFontPresetType.Font2DStyle);
            }
        }

        /// <summary>
        /// Raises nothing when no handler is attached, for example while CreateDefault fills a new
        /// instance.
        /// </summary>
        private void OnPresetsModified(VFontPresetType presetType)
        {
            if (this.PresetModified != null)
            {
                this.PresetModified(this, new VFontPresetEventArgs(presetType));
            }
        }

        #endregion

        #region IConfiguration Members

        /// <summary>
        /// Clears all four collections before looking at config, so a null config or one that is
        /// not a VFontPresets leaves them empty. Entries are copied through ToArray into the
        /// existing collections, which keep their subscriptions. Passing this instance itself also
        /// ends empty, because the source was cleared before the copy.
        /// </summary>
        void IConfiguration.CopyFrom(IConfiguration config)
        {
            this.typefaces.Clear();
            this.textureStyles.Clear();
            this.meshStyles.Clear();
            this.font2DStyles.Clear();

            VFontPresets p = config as VFontPresets;
            if (p != null)
            {
                this.typefaces.Add(p.Typefaces.ToArray());
                this.textureStyles.Add(p.TextureStyles.ToArray());
                this.meshStyles.Add(p.MeshStyles.ToArray());
                this.font2DStyles.Add(p.Font2DStyles.ToArray());
            }
        }

        /// <summary>
        /// Goes through CopyFrom instead of replacing the fields, so the collection objects and
        /// their wiring survive the reset.
        /// </summary>
        void IConfiguration.Reset()
        {
            ((IConfiguration) this).CopyFrom(VFontPresets.CreateDefault());
        }

        /// <summary>
        /// Builds a new, already wired instance and adds this instance's entries through the
        /// indexer. The public Clone works differently: it passes each collection's own Clone to
        /// the private constructor.
        /// </summary>
        IConfiguration IConfiguration.Clone()
        {
            VFontPresets clone = new VFontPresets();

            clone[VFontPresetType.Typeface].Add(this.typefaces.ToArray());
            clone[VFontPresetType.TextureStyle].Add(this.textureStyles.ToArray());
            clone[VFontPresetType.MeshStyle].Add(this.meshStyles.ToArray());
            clone[VFontPresetType.Font2DStyle].Add(this.font2DStyles.ToArray());

            return clone;
        }
        #endregion

        #region IVSerialize Members

        /// <summary>
        /// Written first by Serialize and passed to ReadVersion in Deserialize, so change it
        /// together with the stream layout.
        /// </summary>
        const byte _Object_Version = 2;
        void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
        {
            
            // The four collections are written in a fixed order that Deserialize reads back one
            // object at a time; reordering either side breaks reading of existing streams.
            serializer.WriteVersion(_Object_Version);
            serializer.Write(this.typefaces);
            serializer.Write(this.textureStyles);
            serializer.Write(this.meshStyles);
            serializer.Write(this.font2DStyles);
        }

        /// <summary>
        /// Replaces the four fields with the objects read from the stream, so the collections held
        /// before are no longer reached through them. The new collections are then wired and their
        /// help presets reassigned, as in the constructors. A stream object of another type fails
        /// at the cast.
        /// </summary>
        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(_Object_Version);
            this.typefaces = (VFontPropertiesRefCollection)deserializer.ReadObject();
            this.textureStyles = (VFontPropertiesRefCollection)deserializer.ReadObject();
            this.meshStyles = (VFontPropertiesRefCollection)deserializer.ReadObject();
            this.font2DStyles = (VFontPropertiesRefCollection)deserializer.ReadObject();
            this.typefaces.CollectionModified += presets_CollectionModified;
            this.textureStyles.CollectionModified += presets_CollectionModified;
            this.meshStyles.CollectionModified += presets_CollectionModified;
            this.font2DStyles.CollectionModified += presets_CollectionModified;
            this.SetHelpPresets();
        }

        #endregion

        #region Xml Serialization

        /// <summary>
        /// With XmlAnyElement, XmlSerializer writes the returned nodes as child elements and hands
        /// elements it cannot map to another member back to the setter.
        /// </summary>
        [XmlText]
        [XmlAnyElement]
        public System.Xml.XmlNode[] PresetsXML
        {
            // Makes one node per entry, in the order typefaces, texture styles, mesh styles, 2D
            // styles. Each node comes from the entry's ToXML, with a fresh XmlDocument serving
            // only as the node owner.
            get
            {
                XmlDocument doc = new XmlDocument();

                System.Collections.Generic.List<XmlNode> nl = new System.Collections.Generic.List<XmlNode>();

                foreach (VFontPropertiesRef pr in this.typefaces.ToArray()) 
                    nl.Add(pr.ToXML(doc));
                foreach (VFontPropertiesRef pr in this.textureStyles.ToArray()) 
                    nl.Add(pr.ToXML(doc));
                foreach (VFontPropertiesRef pr in this.meshStyles.ToArray()) 
                    nl.Add(pr.ToXML(doc));
                foreach (VFontPropertiesRef pr in this.font2DStyles.ToArray()) 
                    nl.Add(pr.ToXML(doc));

                return nl.ToArray();
            }
            // Appends to the existing collections without clearing them, so applying it to a
            // filled instance adds entries next to the old ones. Only element nodes named
            // Typeface, TextureStyle, MeshStyle or Font2DStyle that carry a Name attribute are
            // read. For example, a TextureStyle element named Plain becomes a texture style called
            // Plain, parsed from its children by VTextureFontStyle.FromXML. Any other node, and a
            // null value, changes nothing.
            set
            {
                if (value != null)
                {
                    foreach (XmlNode node in value)
                    {
                        if (node.NodeType == XmlNodeType.Element)
                        {
                            XmlAttribute an = node.Attributes["Name"];
                            switch (node.Name)
                            {
                                case "Typeface":
                                    if (an != null) this.typefaces.Add(new VFontPropertiesRef(an.Value, (VFontProperties)VTypeface2.FromXML(node.ChildNodes)));
                                    break;
                                case "TextureStyle":
                                    if (an != null) this.textureStyles.Add(new VFontPropertiesRef(an.Value, (VFontProperties)VTextureFontStyle.FromXML(node.ChildNodes)));
                                    break;
                                case "MeshStyle":
                                    if (an != null) this.meshStyles.Add(new VFontPropertiesRef(an.Value, (VFontProperties)VMeshFontStyle.FromXML(node.ChildNodes)));
                                    break;
                                case "Font2DStyle":
                                    if (an != null) this.font2DStyles.Add(new VFontPropertiesRef(an.Value, (VFontProperties)V2DFontStyle.FromXML(node.ChildNodes)));
                                    break;
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region IEquatable<VFontPresets> Members

        /// <summary>
        /// Compares the four collections pairwise with their own Equals and stops at the first
        /// mismatch. other must not be null, because its fields are read directly.
        /// </summary>
        public bool Equals(VFontPresets other)
        {
            return this.typefaces.Equals(other.typefaces) &&
                this.meshStyles.Equals(other.meshStyles) &&
                this.textureStyles.Equals(other.textureStyles) &&
                this.font2DStyles.Equals(other.font2DStyles);
        }

        #endregion

        #region ICloneable Members

        object ICloneable.Clone()
        {
            // Returns the typed Clone below, so both clone paths through ICloneable give the same
            // result.
            return this.Clone();
        }

        /// <summary>
        /// Passes each collection's Clone to the private constructor, which wires those copies to
        /// the new instance and reassigns their help presets.
        /// </summary>
        public VFontPresets Clone()
        {
            return new VFontPresets(this.typefaces.Clone(),
                                    this.textureStyles.Clone(),
                                    this.meshStyles.Clone(),
                                    this.font2DStyles.Clone());
        }

        #endregion
    }
}
