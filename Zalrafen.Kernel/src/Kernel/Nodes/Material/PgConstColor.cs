/*
 * A material stage that supplies one constant colour and alpha instead of sampled texture data.
 * Two stored component functions choose which channels the stage affects, and three values give
 * the colour, the alpha percentage and the strength. Setters store into members tagged with group
 * A or B. Validate later reads those flags to rebuild the texture state (A) or to refresh the
 * colour transform and opacity (B). The colour worked out in Validate also drives the cached icon.
 * The members are written and read in one fixed order, with a version number that lets alpha from
 * older data be rescaled on load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Nodes.Properties;
using Zalrafen.Kernel.CModel;
using System.Drawing;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Engine;
using System.Drawing.Drawing2D;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Nodes.Material
{
    /// <summary>
    /// A constant color material stage
    /// </summary>
    [MetaData]
    public class PgConstColor : PgMaterialStage
    {
        #region Construction / Members

        /// <summary>
        /// The single White preset sets the same values that CreateMembers uses as defaults, so
        /// picking it resets the stage to base white at full alpha and amount.
        /// </summary>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
        {
            new PropertyGroupPreset<PgConstColor>("White", pg =>
                                                               {
                                                                   pg.Color = ComponentFunction.Base;
                                                                   pg.ColorValue = System.Drawing.Color.White;
                                                                   pg.Alpha = ComponentFunction.Alpha;
                                                                   pg.AlphaValue = 100;
                                                                   pg.Amount = 100;
                                                               })
        };

        /// <summary>
        /// Holds the 32-bit form of a ComponentFunction. The Color property converts to and from
        /// that form.
        /// </summary>
        protected VInt32 _Color;
        protected VInt32 _Alpha;
        protected VColor _ColorValue;
        protected VSingle _AlphaValue;
        protected VSingle _Amount;
        /// <summary>
        /// RGB of ColorValue scaled to 0..1. It is written only in Validate and compared by
        /// GetImage to decide when the icon is stale.
        /// </summary>
        protected Vector3 RgbVector;

        protected override void CreateMembers()
        {
            base.CreateMembers();
            // Color and Alpha belong to group A, so changing either one rebuilds the texture state
            // in Validate. The three values belong to group B and only refresh opacity and colour.
            _Color = new VInt32(BGroup.A, Component, ComponentFunction.Base.Value32);
            _Alpha = new VInt32(BGroup.A, Component, ComponentFunction.Alpha.Value32);
            _ColorValue = new VColor(BGroup.B, Component, System.Drawing.Color.White);
            _AlphaValue = new VSingle(BGroup.B, Component, 100);
            _Amount = new VSingle(BGroup.B, Component, 100);
        }

        #endregion

        #region Properties 

        /// <summary>
        /// Returns the generic static name of this particular class
        /// </summary>
        public override string StaticName
        {
            get { return DN; }
        }

        /// <summary>
        /// Returns a customizable description of the property group
        /// </summary>
        public override string DisplayName
        {
            get
            {
                // _Color is null until CreateMembers has run, and the name falls back to the bare
                // DN until then.
                if(_Color != null)
                    return string.Format("{0} {1}", DN, ComponentFunctionDisplayTypeConverter.ToString(Color));
                
                return DN;
            }
        }

        /// <summary>
        /// Returns a tag what kind of property group it is.
        /// </summary>
        [Localizable(false)]
        public override string IconTag
        {
            get 
            { 
                // main color
                {
                    // Tries the colour target first, then the alpha target marked with a leading
                    // "•", and falls back to the class tag when neither target has a tag.
                    string tag = ComponentFunction.GetTag(Color.Target);
                    if(tag != null) 
                        return tag;
                }

                // alpha
                {
                    string tag = ComponentFunction.GetTag(Alpha.Target);
                    if(tag != null) 
                        return "•" + tag;
                }
                
                return Zalrafen.Kernel.MetaData.PropertyGroups.PgConstColor_TAG; 
            }
        }


        [Sort(11, 1)]
        [VBindable(VBindableSupport.None)]
        [Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        public ComponentFunction Color
        {
            get
            {
                // Each read builds a new ComponentFunction from the stored integer. Changing the
                // returned value has no effect until it is assigned back through the setter.
                ComponentFunction cf = new ComponentFunction();
                cf.Value32 = _Color.Value;
                return cf;
            }
            set
            {
                _Color.SetValue(value.Value32);
            }
        }

        [Sort(12, 1)]
        [VBindable(VBindableSupport.None)]
        [Editor("Zalrafen.Designer.Wizards.ComponentFunctionUI, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
        public ComponentFunction Alpha
        {
            get
            {
                ComponentFunction cf = new ComponentFunction();
                cf.Value32 = _Alpha.Value;
                return cf;
            }
            set
            {
                _Alpha.SetValue(value.Value32);
            }
        }

        [Sort(21, 2)]
        [VBindable]
        [DefaultValue(typeof(Color), "White")]
        [WithAlpha(true)]
        public Color ColorValue
        {
            get { return _ColorValue.Value; }
            set { _ColorValue.SetValue(value);}
        }


        /// <summary>
        /// A percentage from 0 to 100. Validate divides it by 100 and clamps the result to 0..1
        /// before use.
        /// </summary>
        [Sort(22, 2)]
        [VBindable]
        [DefaultValue(100f)]
        [MinMax(0f, 100f, 0.1f)]
        [Percentage]
        public float AlphaValue
        {
            get { return _AlphaValue.Value; }
            set { _AlphaValue.SetValue(value); }
        }
        
        /// <summary>
        /// Unlike AlphaValue, Amount has no upper limit. Validate divides it by 100 without
        /// clamping, so 250 gives an opacity of 2.5.
        /// </summary>
        [Sort(31, 3)]
        [VBindable]
        [DefaultValue(100f)]
        [MinMax(0f, float.MaxValue, 0.2f)]
        [Percentage]
        public float Amount
        {
            get { return _Amount.Value; }
            set { _Amount.SetValue(value); }
        }
       
        #endregion

        #region Construction / Destruction

        /// <summary>
        /// Construction, initializes the data members and sets the group
        /// property
        /// </summary>
        /// <param name="groupProperty"></param>
        /// <param name="preset"></param>
        public PgConstColor(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        #endregion

        #region Serialization / Deserialization

        /// <summary>
        /// Serialization
        /// </summary>
        /// <param name="serializer"></param>
        /// <param name="context"></param>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Deserialize reads the members back in exactly this order after the version, so both
            // lists must change together.
            serializer.WriteVersion(2);

            serializer.Write(_Color);
            serializer.Write(_Alpha);
            serializer.Write(_ColorValue);
            serializer.Write(_AlphaValue);
            serializer.Write(_Amount);
        }

        /// <summary>
        /// Deserialization
        /// </summary>
        /// <param name="deserializer"></param>
        /// <param name="context"></param>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            byte version = deserializer.ReadVersion(2);

            _Color = (VInt32)deserializer.ReadObject();
            _Alpha = (VInt32)deserializer.ReadObject();
            _ColorValue = (VColor)deserializer.ReadObject();
            _AlphaValue = (VSingle)deserializer.ReadObject();
            _Amount = (VSingle)deserializer.ReadObject();

            // For data with a version below 2, alpha is multiplied by 100 once loading is done, so
            // a stored 0.5 becomes 50 on the 0..100 scale that Validate expects.
            if (version < 2)
            {
                // Registered at VeryLast rank, so the rescale runs after the other deserialization
                // callbacks.
                deserializer.AddDeserializationCallback(DeserializationCallbackRank.VeryLast, o =>
                {
                    _AlphaValue.SetValue(_AlphaValue.Value*100);
                });
            }

        }


        #endregion

        #region Validation

        /// <summary>
        /// Updates the rendering process / texture state on property change
        /// </summary>
        /// <param name="renderer"></param>
        /// <param name="device"></param>
        /// <param name="groups">The groups which have changed</param>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // The A block comes first. When both groups changed, the B block then writes opacity
            // and colour into the newly created texture state rather than the one it replaces.
            if(groups.HasFlag(BGroup.A))
            {
                textureState =  new V5TextureState(Color, Alpha);
                textureState.t.UvSource = TexUvSource.Flat;
                textureState.t.Extra = TexExtra.SampleChannel0AsIntensity;

                // Adding BGroup.pg to the ref flags tells the caller that this property group
                // itself changed.
                groups |= BGroup.pg;
            }

            if (groups.HasFlag(BGroup.B))
            {
                textureState.Opacity = _Amount.Value / 100f;

                // Example: ColorValue (R 255, G 128, B 0, A 255) with AlphaValue 50 gives
                // RgbVector (1.0, about 0.502, 0.0) and a = 0.5. The colour's own alpha also
                // multiplies in, so A 128 would give about 0.251.
                Color cv = _ColorValue.Value;
                float a = Misc.Clamp(_AlphaValue.Value/100f, 0f, 1f);

                RgbVector.x = cv.R/255.0f;
                RgbVector.y = cv.G/255.0f;
                RgbVector.z = cv.B/255.0f;
                a *= cv.A/255.0f;

                // The colour goes into the first column of the transform, one component per row,
                // with the combined alpha in the fourth row.
                transform.M11 = RgbVector.x; // Diffuse Red
                transform.M21 = RgbVector.y; // Diffuse Green
                transform.M31 = RgbVector.z; // Diffuse Blue
                transform.M41 = a;  // Diffuse Alpha

                groups |= BGroup.pg;
            }
        }

        #endregion

        #region IEditable

        public override IMember DefaultEditMember
        {
            // Editing the stage directly opens its colour value.
            get { return _ColorValue; }
        }

        #endregion

        #region Icon Generation

        private Bitmap icon = null;
        private Vector3 iconColor = new Vector3();

        /// <summary>
        /// The bitmap is rebuilt only when none exists yet or RgbVector differs from the colour of
        /// the last build. Because RgbVector is set in Validate, the icon shows the last validated
        /// colour rather than an unvalidated ColorValue.
        /// </summary>
        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // Update the icon 
            if (icon == null || !iconColor.Equals(RgbVector))
            {
                int iconSize = Zalrafen.Designer.Shared.UIStyle.IconSize;

                iconColor = RgbVector;

                // Create a bitmap with that color
                Bitmap rval = new Bitmap(iconSize, iconSize, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics gfx = Graphics.FromImage(rval))
                {
                    gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                    // The fill uses the stage colour at full opacity, whatever alpha ColorValue
                    // has.
                    using (SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb((int)RgbVector.GetColor() | -16777216))) // 255 Alpha for Icon
                    {
                        // Sizes scale from a 32-pixel layout. With an icon size of 32, the fill is
                        // a 19-pixel circle at offset 6 and the outline is a 23-pixel circle at
                        // offset 4, which leaves a 2-pixel gap on each side. Other sizes are
                        // rounded down by integer division.
                        int w = (iconSize * 6) / 32;
                        int h = (iconSize * 19) / 32;
                        gfx.FillEllipse(brush, w, w, h, h);

                        // The outline colour falls back to black when there is no global bridge or
                        // when it gives no foreground colour.
                        using (Pen pen = new System.Drawing.Pen(Zalrafen.Kernel.Global.GLOBALBRIDGE?.ForegroundIcon1 ?? System.Drawing.Color.Black, 1.5f))
                        { 
                            w = (iconSize * 4) / 32;
                            h = (iconSize * 23) / 32;
                            gfx.DrawEllipse(pen, w, w, h, h);
                        }
                    }
                }
                icon = rval;
            }
            return icon;
        }
        
        #endregion
    }
}
