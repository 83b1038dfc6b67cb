/*
 * Shrinks a generated text so it fits a target width and height, and reports the resulting box and
 * scale factors as bindable values. The settings live in A-group value objects. GetParameterSet
 * copies them into a PS struct, and GenerateResource2 receives such a struct, rescales and
 * re-spaces the destination text's characters, and rewrites that text's extents.
 * ValidateComponent2 compares the destination extents with the source extents, stores position,
 * size and per-axis ratios in a-group values, and adds BGroup.a to its result when any of them
 * changed. Serialize and Deserialize use the same field order, and version 3 adds the six a-group
 * values at the end.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Fonts
{
    /// <summary>
    /// A-group values hold the user settings and a-group values hold the outputs;
    /// ValidateComponent2 writes only the a-group values.
    /// </summary>
    [MetaData]
    public class TextEffectShrinkToFit : TextEffectBase
    {
        #region private variables
        /// <summary>
        /// Target size in property units. GenerateResource2 divides it by VFont.VFONT_CHAR_SIZE_REF
        /// to get text-space units, and a value of 0 leaves that axis unconstrained.
        /// </summary>
        protected VSingle _Width;
        protected VSingle _Height;
        /// <summary>
        /// Stored as an int. Only the value 1 makes GenerateResource2 report the measured, scaled
        /// text size; any other value reports the target size.
        /// </summary>
        protected VInt32 _BoundingBox;
        protected VBoolean _Active;
        protected VBoolean _Proportional;
        /// <summary>
        /// When set, neither scale may fall below the MinWidth or MinHeight percentage.
        /// </summary>
        protected VBoolean _MindSizeLimit;
        protected VBoolean _ReduceCharSpacing;
        protected VSingle _MinWidth;
        protected VSingle _MinHeight;
        /// <summary>
        /// Spacing change per character gap, used only when ReduceCharSpacing is set and the value
        /// is negative.
        /// </summary>
        protected VSingle _CharSpacing;
        /// <summary>
        /// ValidateComponent2 fills this output and the ones after it, multiplying back into
        /// property units by VFont.VFONT_CHAR_SIZE_REF.
        /// </summary>
        protected VSingle _BoundingBoxX;
        protected VSingle _BoundingBoxY;
        protected VSingle _BoundingBoxWidth;
        protected VSingle _BoundingBoxHeight;
        /// <summary>
        /// Ratio of destination extent to source extent on each axis. It is 1 when the two are
        /// equal and NaN when the source extent is zero but the destination extent is not.
        /// </summary>
        protected VSingle _ScalingX;
        protected VSingle _ScalingY;
        #endregion

        #region protected overrides
        protected override string EffectName
        {
            get { return Zalrafen.Kernel.MetaData.Nodes.TextEffectShrinkToFit_ResName; }
        }
        #endregion

        #region constructor
        public TextEffectShrinkToFit(VSite site, string name)
            : base(site, name)
        {
            _Width = new VSingle(BGroup.A, this, 4.0f);
            _Height = new VSingle(BGroup.A, this, 4.0f);
            _BoundingBox = new VInt32(BGroup.A, this, 2);
            _Active = new VBoolean(BGroup.A, this, true);
            _Proportional = new VBoolean(BGroup.A, this, true);
            _ReduceCharSpacing = new VBoolean(BGroup.A, this, false);
            _MindSizeLimit = new VBoolean(BGroup.A, this, false);
            _MinWidth = new VSingle(BGroup.A, this, 50.0f);
            _MinHeight = new VSingle(BGroup.A, this, 50.0f);
            _CharSpacing = new VSingle(BGroup.A, this, -0.04f);
            // The outputs start as an empty box at the origin with unit scaling, the same values
            // Deserialize uses for data of version 2 or lower.
            _BoundingBoxX = new VSingle(BGroup.a, this, 0f);
            _BoundingBoxY = new VSingle(BGroup.a, this, 0f);
            _BoundingBoxWidth = new VSingle(BGroup.a, this, 0f);
            _BoundingBoxHeight = new VSingle(BGroup.a, this, 0f);
            _ScalingX = new VSingle(BGroup.a, this, 1f);
            _ScalingY = new VSingle(BGroup.a, this, 1f);
        }
        #endregion

        #region Serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 3 is the layout whose last six entries are the bounding box and scaling
            // outputs.
            serializer.WriteVersion(3, Zalrafen6.V6_02, "Shrink2Fit Effect", false);

            // Deserialize reads the values in exactly this order, so any reordering or insertion
            // must be matched there and needs a new version number.
            serializer.Write(_Width);
            serializer.Write(_Height);
            serializer.Write(_Active);
            serializer.Write(_Proportional);
            serializer.Write(_MindSizeLimit);
            serializer.Write(_ReduceCharSpacing);
            serializer.Write(_MinWidth);
            serializer.Write(_MinHeight);
            serializer.Write(_CharSpacing);
            serializer.Write(_BoundingBox);
            serializer.Write(_BoundingBoxX);
            serializer.Write(_BoundingBoxY);
            serializer.Write(_BoundingBoxWidth);
            serializer.Write(_BoundingBoxHeight);
            serializer.Write(_ScalingX);
            serializer.Write(_ScalingY);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            byte version = deserializer.ReadVersion(3);
            // Each read replaces the value object the constructor created, in the order Serialize
            // wrote them.
            _Width = (VSingle)deserializer.ReadObject();
            _Height = (VSingle)deserializer.ReadObject();
            _Active = (VBoolean)deserializer.ReadObject();
            _Proportional = (VBoolean)deserializer.ReadObject();
            _MindSizeLimit = (VBoolean)deserializer.ReadObject();
            _ReduceCharSpacing = (VBoolean)deserializer.ReadObject();
            _MinWidth = (VSingle)deserializer.ReadObject();
            _MinHeight = (VSingle)deserializer.ReadObject();
            _CharSpacing = (VSingle)deserializer.ReadObject();
            _BoundingBox = (VInt32)deserializer.ReadObject();
            // Data of version 2 or lower ends after _BoundingBox, so the six outputs are rebuilt
            // with their constructor defaults instead of being read.
            if (version <= 2)
            {
                _BoundingBoxX = new VSingle(BGroup.a, this, 0f);
                _BoundingBoxY = new VSingle(BGroup.a, this, 0f);
                _BoundingBoxWidth = new VSingle(BGroup.a, this, 0f);
                _BoundingBoxHeight = new VSingle(BGroup.a, this, 0f);
                _ScalingX = new VSingle(BGroup.a, this, 1f);
                _ScalingY = new VSingle(BGroup.a, this, 1f);

            }
            else
            {
                _BoundingBoxX = (VSingle)deserializer.ReadObject();
                _BoundingBoxY = (VSingle)deserializer.ReadObject();
                _BoundingBoxWidth = (VSingle)deserializer.ReadObject();
                _BoundingBoxHeight = (VSingle)deserializer.ReadObject();
                _ScalingX = (VSingle)deserializer.ReadObject();
                _ScalingY = (VSingle)deserializer.ReadObject();
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Negative values become 0 when the parameter set is built, and 0 means no width
        /// constraint.
        /// </summary>
        [VCategory("Shrink to Fit")]
        [DefaultValue(4.0f), MinMax(0f), Sort(1)]
        public Single Width
        {
            get { return _Width.Value; }
            set { _Width.SetValue(value); }
        }
        [VCategory("Shrink to Fit")]
        [DefaultValue(4.0f), MinMax(0f), Sort(2)]
        public Single Height
        {
            get { return _Height.Value; }
            set { _Height.SetValue(value); }
        }
        [VCategory("Shrink to Fit")]
        [DefaultValue(BoundingBoxDefinition.Static), Sort(3)]
        public BoundingBoxDefinition BoundingBox
        {
            // The enum is kept as its int value in _BoundingBox.
            get { return (BoundingBoxDefinition)_BoundingBox.Value; }
            set { _BoundingBox.SetValue((int)value); }
        }
        [VCategory("Shrink to Fit")]
        [DefaultValue(true), Sort(4)]
        public Boolean Active
        {
            get { return _Active.Value; }
            set { _Active.SetValue(value); }
        }
        [VCategory("Scaling")]
        [DefaultValue(true), Sort(1)]
        public Boolean Proportional
        {
            // When true, GenerateResource2 gives both axes the same scale factor.
            get { return _Proportional.Value; }
            set { _Proportional.SetValue(value); }
        }
        [VCategory("Scaling")]
        [DefaultValue(false), Sort(2)]
        public Boolean MindSizeLimit
        {
            get { return _MindSizeLimit.Value; }
            set { _MindSizeLimit.SetValue(value); }
        }
        [VCategory("Scaling")]
        [DefaultValue(false), Sort(3)]
        public Boolean ReduceCharSpacing
        {
            get { return _ReduceCharSpacing.Value; }
            set { _ReduceCharSpacing.SetValue(value); }
        }
        /// <summary>
        /// This is a percentage from 0 to 100. PS turns it into a fraction, so 50 becomes 0.5.
        /// </summary>
        [VCategory("Limits")]
        [DefaultValue(50.0f), MinMax(0f, 100f, 1f), Percentage, Sort(1)]
        public Single MinWidth
        {
            get { return _MinWidth.Value; }
            set { _MinWidth.SetValue(value); }
        }
        [VCategory("Limits")]
        [DefaultValue(50.0f), MinMax(0f, 100f, 1f), Percentage, Sort(1)]
        public Single MinHeight
        {
            get { return _MinHeight.Value; }
            set { _MinHeight.SetValue(value); }
        }
        /// <summary>
        /// Only values of zero or below have an effect, because PS clamps positive values to 0.
        /// </summary>
        [VCategory("Limits")]
        [DefaultValue(-0.04f), MinMax(float.MinValue, 0f, 0.01f), Sort(3)]
        public Single CharSpacing
        {
            get { return _CharSpacing.Value; }
            set { _CharSpacing.SetValue(value); }
        }

        /// <summary>
        /// Read-only output holding the left X of the result text in property units;
        /// ValidateComponent2 sets it and it is offered as a binding source.
        /// </summary>
        [VCategory("BoundingBox"), VBindable(VBindableSupport.Source), Sort(1)]
        public Single BoundingBoxX
        {
            get { return _BoundingBoxX.Value; }
        }

        /// <summary>
        /// Taken from the top edge (UpRightRear.Y), not the bottom edge.
        /// </summary>
        [VCategory("BoundingBox"), VBindable(VBindableSupport.Source), Sort(2)]
        public Single BoundingBoxY
        {
            get { return _BoundingBoxY.Value; }
        }
        [VCategory("BoundingBox"), VBindable(VBindableSupport.Source), Sort(3)]
        public Single BoundingBoxWidth
        {
            get { return _BoundingBoxWidth.Value; }
        }
        [VCategory("BoundingBox"), VBindable(VBindableSupport.Source), Sort(4)]
        public Single BoundingBoxHeight
        {
            get { return _BoundingBoxHeight.Value; }
        }
        /// <summary>
        /// Holds the ratio of destination width to source width, and can be NaN when the source
        /// width is zero.
        /// </summary>
        [VCategory("BoundingBox"), VBindable(VBindableSupport.Source), Sort(5)]
        public Single ScalingX
        {
            get { return _ScalingX.Value; }
        }
        [VCategory("BoundingBox"), VBindable(VBindableSupport.Source), Sort(6)]
        public Single ScalingY
        {
            get { return _ScalingY.Value; }
        }
        #endregion

        #region ValidateComponent2

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Without a valid source text the source extents stay zero, so each ratio below ends
            // up as either 1 or NaN.
            Vector3 srcMax = Vector3.Zero;
            Vector3 srcMin = Vector3.Zero;
            // The source extents are read before the base call runs.
            VResText src = (VResText)_TextSource.Value;
            if (src != null && src.IsValid)
            {
                VText srcText = src.Text;
                if (srcText != null)
                {
                    srcMin = srcText.LowLeftFront;
                    srcMax = srcText.UpRightRear;
                }
            }
            BGroup ret = base.ValidateComponent2(renderer, device, groups);
            // Outputs are recomputed only when group A, the settings group, is among the groups
            // being validated.
            if ((groups & BGroup.A) != 0)
            {
                VResText dst = (VResText)_TextResult.Value;
                bool Changed = false;
                // Without a valid result text nothing is written, and BGroup.a is not added.
                if (dst != null && dst.IsValid)
                {
                    VText dstText = dst.Text;                    
                    float srcBoundingBoxX = srcMax.X - srcMin.X;
                    float srcBoundingBoxY = srcMax.Y - srcMin.Y;
                    float dstBoundingBoxX = dstText.UpRightRear.X - dstText.LowLeftFront.X;
                    float dstBoundingBoxY = dstText.UpRightRear.Y - dstText.LowLeftFront.Y;
                    // A ratio stays NaN when the extents differ and the source extent is zero,
                    // which avoids a division by zero. For example, a source width of 5 and a
                    // destination width of 2 give 0.4.
                    float scalingX = float.NaN;
                    float scalingY = float.NaN;
                    if (dstBoundingBoxX == srcBoundingBoxX)
                        scalingX = 1;
                    else if (srcBoundingBoxX != 0)
                        scalingX = dstBoundingBoxX / srcBoundingBoxX;
                    if (dstBoundingBoxY == srcBoundingBoxY)
                        scalingY = 1;
                    else if (srcBoundingBoxY != 0)
                        scalingY = dstBoundingBoxY / srcBoundingBoxY;
                    // Each SetValue result is OR-ed into Changed, and unlike ||, the |= form still
                    // runs every SetValue. Multiplying by VFONT_CHAR_SIZE_REF reverses the
                    // division done in GenerateResource2.
                    Changed |= _BoundingBoxX.SetValue(dstText.LowLeftFront.X * VFont.VFONT_CHAR_SIZE_REF);
                    Changed |= _BoundingBoxY.SetValue(dstText.UpRightRear.Y * VFont.VFONT_CHAR_SIZE_REF);
                    Changed |= _BoundingBoxWidth.SetValue(dstBoundingBoxX * VFont.VFONT_CHAR_SIZE_REF);
                    Changed |= _BoundingBoxHeight.SetValue(dstBoundingBoxY * VFont.VFONT_CHAR_SIZE_REF);
                    Changed |= _ScalingX.SetValue(scalingX);
                    Changed |= _ScalingY.SetValue(scalingY);
                    
                }
                // BGroup.a is added to the returned groups only when at least one output changed.
                if (Changed)
                    ret |= BGroup.a;
            }


            return ret;
        }
        #endregion

        #region GenerateResource2
        /// <summary>
        /// Takes a snapshot of the current settings. IsDynamicBB is true only when _BoundingBox
        /// holds 1.
        /// </summary>
        protected override ValueType GetParameterSet()
        {
            return new PS((VResText)_TextSource.Value, _Width.Value, _Height.Value, _Active.Value, _Proportional.Value, _MindSizeLimit.Value, _ReduceCharSpacing.Value, _MinWidth.Value, _MinHeight.Value, _CharSpacing.Value, _BoundingBox.Value == 1);
        }
        /// <summary>
        /// Category order returned by GetSortedCats.
        /// </summary>
        [Localizable(false)]
        static string[] SORTED = new string[] { "Shrink to Fit", "Scaling", "Limits", "Text" };
        public override string[] GetSortedCats() { return SORTED; }

        protected override void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, ValueType ps_vt)
        {
            PS ps = (PS)ps_vt;
            // When the effect is inactive, the destination text keeps its characters and its
            // extents untouched.
            if (!ps.Active)
            {
                return;
            }
            // Converts property units to text-space units so that the targets compare directly
            // with the source extents below.
            float targetWidth = ps.Width / VFont.VFONT_CHAR_SIZE_REF;
            float targetHeight = ps.Height / VFont.VFONT_CHAR_SIZE_REF;
            // The scales start at 1 and the spacing at 0, and these are the values the extents
            // step uses when both targets are 0.
            float scaleX = 1f;
            float scaleY = 1f;
            float charSpacing = 0f;
            // When both targets are 0 nothing is shrunk, but the extents are still rewritten
            // below.
            if (targetWidth > 0 || targetHeight > 0)
            {
                // Only Far counts as right-aligned when characters are moved; RTL is not taken
                // into account here, unlike in the extents step.
                bool rightAligned = false;
                if (srcText.HAlign == VStringAlignment.Far)
                {
                    rightAligned = true;
                }
                float sourceWidth = srcText.UpRightRear.X - srcText.LowLeftFront.X;
                float sourceHeight = srcText.UpRightRear.Y - srcText.LowLeftFront.Y;
                // A scale above 1 becomes 1, so text is never enlarged, and a target of 0 gives a
                // scale of 0, which also becomes 1 and leaves that axis free. For example, target
                // 2 over source 5 gives 0.4, while target 8 over source 5 gives 1.6, which is
                // reset to 1.
                scaleX = targetWidth / sourceWidth;
                scaleY = targetHeight / sourceHeight;
                if (scaleX > 1 || scaleX == 0)
                    scaleX = 1;
                if (scaleY > 1 || scaleY == 0)
                    scaleY = 1;
                bool minLimitReachedX = false;
                bool minLimitReachedY = false;
                // A scale below its minimum is raised to that minimum, and the target shrinks to
                // what the raised scale produces. For example, MinWidthScale 0.5, scaleX 0.4 and
                // source width 5 give scaleX 0.5 and targetWidth 2.5. The flags record which axis
                // hit its limit, for use in the proportional step.
                if (ps.MindSizeLimit)
                {
                    if (scaleX < ps.MinWidthScale)
                    {
                        scaleX = ps.MinWidthScale;
                        targetWidth = sourceWidth * ps.MinWidthScale;
                        minLimitReachedX = true;
                    }
                    if (scaleY < ps.MinHeightScale)
                    {
                        scaleY = ps.MinHeightScale;
                        targetHeight = sourceHeight * ps.MinHeightScale;
                        minLimitReachedY = true;
                    }
                }
                // Characters are changed only when at least one axis has to shrink.
                if (scaleX < 1 || scaleY < 1)
                {
                    // The characters come from the destination text, but the count comes from the
                    // source text, and every loop below touches that many entries.
                    VChar[] chars = dstText.VChars;
                    int realCharCount = srcText.VCharCount;
                    // Spacing is tightened only when CharSpacing is negative and a width target
                    // exists.
                    if (ps.ReduceCharSpacing && ps.CharSpacing < 0 && targetWidth > 0)
                    {
                        // This is skipped when scaling is proportional and scaleY is already below
                        // scaleX.
                        if (!(scaleY < scaleX && ps.Proportional))
                        {
                            charSpacing = ps.CharSpacing / VFont.VFONT_CHAR_SIZE_REF;
                            // If the full spacing would make the longest line narrower than the
                            // target, the spacing is cut to just close the gap. For example, with
                            // source 10, target 8, 11 characters and spacing -0.3, the line
                            // becomes 10 - 3 = 7, which is less than 8, so the spacing becomes (8
                            // - 10) / 10 = -0.2.
                            if (sourceWidth + (charSpacing * (srcText.CharsInLongestLine - 1)) < targetWidth)
                                charSpacing = (targetWidth - sourceWidth) / (srcText.CharsInLongestLine - 1);
                            // A spacing of zero or more means the target is not narrower than the
                            // source, so spacing cannot help and nothing is moved.
                            if (charSpacing < 0)
                            {
                                float tempScaleX = scaleX;
                                // scaleX becomes the scale still needed after tightening. With
                                // spacing -0.2 from the example above, this is 8 / (10 - 2) = 1;
                                // with spacing -0.1 it is 8 / 9, about 0.89.
                                scaleX = targetWidth / (sourceWidth + (charSpacing * (srcText.CharsInLongestLine - 1)));
                                // When scaleX will be set to the smaller scaleY anyway, the
                                // spacing is recomputed by solving scaleX * (sourceWidth +
                                // charSpacing * (n - 1)) = targetWidth for charSpacing.
                                if (ps.Proportional && scaleX > scaleY)
                                {
                                    scaleX = scaleY;
                                    charSpacing = (targetWidth - scaleX * sourceWidth) / (scaleX * (srcText.CharsInLongestLine - 1));
                                }

                                // After that recomputation the spacing may be zero or positive. In
                                // that case the characters stay where they are and scaleX goes
                                // back to its value before the spacing step.
                                if (charSpacing < 0)
                                {
                                    float offsetX = 0f;
                                    // Centred text is shifted by half of -charSpacing times the
                                    // longest line's character count, so the first and last
                                    // characters move inward by about the same amount.
                                    if (srcText.HAlign == VStringAlignment.Center)
                                        offsetX = (-charSpacing * srcText.CharsInLongestLine) / 2f;

                                    
                                    if (!rightAligned)
                                    {
                                        // Each character moves left by the spacing times its index
                                        // within its line, so the first character of each line
                                        // moves only by the centring offset.
                                        for (int i = 0; i < realCharCount; i++)
                                        {
                                            chars[i].MovePositionX((charSpacing * chars[i].CharInLineIndex) + (offsetX));
                                        }
                                    }
                                    else
                                    {
                                        // Right-aligned text is tightened toward the end of each
                                        // line. While walking backwards, maxCharIndex holds the
                                        // index of the current line's last character, and each
                                        // character moves right by the spacing times its distance
                                        // from that character, so the last character stays in
                                        // place.
                                        int maxCharIndex = 0;
                                        int prevCharIndex = 0;
                                        for (int i = realCharCount - 1; i >= 0; i--)
                                        {
                                            // A rising or equal index while walking backwards
                                            // marks the last character of a new line.
                                            if (chars[i].CharInLineIndex >= prevCharIndex)
                                                maxCharIndex = chars[i].CharInLineIndex;                                           
                                            chars[i].MovePositionX((-charSpacing * (maxCharIndex - chars[i].CharInLineIndex)) + (offsetX));
                                            prevCharIndex = chars[i].CharInLineIndex;
                                        }
                                    }
                                }
                                else
                                {
                                    scaleX = tempScaleX;
                                }
                            }

                        }
                    }

                    // Proportional mode makes the two scales equal. Normally the smaller scale
                    // wins. If the larger axis had been raised to its minimum, the smaller scale
                    // is raised to match. If the lowered scale falls below that axis's minimum,
                    // both scales take that minimum. For example, with scaleX 0.4, scaleY 0.7 and
                    // no limits, both become 0.4.
                    if (ps.Proportional)
                    {

                        if (scaleX < scaleY && !minLimitReachedY)
                        {
                            scaleY = scaleX;
                            if (ps.MindSizeLimit && scaleY < ps.MinHeightScale)
                            {
                                scaleY = ps.MinHeightScale;
                                scaleX = scaleY;
                            }
                        }
                        else if (scaleX < scaleY)
                        {
                            scaleX = scaleY;
                        }

                        // This is the mirror of the check above. After the first block has run, it
                        // can act only when scaleX did not start out smaller than scaleY.
                        if (scaleY < scaleX && !minLimitReachedX)
                        {
                            scaleX = scaleY;
                            if (ps.MindSizeLimit && scaleX < ps.MinWidthScale)
                            {
                                scaleX = ps.MinWidthScale;
                                scaleY = scaleX;
                            }
                        }
                        else if (scaleY < scaleX)
                        {
                            scaleY = scaleX;
                        }
                    }
                    else if (ps.MindSizeLimit)
                    {
                        // Without proportional mode, the minimums are applied again because the
                        // spacing step may have changed scaleX.
                        if (scaleX < ps.MinWidthScale)
                            scaleX = ps.MinWidthScale;
                        if (scaleY < ps.MinHeightScale)
                            scaleY = ps.MinHeightScale;
                    }

                    // Multiplying the first matrix column, including the translation M41, scales
                    // each character's x about x = 0, so glyph widths and positions shrink
                    // together.
                    if (scaleX < 1)
                    {
                        for (int i = 0; i < realCharCount; i++)
                        {
                            Matrix tempTransform = chars[i].Transformation;
                            tempTransform.M11 *= scaleX;
                            tempTransform.M21 *= scaleX;
                            tempTransform.M31 *= scaleX;
                            tempTransform.M41 *= scaleX;
                            chars[i].Transformation = tempTransform;
                        }
                    }
                    // Scales y the same way, using the second column.
                    if (scaleY < 1)
                    {
                        for (int i = 0; i < realCharCount; i++)
                        {
                            Matrix tempTransform = chars[i].Transformation;
                            tempTransform.M12 *= scaleY;
                            tempTransform.M22 *= scaleY;
                            tempTransform.M32 *= scaleY;
                            tempTransform.M42 *= scaleY;
                            chars[i].Transformation = tempTransform;
                        }
                    }
                    dstText.Dynamic = true;
                }
            }

            // maxCorner starts at the low-left-front corner and minCorner at the up-right-rear
            // corner. Their X and Y values are overwritten below according to alignment, and Z is
            // kept.
            Vector3 maxCorner = dstText.LowLeftFront;
            Vector3 minCorner = dstText.UpRightRear;
            // With any BoundingBox value other than 1, the reported size is the target size, which
            // the size limit may have changed; when both targets are 0, the box has zero size.
            float usedWith = targetWidth;
            float usedHeight = targetHeight;

            // Value 1 uses the measured size instead: the destination width plus the non-positive
            // spacing over the longest line, times scaleX. For example, width 10, 11 characters,
            // spacing -0.2 and scaleX 0.9 give (10 - 2) * 0.9 = 7.2.
            if (_BoundingBox.Value == 1)
            {
                if (charSpacing > 0)
                    charSpacing = 0;
                usedWith = ((minCorner.X - maxCorner.X) + (charSpacing * (srcText.CharsInLongestLine - 1))) * scaleX;
                usedHeight = (minCorner.Y - maxCorner.Y) * scaleY;
            }


            // Right-aligned LTR text and left-aligned RTL text are handled the same way: the box
            // ends at x = 0 and extends usedWith to the left.
            if ((dstText.HAlign == VStringAlignment.Far && !dstText.IsRTL) || (dstText.HAlign == VStringAlignment.Near && dstText.IsRTL))
            {
                maxCorner.X = -usedWith;
            }
            else if (((dstText.HAlign == VStringAlignment.Near || dstText.HAlign == VStringAlignment.Justify) && !dstText.IsRTL) || (dstText.HAlign == VStringAlignment.Far && dstText.IsRTL))
            {
                // Left-aligned or justified LTR text, and right-aligned RTL text, keep the left
                // edge and put the right edge at usedWith.
                minCorner.X = usedWith;
            }
            else
            {
                // Any other horizontal alignment centres the box on x = 0.
                minCorner.X = (usedWith / 2f);
                maxCorner.X = -(usedWith / 2f);
            }
            // Top keeps the top edge and puts the bottom at -usedHeight; Bottom keeps the bottom
            // edge and puts the top at usedHeight.
            if (dstText.VAlign == VerticalTextAlignment.Top)
            {
                maxCorner.Y = -usedHeight;
            }
            else if (dstText.VAlign == VerticalTextAlignment.Bottom)
            {
                minCorner.Y = usedHeight;
            }
            else if (dstText.VAlign == VerticalTextAlignment.Center)
            {
                // Center splits usedHeight evenly around y = 0.
                minCorner.Y = (usedHeight / 2f);
                maxCorner.Y = -(usedHeight / 2f);
            }
            else if (dstText.VAlign == VerticalTextAlignment.FirstLine)
            {
                // FirstLine scales the existing top edge by scaleY and places the bottom
                // usedHeight below it.
                minCorner.Y *= scaleY;
                maxCorner.Y = minCorner.Y - usedHeight;
            }
            else
            {
                // Any other vertical alignment scales the bottom edge and places the top
                // usedHeight above it.
                maxCorner.Y *= scaleY;
                minCorner.Y = maxCorner.Y + usedHeight;
            }
            dstText.SetLowLeftFront(maxCorner);
            dstText.SetUpRightRear(minCorner);

        }
        #endregion


        /// <summary>
        /// Value-type snapshot of the settings with their ranges normalised. Two snapshots are
        /// equal only when the source reference, the source resource and every field all match.
        /// </summary>
        struct PS : IResourcePSName
        {
            public VResourceRef<VResText> SourceText;
            public float Width;
            public float Height;
            public bool Active;
            public bool Proportional;
            public bool MindSizeLimit;
            public bool ReduceCharSpacing;
            public float MinWidthScale;
            public float MinHeightScale;
            public float CharSpacing;
            public bool IsDynamicBB;

            public override bool Equals(object obj)
            {
                if (!(obj is PS))
                    return false;
                PS ps = (PS)obj;
                // A mismatched reference returns false at once. The resources are compared only
                // when the other snapshot has one, and a null resource there counts as a match.
                if (!SourceText.Equals(ps.SourceText))
                    return false;
                bool resE = false;
                if (ps.SourceText.Resource != null)
                    resE = ps.SourceText.Resource.Equals(SourceText.Resource);
                else
                    resE = true;

                return (resE)
                    && ps.Width == Width
                    && ps.Height == Height
                    && ps.Active == Active
                    && ps.Proportional == Proportional
                    && ps.MindSizeLimit == MindSizeLimit
                    && ps.ReduceCharSpacing == ReduceCharSpacing
                    && ps.MinWidthScale == MinWidthScale
                    && ps.MinHeightScale == MinHeightScale
                    && ps.CharSpacing == CharSpacing
                    && ps.IsDynamicBB == IsDynamicBB;
            }
            /// <summary>
            /// Only SourceText, Width, Height and MinWidthScale feed the hash, and equal snapshots
            /// still hash alike because Equals checks all of these. For example, Width 4, Height 4
            /// and MinWidthScale 0.5 add 400 + 4000 + 5000 = 9400 to the reference hash.
            /// </summary>
            public override int GetHashCode()
            {
                int ret = SourceText.GetHashCode();
                return ret + (int)(
                    (Width * 100)
                    + (Height * 1000)
                    + (MinWidthScale * 10000));
            }
            /// <summary>
            /// Width and Height are clamped to at least 0. The minimum percentages are divided by
            /// 100 and kept within 0 to 1, so 150 becomes 1. CharSpacing is clamped to at most 0.
            /// </summary>
            public PS(VResText SourceText, float Width, float Height, bool Active, bool Proportional, bool MindSizeLimit, bool ReduceCharSpacing, float MinWidthScale, float MinHeightScale, float CharSpacing, bool IsDynamicBB)
            {
                this.SourceText = new VResourceRef<VResText>(SourceText);
                this.Width = Width;
                if (this.Width < 0)
                    this.Width = 0;
                this.Height = Height;
                if (this.Height < 0)
                    this.Height = 0;
                this.Active = Active;
                this.Proportional = Proportional;
                this.MindSizeLimit = MindSizeLimit;
                this.ReduceCharSpacing = ReduceCharSpacing;
                this.MinWidthScale = MinWidthScale / 100f;
                if (this.MinWidthScale < 0)
                    this.MinWidthScale = 0;
                else if (this.MinWidthScale > 1)
                    this.MinWidthScale = 1;
                this.MinHeightScale = MinHeightScale / 100f;
                if (this.MinHeightScale < 0)
                    this.MinHeightScale = 0;
                else if (this.MinHeightScale > 1)
                    this.MinHeightScale = 1;
                this.CharSpacing = CharSpacing;
                if (this.CharSpacing > 0)
                    this.CharSpacing = 0;
                this.IsDynamicBB = IsDynamicBB;
            }


            /// <summary>
            /// Returns the same fixed name for every parameter set.
            /// </summary>
            public string GetResourcePSName()
            {
                return string.Format("Text Effect ShrinkToFit");

            }



        }
    }
}
