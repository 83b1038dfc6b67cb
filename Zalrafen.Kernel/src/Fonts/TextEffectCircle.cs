/*
 * Bends a line of text onto a circle around the vertical axis, and can tilt that ring by an angle.
 * Radius and Angle live in two VSingle values, are written after the base data when serialized,
 * and are packed with the source text into a PS parameter set. GenerateResource2 casts that set
 * back, sets a bounding box, then rewrites each destination character's position and
 * transformation from the matching source character.
 */
using System;
using Zalrafen.Kernel.Gfx;
using System.Runtime.Serialization;
using SlimDX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Fonts
{
    [Zalrafen.Kernel.MetaDataAttribute]
    public class TextEffectCircle : TextEffectBase
    {
        #region DataFields
        #region Fields

        /// <summary>
        /// GenerateResource2 divides this by VFont.VFONT_CHAR_SIZE_REF to get the ring size; the
        /// default is 2.0.
        /// </summary>
        protected VSingle _Radius;
        /// <summary>
        /// Tilt of the ring in degrees; GenerateResource2 converts it to radians.
        /// </summary>
        protected VSingle _Angle;
        #endregion
        #endregion

        #region Overrides (from VComponent)
        protected override string EffectName
        {
            get { return Zalrafen.Kernel.MetaData.Nodes.TextEffectCircle_ResName; }
        }

        #region Constructor
        public TextEffectCircle(VSite site, string name)
            : base(site, name)
        {
            _Radius = new VSingle(BGroup.A, this, 2.0f);
            _Angle = new VSingle(BGroup.A, this, 0.0f);
        }
        #endregion

        #region Serialization
        #region Serialize
        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize reads version 1 and then the two values, so their order here must match
            // it.
            const byte ser_version = 1;
            serializer.WriteVersion(ser_version);
            serializer.Write(_Radius);
            serializer.Write(_Angle);
        }
        #endregion

        #region Deserialize
        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Radius = (VSingle)deserializer.ReadObject();
            _Angle = (VSingle)deserializer.ReadObject();
        }
        #endregion
        #endregion

        #endregion

        #region Properties

        #region Radius
        [VCategory("Circle")]
        [System.ComponentModel.DefaultValue(2.0f)]
        public float Radius
        {
            get { return _Radius.Value; }
            set { _Radius.SetValue(value); }
        }
        #endregion

        #region Angle
        [VCategory("Circle")]
        [System.ComponentModel.DefaultValue(0.0f)]
        public float Angle
        {
            get { return _Angle.Value; }
            set { _Angle.SetValue(value); }
        }
        #endregion
        #endregion

        /// <summary>
        /// Parameter set holding the text and the current radius and angle, compared by value.
        /// </summary>
        private struct PS : IResourcePSName 
        {
            public VResourceRef<VResText> SourceText;
            public float Radius;
            public float Angle;

            public PS(VResText SourceText, float Radius, float Angle)
            {
                this.SourceText = new VResourceRef<VResText>(SourceText);
                this.Radius = Radius;
                this.Angle = Angle;
            }

            #region Equals
            /// <summary>
            /// Equal only for another PS whose text reference matches, whose resource matches when
            /// it has one, and whose angle and radius are exactly equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is PS)) return false;
                PS p = (PS)obj;
                if (!SourceText.Equals(p.SourceText)) return false;

                bool rt = false;
                if (p.SourceText.Resource != null)
                    rt = p.SourceText.Resource.Equals(SourceText.Resource);
                else
                    rt = true;
                
                return rt && Angle == p.Angle && Radius == p.Radius;
            }
            #endregion

            #region GetHashCode
            public override int GetHashCode()
            {
                int hc = SourceText.GetHashCode();
                // The generation adds 100 per step; for example Radius 2 and Angle 0.5 add
                // (int)(2000 + 5000) = 7000.
                return hc + SourceText.Generation * 100 + (int)(Radius * 1000 + Angle*10000);
            }
            #endregion


            public string GetResourcePSName()
            {
                // The same name is returned whatever the parameters are.
                return String.Format("Text Effect Circle");
            }
        }



        protected override ValueType GetParameterSet()
        {
            // Takes the current values, so a later change to Radius or Angle produces a different
            // PS.
            return new PS((VResText)_TextSource.Value, _Radius.Value, _Angle.Value);
        }

        protected override void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, ValueType ps_vt)
        {
            PS ps = (PS)ps_vt;
            VChar[] dstchars = dstText.VChars;
            const float PI2 = (float)Math.PI / 2;
            float size = ps.Radius / VFont.VFONT_CHAR_SIZE_REF;
            float position, radius, angle,sin,cos;

            // An angle of zero skips the trigonometry and gives an exact cos of 1 and sin of 0.
            if (ps.Angle == 0)
            {
                angle = 0;
                cos = 1;
                sin = 0;
            }
            else
            {
                // For example 90 degrees becomes π/2, which gives a sin of 1 and a cos of about 0.
                angle = (float)(ps.Angle * Math.PI / 180); //Winkel in Bogenmaaß 
                cos = (float)Math.Cos(angle);
                sin = (float)Math.Sin(angle);
            }

            // The box is only set while the text is not yet dynamic, or while bounding boxes are
            // shown; Dynamic is set true below.
            if (!dstText.Dynamic || (dstText.Dynamic && (manager.Renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes) != 0))
            {
                // The half-width grows by the tilt: for a positive sin it uses the lower Y,
                // otherwise the upper Y. X and Z become a square from -z to z, and Y is scaled by
                // cos.
                float z = size;
                if (sin > 0)
                    z -= sin * dstText.LowLeftFront.Y;
                else
                    z -= sin * dstText.UpRightRear.Y;
                dstText.SetLowLeftFront(-z, dstText.LowLeftFront.Y * cos, -z);
                dstText.SetUpRightRear(z, dstText.UpRightRear.Y * cos, z);

                dstText.BBType = AbsBoundingBoxType.Box;
                dstText.BB_ZValueSet = true;
            }
            dstText.Dynamic = true;

            int i;
            int count = srcText.VCharCount;
            for (i = 0; i < count; i++)
            {
                // The radius shrinks by the character's height times sin, so tilted rows form a
                // cone. The horizontal offset divided by the radius gives an angle in radians. For
                // example, with a size of 2, M42 of 0 and M41 of 1, position is 0.5, x is about
                // 1.755 and z is about 0.959.
                radius = (size - srcText[i].Transformation.M42 * sin);
                position = srcText[i].Transformation.M41 / radius;
                dstchars[i].SetPosition(radius * (float)Math.Cos(position) ,
                    srcText[i].Transformation.M42 * cos, 
                    radius * (float)Math.Sin(position));

                // The yaw turns each character tangent to the circle, and the pitch tilts it by
                // the ring angle.
                Matrix effect = 
                    Matrix.RotationYawPitchRoll(-(position + PI2), angle, 0);
                // The rotation is multiplied on the left of the matrix that SetPosition has just
                // written.
                dstchars[i].Transformation =
                    Matrix.Multiply(effect, dstchars[i].Transformation);
            }
        }
    }
}
