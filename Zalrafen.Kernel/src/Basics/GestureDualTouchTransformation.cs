/*
 * Turns one or two touches on a scene object into a 2D translation, Z rotation and uniform scale
 * of that object. Touch events reach the nested ABS node: TouchHasBegun binds a primary and then a
 * secondary touch and records their local start points. TouchHasMoved turns displacement, angle
 * change and distance ratio into a delta in activeTransformation, but only after the projected
 * movement has crossed a pixel threshold. TouchHasEnded replays a last move and then releases or
 * promotes touches. UpdateUseMatrix combines completedTransformation with that delta, clamps it
 * and builds useMatrix, while ValidateComponent2 loads the editable settings and publishes the
 * final values back into X, Y, Rotation and Scaling.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using SlimDX;
using Vector2 = SlimDX.Vector2;
using Vector3 = SlimDX.Vector3;
using Vector4 = SlimDX.Vector4;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Every setting lives in a V-typed value object, and each public property only reads its Value
    /// or calls SetValue on it. The value object itself is what Serialize writes and what
    /// Deserialize replaces.
    /// </summary>
    [MetaData]
    public class GestureDualTouchTransformation : GestureObjectTransformable, IValueGenerator
    {
        /// <summary>
        /// The defaults given here match the DefaultValue attributes on the properties. Settings
        /// get BGroup.A | BGroup.Z and the four current values get BGroup.z. ValidateComponent2
        /// reads the settings when A is validated and writes the current values when Z is
        /// validated, adding z whenever one of them changes.
        /// </summary>
        public GestureDualTouchTransformation(VSite site, string name)
            : base(site, name)
        {
            // The enum is stored as its int value and cast back in the BehaviorTicksAffect
            // property and in ValidateComponent2.
            _BehaviorTicksAffect = new VInt32(  BGroup.A | BGroup.Z , (VComponent)this, (int)TickPropertyType.None);

            _ApplyTransformationCenter = new VBoolean(BGroup.A | BGroup.Z, (VComponent)this, true);
            _LimitsActive = new VBoolean(BGroup.A | BGroup.Z, (VComponent)this, false);
            _MinX = new VSingle(BGroup.A | BGroup.Z, (VComponent)this, -1.0f);
            _MaxX = new VSingle(BGroup.A | BGroup.Z, (VComponent)this,  1.0f);
            _MinY = new VSingle(BGroup.A | BGroup.Z, (VComponent)this, -1.0f);
            _MaxY = new VSingle(BGroup.A | BGroup.Z, (VComponent)this,  1.0f);
            _MinRotation = new VSingle(BGroup.A | BGroup.Z, (VComponent)this, -90.0f);
            _MaxRotation = new VSingle(BGroup.A | BGroup.Z, (VComponent)this,  90.0f);
            _MinScaling = new VSingle(BGroup.A | BGroup.Z, (VComponent)this, 0.1f);
            _MaxScaling = new VSingle(BGroup.A | BGroup.Z, (VComponent)this, 10.0f);
            _ResetX = new VSingle(BGroup.A | BGroup.Z, (VComponent)this, 0.0f);
            _ResetY = new VSingle(BGroup.A | BGroup.Z, (VComponent)this, 0.0f);
            _ResetAngle = new VSingle(BGroup.A | BGroup.Z, (VComponent)this, 0.0f);
            _ResetScale = new VSingle(BGroup.A | BGroup.Z, (VComponent)this, 1.0f);
            // The current values start as the identity transform: zero offset, zero angle and
            // scale 1.
            _X = new VSingle(BGroup.z, (VComponent)this, 0.0f);
            _Y = new VSingle(BGroup.z, (VComponent)this, 0.0f);
            _Rotation = new VSingle(BGroup.z, (VComponent)this, 0.0f);
            _Scaling = new VSingle(BGroup.z, (VComponent)this, 1.0f);

            _X.Favored = true;
            _Y.Favored = true;
            _Rotation.Favored = true;
            _Scaling.Favored = true;
        }

        #region Variables, Properties

        /// <summary>
        /// RotationStartZ is the angle of the line between the two touches when the secondary touch
        /// began, or when the movement threshold was last reached. TouchHasMoved subtracts it from
        /// RotationCurrentZ to get the rotation delta rz. Both are set to 0 while only a primary
        /// touch is bound.
        /// </summary>
        private float RotationStartZ
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the latest angle from MapLocalPointToRadialMapping. Each two-touch move passes it
        /// back in as the previous angle and then overwrites it with the result.
        /// </summary>
        private float RotationCurrentZ
        {
            get;
            set;
        }

        /// <summary>
        /// Backing value objects for the public properties; Deserialize reassigns every one of them
        /// from the stream.
        /// </summary>
        protected VInt32 _BehaviorTicksAffect;
        protected VBoolean _ApplyTransformationCenter;
        protected VBoolean _LimitsActive;
        protected VSingle _MinX;
        protected VSingle _MaxX;
        protected VSingle _MinY;
        protected VSingle _MaxY;
        protected VSingle _MinRotation;
        protected VSingle _MaxRotation;
        protected VSingle _MinScaling;
        protected VSingle _MaxScaling;
        protected VSingle _ResetX;
        protected VSingle _ResetY;
        protected VSingle _ResetAngle;
        protected VSingle _ResetScale;          
        protected VSingle _X;
        protected VSingle _Y;
        protected VSingle _Rotation;            
        protected VSingle _Scaling;

        /// <summary>Assigns, if the behavior is to effect the TickPositionX</summary>
        [VCategory("Behavior")]
        [System.ComponentModel.DefaultValue(GestureObjectTransformable.TickPropertyType.None)]
        public GestureObjectTransformable.TickPropertyType BehaviorTicksAffect
        {
            // Stored as an int; the cast maps it back onto TickPropertyType.
            get { return (TickPropertyType)_BehaviorTicksAffect.Value; }
            set { _BehaviorTicksAffect.SetValue((int)value); }
        }

        /// <summary>
        /// ValidateComponent2 copies this into ApplyTouchCenter. When it is true, a second touch
        /// records the offset from the object origin to the touch midpoint, and UpdateUseMatrix
        /// corrects the translation so rotation and scaling turn about that midpoint.
        /// </summary>
        [VCategory("Behavior"), System.ComponentModel.DefaultValue(true), Sort(5, 0)]
        public bool ApplyTransformationCenter
        {
            get { return _ApplyTransformationCenter.Value; }
            set { _ApplyTransformationCenter.SetValue(value); }
        }
        /// <summary>
        /// When false, ValidateComponent2 leaves the base class's limit fields untouched and
        /// UpdateUseMatrix skips all clamping.
        /// </summary>
        [VCategory("Limits")]
        [System.ComponentModel.DefaultValue(false)]
        [Sort(0)]
        public bool LimitsActive
        {
            get { return _LimitsActive.Value; }
            set { _LimitsActive.SetValue(value); }
        }
        /// <summary>
        /// The X, Y, rotation and scaling limits below are copied into posXMinimum and the related
        /// fields only while LimitsActive is true. Limits edited while it is off take effect once
        /// it is switched on and group A is validated again.
        /// </summary>
        [VCategory("Limits")]
        [System.ComponentModel.DefaultValue(-1.0f)]
        [Sort(1)]
        public float MinX
        {
            get { return _MinX.Value; }
            set { _MinX.SetValue(value); }
        }
        [VCategory("Limits")]
        [System.ComponentModel.DefaultValue(1.0f)]
        [Sort(2)]
        public float MaxX
        {
            get { return _MaxX.Value; }
            set { _MaxX.SetValue(value); }
        }
        [VCategory("Limits")]
        [System.ComponentModel.DefaultValue(-1.0f)]
        [Sort(3)]
        public float MinY
        {
            get { return _MinY.Value; }
            set { _MinY.SetValue(value); }
        }
        [VCategory("Limits")]
        [System.ComponentModel.DefaultValue( 1.0f)]
        [Sort(4)]
        public float MaxY
        {
            get { return _MaxY.Value; }
            set { _MaxY.SetValue(value); }
        }
        /// <summary>
        /// These bounds clamp the summed Z angle. TouchHasMoved treats that angle as degrees when
        /// it converts it with PI/180.
        /// </summary>
        [VCategory("Limits")]
        [System.ComponentModel.DefaultValue(-90.0f)]
        [Sort(5)]
        public float MinRotation
        {
            get { return _MinRotation.Value; }
            set { _MinRotation.SetValue(value); }
        }
        [VCategory("Limits")]
        [System.ComponentModel.DefaultValue( 90.0f)]
        [Sort(6)]
        public float MaxRotation
        {
            get { return _MaxRotation.Value; }
            set { _MaxRotation.SetValue(value); }
        }
        /// <summary>
        /// The scaling bounds clamp the product of the completed and active scale, not the delta of
        /// a single gesture.
        /// </summary>
        [VCategory("Limits")]
        [System.ComponentModel.DefaultValue(0.1f)]
        [Sort(7)]
        public float MinScaling
        {
            get { return _MinScaling.Value; }
            set { _MinScaling.SetValue(value); }
        }
        [VCategory("Limits")]
        [System.ComponentModel.DefaultValue(10.0f)]
        [Sort(8)]
        public float MaxScaling
        {
            get { return _MaxScaling.Value; }
            set { _MaxScaling.SetValue(value); }
        }
        /// <summary>
        /// Copied into posXReset, posYReset, rotZReset and scaleAllReset. If any of the four
        /// changes while a reset animation is running, ValidateComponent2 sets startResetAnimation.
        /// </summary>
        [VCategory("Reset")]
        [System.ComponentModel.DefaultValue(0.0f)]
        [Sort(5)]
        public float ResetX
        {
            get { return _ResetX.Value; }
            set { _ResetX.SetValue(value); }
        }
        [VCategory("Reset")]
        [System.ComponentModel.DefaultValue(0.0f)]
        [Sort(6)]
        public float ResetY
        {
            get { return _ResetY.Value; }
            set { _ResetY.SetValue(value); }
        }
        [VCategory("Reset")]
        [System.ComponentModel.DefaultValue(0.0f)]
        [Sort(7)]
        public float ResetAngle
        {
            get { return _ResetAngle.Value; }
            set { _ResetAngle.SetValue(value); }
        }
        [VCategory("Reset")]
        [System.ComponentModel.DefaultValue(1.0f)]
        [Sort(8)]
        public float ResetScale
        {
            get { return _ResetScale.Value; }
            set { _ResetScale.SetValue(value); }
        }
        /// <summary>
        /// X, Y, Rotation and Scaling are outputs that bindings can read. ValidateComponent2
        /// overwrites them from TranslationFinalX, TranslationFinalY, RotationFinalZ and
        /// ScaleFinalAll, and OnDeserialization rebuilds activeTransformation from them.
        /// </summary>
        [VCategory("Current")]
        [VBindable(VBindableSupport.Source)]
        [System.ComponentModel.DefaultValue(0.0f)]
        public float X
        {
            get { return _X.Value; }
            set { _X.SetValue(value); }
        }
        [VCategory("Current")]
        [VBindable(VBindableSupport.Source)]
        [System.ComponentModel.DefaultValue(0.0f)]
        public float Y
        {
            get { return _Y.Value; }
            set { _Y.SetValue(value); }
        }
        [VCategory("Current")]
        [VBindable(VBindableSupport.Source)]
        [System.ComponentModel.DefaultValue(0.0f)]
        public float Rotation
        {
            get { return _Rotation.Value; }
            set { _Rotation.SetValue(value); }
        }
        [VCategory("Current")]
        [VBindable(VBindableSupport.Source)]
        [System.ComponentModel.DefaultValue(1.0f)]
        public float Scaling
        {
            get { return _Scaling.Value; }
            set { _Scaling.SetValue(value); }
        }
        /// <summary>
        /// Snapshot of ApplyTransformationCenter taken when group A is validated. The ABS handlers
        /// and UpdateUseMatrix read this snapshot, not the property.
        /// </summary>
        private bool ApplyTouchCenter
        {
            get;
            set;
        }

        /// <summary>
        /// Evaluates to true exactly when a primary touch is bound. A secondary touch is only set
        /// while a primary exists, because TouchHasBegun fills primary first and TouchHasEnded
        /// promotes the secondary when the primary ends.
        /// </summary>
        public override bool IsGestureActive
        {
            get { return PrimaryActiveTouch != null || (PrimaryActiveTouch != null && SecondaryActiveTouch !=null); }
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Serialize this element
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // The base data is written first, then a version tag, then the fields in a fixed order
            // that Deserialize must read in exactly the same sequence.
            base.Serialize(serializer, context);
            // Version 3 streams end with ApplyTransformationCenter. Deserialize reads that last
            // field only when the stored version is above 2.
            serializer.WriteVersion(3);
            serializer.Write(_BehaviorTicksAffect);
            serializer.Write(_LimitsActive);
            serializer.Write(_MinX);
            serializer.Write(_MaxX);
            serializer.Write(_MinY);
            serializer.Write(_MaxY);
            serializer.Write(_MinRotation);
            serializer.Write(_MaxRotation);
            serializer.Write(_MinScaling);
            serializer.Write(_MaxScaling);

            serializer.Write(_X);
            serializer.Write(_Y);
            serializer.Write(_Rotation);
            serializer.Write(_Scaling);

            serializer.Write(_ResetX);
            serializer.Write(_ResetY);
            serializer.Write(_ResetAngle);
            serializer.Write(_ResetScale);

            serializer.Write(_ApplyTransformationCenter);
        }

        /// <summary>
        /// Deserialize this element.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // ReadVersion returns the version stored in the stream. Any value up to 2 marks a
            // stream that stops after the reset values.
            byte ver = deserializer.ReadVersion(3);

            _BehaviorTicksAffect = (VInt32)deserializer.ReadObject();

            _LimitsActive = (VBoolean)deserializer.ReadObject();
            _MinX = (VSingle)deserializer.ReadObject();
            _MaxX = (VSingle)deserializer.ReadObject();
            _MinY = (VSingle)deserializer.ReadObject();
            _MaxY = (VSingle)deserializer.ReadObject();
            _MinRotation = (VSingle)deserializer.ReadObject();
            _MaxRotation = (VSingle)deserializer.ReadObject();
            _MinScaling = (VSingle)deserializer.ReadObject();
            _MaxScaling = (VSingle)deserializer.ReadObject();

            _X = (VSingle)deserializer.ReadObject();
            _Y = (VSingle)deserializer.ReadObject();
            _Rotation = (VSingle)deserializer.ReadObject();
            _Scaling = (VSingle)deserializer.ReadObject();

            _ResetX = (VSingle)deserializer.ReadObject();
            _ResetY = (VSingle)deserializer.ReadObject();
            _ResetAngle = (VSingle)deserializer.ReadObject();
            _ResetScale = (VSingle)deserializer.ReadObject();

            if (ver <= 2)
            {
                // Streams of version 2 or lower get a new VBoolean set to false, unlike the
                // constructor default of true. Objects loaded from such streams therefore do not
                // pivot on the touch midpoint until the setting is changed.
                _ApplyTransformationCenter = new VBoolean(Zalrafen.Kernel.CModel.BGroup.A | Zalrafen.Kernel.CModel.BGroup.Z, this, false); //false dummy
                return;
            }
            _ApplyTransformationCenter = (VBoolean)deserializer.ReadObject();
        }

        /// <summary>
        /// Called after the object has been deserialized.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            // Rebuilds activeTransformation from the loaded current values, so the object shows
            // its saved pose. It then passes that transformation to FlushTransformation, the same
            // call the touch handlers make before starting a new gesture segment.
            base.OnDeserialization(sender);

            activeTransformation.SetToIdentity();
            activeTransformation.XPos = _X.Value;
            activeTransformation.YPos = _Y.Value;
            activeTransformation.ZRot = _Rotation.Value;
            activeTransformation.ScaleAll = _Scaling.Value;

            FlushTransformation();
        }

        #endregion

        #region Validation
        /// <summary>
        /// When group A is validated, the editable settings are copied into the base class's
        /// working fields before the base validation runs. When group Z is validated, the base
        /// class's final values are written back into the bindable current values.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                tickProperty = (TickPropertyType)_BehaviorTicksAffect.Value;
                useLimits = _LimitsActive.Value;
                // The limit fields are refreshed only while limits are on; otherwise they keep
                // whatever they last held.
                if (useLimits)
                {
                    posXMinimum   = _MinX.Value;
                    posXMaximum   = _MaxX.Value;
                    posYMinimum   = _MinY.Value;
                    posYMaximum   = _MaxY.Value;
                    rotZMinimum   = _MinRotation.Value;
                    rotZMaximum   = _MaxRotation.Value;
                    scaleAllMinimum = _MinScaling.Value;
                    scaleAllMaximum = _MaxScaling.Value;
                }

                // The comparison must run before the assignments below, otherwise it would always
                // see equal values. For example, changing ResetX from 0 to 0.5 during an animation
                // makes _ResetX.Value differ from posXReset and restarts the animation.
                if (isResetAnimationActive)
                {
                    if (_ResetX.Value != posXReset || _ResetY.Value != posYReset || _ResetAngle.Value != rotZReset || _ResetScale.Value != scaleAllReset)
                    {
                        startResetAnimation = true;
                    }
                }
                posXReset = _ResetX.Value;
                posYReset = _ResetY.Value;
                rotZReset = _ResetAngle.Value;
                scaleAllReset = _ResetScale.Value;

                ApplyTouchCenter = _ApplyTransformationCenter.Value;
            }

            // Runs after the settings above are in place; its returned groups decide whether the
            // current values are published.
            groups = base.ValidateComponent2(renderer, device, groups);

            //set position + rotation
            if ((groups & BGroup.Z) != 0)
            {
                // Each SetValue that returns true adds BGroup.z, so one changed value is enough to
                // report z to the caller.
                if (_X.SetValue(TranslationFinalX))
                {
                    groups |= BGroup.z;
                }
                if (_Y.SetValue(TranslationFinalY))
                {
                    groups |= BGroup.z;
                }
                if (_Rotation.SetValue(RotationFinalZ))
                {
                    groups |= BGroup.z;
                }
                if (_Scaling.SetValue(ScaleFinalAll))
                {
                    groups |= BGroup.z;
                }
            }

            return groups;
        }

        /// <summary>
        /// Clears both touch bindings and their recorded local positions, so the next TouchHasBegun
        /// flushes and binds a fresh primary touch.
        /// </summary>
        protected override void OnGestureReset()
        {
            base.OnGestureReset();

            Vector3 vecZero = new Vector3(0, 0, 0);
            PrimaryTouchLocalPositionCurrent = vecZero;
            PrimaryTouchLocalPositionStart = vecZero;
            vecZero = new Vector3(0, 0, 0);
            SecondaryTouchLocalPositionCurrent = vecZero;
            SecondaryTouchLocalPositionStart = vecZero;
            PrimaryActiveTouch = SecondaryActiveTouch = null;
        }

        /// <summary>
        /// Positions and angles are summed from completedTransformation and activeTransformation,
        /// while scales are multiplied. For example, a completed scale of 2 and an active scale of
        /// 1.5 give 3, which becomes 2.5 when limits are on with MaxScaling 2.5.
        /// </summary>
        protected override void UpdateUseMatrix()
        {
            bool hasTranslation = true;
            bool hasRotation = true;
            bool hasScaling = true;

            float xResult = (completedTransformation.XPos + activeTransformation.XPos);
            float yResult = (completedTransformation.YPos + activeTransformation.YPos);
            float zResult = (completedTransformation.ZPos + activeTransformation.ZPos);

            float xRotResult = (completedTransformation.XRot + activeTransformation.XRot);
            float yRotResult = (completedTransformation.YRot + activeTransformation.YRot);
            float zRotResult = (completedTransformation.ZRot + activeTransformation.ZRot);

            float scaleResult = (completedTransformation.ScaleAll * activeTransformation.ScaleAll);

            //Limits:
            if (this.useLimits)
            {
                xResult = Math.Max(posXMinimum, Math.Min(posXMaximum, (xResult)));
                yResult = Math.Max(posYMinimum, Math.Min(posYMaximum, (yResult)));
                zResult = Math.Max(posZMinimum, Math.Min(posZMaximum, (zResult)));

                xRotResult = Math.Max(rotXMinimum, Math.Min(rotXMaximum, (xRotResult)));
                yRotResult = Math.Max(rotYMinimum, Math.Min(rotYMaximum, (yRotResult)));
                zRotResult = Math.Max(rotZMinimum, Math.Min(rotZMaximum, (zRotResult)));

                scaleResult = Math.Max(scaleAllMinimum, Math.Min(scaleAllMaximum, (scaleResult)));
            }

            // Exact float comparisons pick which parts are present. Only a result of exactly zero,
            // or a scale of exactly 1, drops a part.
            if (xResult == 0.0f && yResult == 0.0f && zResult == 0.0f)
            {
                hasTranslation = false;
            }
            if (xRotResult == 0.0f && yRotResult == 0.0f && zRotResult == 0.0f)
            {
                hasRotation = false;
            }
            if (scaleResult == 1.0f)
            {
                hasScaling = false;
            }

            // With nothing to apply, the matrix is set to identity and flagged as such, so callers
            // can skip it.
            if (!hasTranslation && !hasRotation && !hasScaling)
            {
                useMatrix = Matrix.Identity;
                useMatrixIsIdentity = true;
                MatrixRequiresUpdate = false;
            }
            else
            {
                useMatrixIsIdentity = false;

                // A single-part transform gets the matching simple SlimDX matrix. Any mix of parts
                // uses Matrix.Transformation, which applies scale, then rotation, then
                // translation.
                if (hasRotation == false && hasScaling == false)
                {
                    useMatrix = Matrix.Translation(xResult, yResult, zResult);
                }
                else if (hasTranslation == false && hasScaling == false)
                {
                    // Yaw, pitch and roll are the Y, X and Z angles. Each is divided by
                    // TransformationData.RAD before it reaches SlimDX, which takes radians.
                    useMatrix = Matrix.RotationYawPitchRoll(
                        yRotResult / TransformationData.RAD,
                        xRotResult / TransformationData.RAD,
                        zRotResult / TransformationData.RAD);
                }
                else if (hasTranslation == false && hasRotation == false)
                {
                    useMatrix = Matrix.Scaling(scaleResult, scaleResult, scaleResult);
                }
                else
                {
                    useMatrix = Matrix.Transformation(Vector3.Zero, Quaternion.Identity,
                        new Vector3(scaleResult, scaleResult, scaleResult),
                        Vector3.Zero,
                        Quaternion.RotationYawPitchRoll(
                        yRotResult / TransformationData.RAD,
                        xRotResult / TransformationData.RAD,
                        zRotResult / TransformationData.RAD),
                        new Vector3(xResult, yResult, zResult));

                    //Apply touch center 2D
                    if (ApplyTouchCenter && activeTransformation.TransfOffset != Vector3.Zero)
                    {
                        //Undo targeted translation
                        //Rotate ctrlsObjDist
                        Matrix undoTarget = Matrix.RotationYawPitchRoll(
                            activeTransformation.YRot / TransformationData.RAD,
                            activeTransformation.XRot / TransformationData.RAD,
                            activeTransformation.ZRot / TransformationData.RAD
                        );
                        // TransfOffset is ctrlObjDist, the object origin minus the touch midpoint.
                        // Rotating it by the active rotation and subtracting the original gives
                        // the shift that keeps the midpoint in place. For example, an offset of
                        // (1,0,0) under a quarter turn that maps (1,0,0) to (0,1,0) yields a shift
                        // of (-1,1,0).
                        Vector3 vec = activeTransformation.TransfOffset;
                        // SlimDX returns a Vector4 here; only its xyz part is used.
                        Vector4 vecOffsetV4 = Vector3.Transform(vec, undoTarget);
                        Vector3 vecOffsetUntargeted = new Vector3(vecOffsetV4.X, vecOffsetV4.Y, vecOffsetV4.Z);
                        //Remove remaining residuals (-Distance)
                        Vector3 vecResult = vecOffsetUntargeted - vec;

                        //Undo scale & limit scaling
                        if (activeTransformation.ScaleAll != 1.0f)
                        {
                            // Inside the strict scaling bounds, the active scale is used as it is.
                            if (scaleResult > scaleAllMinimum && scaleResult < scaleAllMaximum)
                            {
                                vecResult *= activeTransformation.ScaleAll;
                                Vector3 vecPropO = activeTransformation.TransfOffset * activeTransformation.ScaleAll;
                                vecResult += vecPropO - activeTransformation.TransfOffset;
                            }
                            else
                            {
                                // At or beyond a bound, the scale actually reached after clamping
                                // is used instead. For example, with a completed scale of 2 and a
                                // result clamped to 2.5, fScale2 is 1.25 rather than the requested
                                // 1.5.
                                float fScale2 = scaleResult / completedTransformation.ScaleAll;
                                vecResult *= fScale2;
                                Vector3 vecPropO = activeTransformation.TransfOffset * fScale2;
                                vecResult += vecPropO - activeTransformation.TransfOffset;
                            }
                        }

                        float x = vecResult.X;
                        float y = vecResult.Y;
                        float z = vecResult.Z;

                        //Limits:
                        if (this.useLimits)
                        {
                            // x becomes x1 − xResult, so the final position xResult + x stays
                            // inside the limits. For example, with xResult 0.8, a correction of
                            // 0.5 and MaxX 1, x1 is 1 and the correction shrinks to 0.2.
                            float x1 = Math.Max(posXMinimum, Math.Min(posXMaximum, (x + xResult)));
                            float y1 = Math.Max(posYMinimum, Math.Min(posYMaximum, (y + yResult)));
                            float z1 = Math.Max(posZMinimum, Math.Min(posZMaximum, (z + zResult)));

                            x -= x + xResult - x1;
                            y -= y + yResult - y1;
                            z -= z + zResult - z1;
                        }
                        // The correction is stored in the XPosRot fields and added to the
                        // translation row of the row-major SlimDX matrix.
                        activeTransformation.XPosRot = x;
                        activeTransformation.YPosRot = y;
                        activeTransformation.ZPosRot = z;

                        useMatrix.M41 += activeTransformation.XPosRot;
                        useMatrix.M42 += activeTransformation.YPosRot;
                        useMatrix.M43 += activeTransformation.ZPosRot;
                    }
                }
                // Cleared on both the identity and non-identity paths, so the matrix is rebuilt
                // only after TouchHasMoved sets the flag again.
                MatrixRequiresUpdate = false;
            }

            // When motion has been applied, the bounding box and the abs nodes for the Gesture
            // group become stale, so both are invalidated.
            if (this.CachedBehaviorMotionApplied)
            {
                this.haveBB = false;
                if (this.absNodes != null)
                {
                    this.absNodes.Invalidate(AbsGroup.Gesture);
                    this.absNodes.InvalidateRevNodes();
                }
            }
        }

        #endregion

        #region ABS
        /// <summary>
        /// Supplies the nested ABS node that receives this object's touch events.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        //Main gesture code here, called by renderer
        new private class ABS : GestureObjectTransformable.ABS
        {
            /// <summary>
            /// Typed reference to the owning gesture. Through it the handlers read and write the
            /// touch bindings, local positions and activeTransformation.
            /// </summary>
            GestureDualTouchTransformation gestureNode;
            public ABS(GestureDualTouchTransformation gesture)
                : base(gesture)
            {
                gestureNode = gesture;
            }
            /// <summary>
            /// A touch is bound to this gesture only while it sits in the primary or secondary
            /// slot.
            /// </summary>
            public override bool HasBoundTouch(Touch touch)
            {
                return (touch == gestureNode.PrimaryActiveTouch || touch == gestureNode.SecondaryActiveTouch);
            }
            /// <summary>
            /// The slots are cleared before the base release runs.
            /// </summary>
            public override void ReleaseAllTouches()
            {
                gestureNode.PrimaryActiveTouch = null;
                gestureNode.SecondaryActiveTouch = null;
                base.ReleaseAllTouches();
            }
            //Detects What touch types this gesture detects
            public override bool CanHandleTouchType(Touch.TouchType type, TouchGroup touchGroup, TouchMethodEnum touchMethod)
            {
                // Rejects touches whose group has no bit in common with GroupFilter. Once a
                // primary touch is bound, only touches of the same type are accepted, so a
                // controller touch and a non-controller touch are never paired.
                if ((gestureNode.GroupFilter & touchGroup) == 0)
                {
                    return false;
                }
                if (gestureNode.PrimaryActiveTouch != null)
                {
                    if (type != gestureNode.PrimaryActiveTouch.Type)
                    {
                        return false;
                    }
                }
                return true;
            }

            //The Local Offset position is where the mouse hit the gesture object initially
            bool bIsTouchEnding = false; //Hack for release endings
            /// <summary>
            /// Controller positions are tracked separately because controller scaling uses the
            /// distance between controllers, not between the mapped local points.
            /// </summary>
            SlimDX.Vector3 primaryCtrlPos;
            SlimDX.Vector3 secondaryCtrlPos;

            /// <summary>
            /// Controller distance when the secondary touch began. Zero is logged and leaves
            /// controller scaling at 1.
            /// </summary>
            float initCtrlDist;

            /// <summary>
            /// Set only when a secondary touch begins with ApplyTouchCenter on, and otherwise keeps
            /// its previous value. UpdateUseMatrix reads it, through TransfOffset, only when
            /// ApplyTouchCenter is true.
            /// </summary>
            SlimDX.Vector3 ctrlObjDist = SlimDX.Vector3.Zero;

            protected override void TouchHasBegun(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                // When IsTouchWhileResetAllowed returns false, the touch is ignored entirely and
                // the base handler is not called either.
                if (!gestureNode.IsTouchWhileResetAllowed())
                {
                    return;
                }

                //Enabled/disable logic
                if (gestureNode.PrimaryActiveTouch == null && gestureNode.SecondaryActiveTouch == null)
                {
                    // A brand-new gesture starts by flushing whatever active transformation is
                    // left from before.
                    gestureNode.FlushTransformation();
                }

                if (gestureNode.PrimaryActiveTouch == null)
                {
                    // The first touch becomes primary; its mapped local point is both start and
                    // current position.
                    gestureNode.PrimaryActiveTouch = teEntry.Touch;

                    //Map screen region to local plane

                    UpdateLocalPlaneOffsets(teEntry.WorldPosition);
                    SlimDX.Vector3 localPoint;
                    MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XY, out localPoint);
                    gestureNode.PrimaryTouchLocalPositionStart = localPoint;
                    gestureNode.PrimaryTouchLocalPositionCurrent = localPoint;

                    // A single touch never rotates, so both angles restart at 0.
                    gestureNode.RotationStartZ = gestureNode.RotationCurrentZ = 0;
                    if (teEntry.Type == Touch.TouchType.Controller)
                    {
                        primaryCtrlPos = teEntry.ControllerPosition;
                    }
                    
                }
                else
                if (gestureNode.SecondaryActiveTouch == null)
                {
                    // The flush keeps the one-finger drag done so far, and the two-finger delta
                    // then starts from zero. The primary start is rebased to its current point for
                    // the same reason.
                    gestureNode.SecondaryActiveTouch = teEntry.Touch;
                    gestureNode.FlushTransformation();

                    //basically same code as above
                    SlimDX.Vector3 localPoint;
                    MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XY, out localPoint);
                    gestureNode.PrimaryTouchLocalPositionStart = gestureNode.PrimaryTouchLocalPositionCurrent;
                    gestureNode.SecondaryTouchLocalPositionStart = localPoint;
                    gestureNode.SecondaryTouchLocalPositionCurrent = localPoint;

                    float newZ;
                    // The angle of the vector from the secondary to the primary point is the
                    // reference that later rotation deltas are measured against.
                    MapLocalPointToRadialMapping(gestureNode.PrimaryTouchLocalPositionCurrent.X - gestureNode.SecondaryTouchLocalPositionCurrent.X, gestureNode.PrimaryTouchLocalPositionCurrent.Y - gestureNode.SecondaryTouchLocalPositionCurrent.Y, 0.0f, out newZ);

                    gestureNode.RotationStartZ = gestureNode.RotationCurrentZ = newZ;

                    //Set offset to mid point
                    if (gestureNode.ApplyTouchCenter)
                    {
                        // Position in Local Space
                        float fMidX = (gestureNode.PrimaryTouchLocalPositionCurrent.X + gestureNode.SecondaryTouchLocalPositionStart.X) / 2.0f;
                        // The midpoint uses the secondary start point, which equals its current
                        // point at this moment.
                        float fMidY = (gestureNode.PrimaryTouchLocalPositionCurrent.Y + gestureNode.SecondaryTouchLocalPositionStart.Y) / 2.0f;
                        
                        //Get local transformation
                        Matrix startWorld = this.RetrieveAbsoluteWorldMatrix(false);
                        // ctrlObjDist is the translation row of the absolute world matrix minus
                        // the midpoint, with Z forced to 0.
                        ctrlObjDist = new SlimDX.Vector3(startWorld.M41 - fMidX, startWorld.M42 - fMidY, 0);
                    }

                    if (teEntry.Type == Touch.TouchType.Controller)
                    {
                        secondaryCtrlPos = teEntry.ControllerPosition;
                        // The initial controller distance is the denominator for controller
                        // scaling in TouchHasMoved.
                        initCtrlDist = SlimDX.Vector3.Distance(primaryCtrlPos, secondaryCtrlPos);

                        if(initCtrlDist == 0)
                        {
                            VLog.Error(this.gestureNode, SR.E20601, VPopup.Never);
                        }
                    }


                }

                // The base handler runs for every accepted touch, including a third one that takes
                // neither slot.
                base.TouchHasBegun(renderer, teEntry);
            }
            protected override void TouchHasMoved(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry)
            {
                //Check if touch is GestureObject's touch
                Touch currentTouch = teEntry.Touch;

                // A touch not bound to this gesture is passed on to the base handler unchanged.
                if (currentTouch != gestureNode.PrimaryActiveTouch && currentTouch != gestureNode.SecondaryActiveTouch)
                {
                    //Stop the event propagation by not calling the event on the children.
                    base.TouchHasMoved(renderer, teEntry);
                    return;
                }

                // The identity delta: zero offsets and angles, scale 1. It stays so when no branch
                // below applies or the mapping fails.
                float x = 0;
                float y = 0;
                float z = 0;
                float rx = 0;
                float ry = 0;
                float rz = 0;
                float s = 1;

                // With only a primary touch bound, the delta is a pure translation of current
                // minus start. If mapping fails, x and y stay 0 for this event.
                if (currentTouch == gestureNode.PrimaryActiveTouch && gestureNode.SecondaryActiveTouch == null)
                {
                    SlimDX.Vector3 localPoint;
                    if (MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XY, out localPoint))
                    {
                        gestureNode.PrimaryTouchLocalPositionCurrent = localPoint;

                        x = gestureNode.PrimaryTouchLocalPositionCurrent.X - gestureNode.PrimaryTouchLocalPositionStart.X;
                        y = gestureNode.PrimaryTouchLocalPositionCurrent.Y - gestureNode.PrimaryTouchLocalPositionStart.Y;
                    }

                    if (teEntry.Type == Touch.TouchType.Controller)
                    {
                        primaryCtrlPos = teEntry.ControllerPosition;
                    }
                }
                else
                if (gestureNode.PrimaryActiveTouch != null && gestureNode.SecondaryActiveTouch != null)
                {
                    // The moving touch's current point is updated; the other touch keeps its last
                    // known point.
                    if (currentTouch == gestureNode.PrimaryActiveTouch || currentTouch == gestureNode.SecondaryActiveTouch)
                    {
                        //Get Screen region
                        SlimDX.Vector3 localPoint;
                        if (MapTouchToLocalPlane(renderer.Device, teEntry, MappingPlane.XY, out localPoint))
                        {
                            if(currentTouch == gestureNode.PrimaryActiveTouch)
                            {
                                gestureNode.PrimaryTouchLocalPositionCurrent = localPoint;

                                if (teEntry.Type == Touch.TouchType.Controller)
                                {
                                    primaryCtrlPos = teEntry.ControllerPosition;
                                }
                            }
                            else
                            {
                                gestureNode.SecondaryTouchLocalPositionCurrent = localPoint;

                                if (teEntry.Type == Touch.TouchType.Controller)
                                {
                                    secondaryCtrlPos = teEntry.ControllerPosition;
                                }
                            }


                            // The translation is the average of both displacements. For example,
                            // primary +2 in X and secondary 0 gives x = 1.
                            x = 0.5f * ((gestureNode.PrimaryTouchLocalPositionCurrent.X - gestureNode.PrimaryTouchLocalPositionStart.X) +
                                (gestureNode.SecondaryTouchLocalPositionCurrent.X - gestureNode.SecondaryTouchLocalPositionStart.X));

                            y = 0.5f * ((gestureNode.PrimaryTouchLocalPositionCurrent.Y - gestureNode.PrimaryTouchLocalPositionStart.Y) +
                                (gestureNode.SecondaryTouchLocalPositionCurrent.Y - gestureNode.SecondaryTouchLocalPositionStart.Y));

                            float newZ;
                            // The previous angle is passed in and the result replaces it; rz is
                            // the change since RotationStartZ.
                            MapLocalPointToRadialMapping(
                                gestureNode.PrimaryTouchLocalPositionCurrent.X - gestureNode.SecondaryTouchLocalPositionCurrent.X,
                                gestureNode.PrimaryTouchLocalPositionCurrent.Y - gestureNode.SecondaryTouchLocalPositionCurrent.Y,
                                gestureNode.RotationCurrentZ, 
                                out newZ);

                            gestureNode.RotationCurrentZ = newZ;

                            rz = gestureNode.RotationCurrentZ - gestureNode.RotationStartZ;

                            if (teEntry.Type != Touch.TouchType.Controller)
                            {
                                // Scale is the ratio of the current to the starting touch
                                // distance. For example, touches that started 4 apart and are now
                                // 6 apart give s = 1.5.
                                s = SlimDX.Vector3.Distance(gestureNode.PrimaryTouchLocalPositionCurrent, gestureNode.SecondaryTouchLocalPositionCurrent) / SlimDX.Vector3.Distance(gestureNode.PrimaryTouchLocalPositionStart, gestureNode.SecondaryTouchLocalPositionStart);
                            }
                            else if(initCtrlDist != 0)
                            {
                                // For controller events, the controller distance is used when
                                // initCtrlDist is nonzero; otherwise s stays 1.
                                s = SlimDX.Vector3.Distance(primaryCtrlPos, secondaryCtrlPos) / initCtrlDist;
                            }

                        }
                    }
                }

                // The threshold test runs only until the gesture locks in. While TouchHasEnded
                // replays an event, bIsTouchEnding is true and this block is skipped.
                if (!bIsTouchEnding && !gestureNode.IsGestureProcessing)
                {
                    //Compute world coordinates of recorded start and current position
                    float mapXStart = gestureNode.ComputeResultTranslationX(0);
                    float mapYStart = gestureNode.ComputeResultTranslationY(0);
                    float rotZStart = gestureNode.ComputeResultRotationZ(0);

                    // Each ComputeResult call is made with a zero delta and with the current
                    // delta, so the start and end values differ only by the movement of this
                    // gesture.
                    float mapXEnd = gestureNode.ComputeResultTranslationX(x);
                    float mapYEnd = gestureNode.ComputeResultTranslationY(y);
                    float rotZEnd = gestureNode.ComputeResultRotationZ(rz);
                    float scaleEnd = gestureNode.ComputeResultScaling(s);

                    // Built from the end values only; it is combined with world, view and
                    // projection into the matrix used for both projections.
                    Matrix localMatrix = Matrix.Transformation(
                        new Vector3(0.0f, 0.0f, 0.0f), Quaternion.Identity,
                        new Vector3(scaleEnd, scaleEnd, scaleEnd), 
                        new Vector3(0.0f, 0.0f, 0.0f), 
                        Quaternion.RotationYawPitchRoll(0.0f, 0.0f, rotZEnd / TransformationData.RAD),
                        new Vector3(mapXEnd, mapYEnd, 0.0f));

                    Matrix worldMatrix = this.RetrieveAbsoluteWorldMatrix(true);
                    Matrix projMatrix = this.RetrieveAbsoluteProjectionMatrix(true, renderer.Device);
                    Matrix viewMatrix = this.RetrieveAbsoluteViewMatrix(true);
                    // SlimDX multiplies row vectors, so the order is local, then world, then view,
                    // then projection.
                    Matrix completedMatrix = Matrix.Multiply(localMatrix, Matrix.Multiply(worldMatrix, Matrix.Multiply(viewMatrix, projMatrix)));

                    Viewport viewport;

                    // Controller touches are measured against VR_THRES_VP instead of the
                    // renderer's viewport.
                    if(teEntry.Type != Touch.TouchType.Controller)
                    {
                        viewport = this.RetrieveAbsoluteViewport(true, renderer.Device, false); //Retrieve complete transformation
                    }
                    else
                    {
                        viewport = VR_THRES_VP;
                    }

                    // The project configuration supplies the threshold in pixels. With 0, any
                    // movement at all locks the gesture in.
                    float gMovementThreshold = renderer.UriManager.GetProjectFile().Config.Gestures.MovementThresholdInPixels;


                    //Check for Primary Touch OFF-Screen Movement
                    {
                        //Compute average start position based on linear translational movement (no rotation)                        
                        float startX = mapXStart + gestureNode.PrimaryTouchLocalPositionStart.X;
                        // The primary start point is shifted by the start and end translation and
                        // rotated about Z, with degrees converted to radians. Both results are
                        // then projected to the screen. For example, with a threshold of 10, a
                        // projected distance of 12 locks the gesture in.
                        float endX = mapXEnd + gestureNode.PrimaryTouchLocalPositionStart.X;

                        float startY = mapYStart + gestureNode.PrimaryTouchLocalPositionStart.Y;
                        float endY = mapYEnd + gestureNode.PrimaryTouchLocalPositionStart.Y;


                        float startRotZ = rotZStart + gestureNode.RotationStartZ;
                        float endRotZ = rotZEnd + gestureNode.RotationCurrentZ;

                        Vector3 startRelPosition = new Vector3(
                            (float)(Math.Cos(startRotZ * Math.PI / 180d) * startX - Math.Sin(startRotZ * Math.PI / 180d) * startY), //Rotation around Z
                            (float)(Math.Sin(startRotZ * Math.PI / 180d) * startX + Math.Cos(startRotZ * Math.PI / 180d) * startY),
                            0);

                        Vector3 endRelPosition = new Vector3(
                            (float)(Math.Cos(endRotZ * Math.PI / 180d) * endX - Math.Sin(endRotZ * Math.PI / 180d) * endY), //Rotation around Z
                            (float)(Math.Sin(endRotZ * Math.PI / 180d) * endX + Math.Cos(endRotZ * Math.PI / 180d) * endY),
                            0);

                        //Transform into Clipping space using viewport etc.
                        Vector3 s1 = Vector3.Project(startRelPosition, viewport.X, viewport.Y, viewport.Width, viewport.Height, 0, 1, completedMatrix);
                        Vector3 s2 = Vector3.Project(endRelPosition, viewport.X, viewport.Y, viewport.Width, viewport.Height, 0, 1, completedMatrix);

                        if (SlimDX.Vector3.Distance(s1, s2) >= gMovementThreshold)
                        {
                            gestureNode.IsGestureProcessing = true; //Lock it in now
                            // The flush happens at lock-in, before the deltas of this event are
                            // zeroed below.
                            gestureNode.FlushTransformation();
                        }
                    }


                    // The secondary touch is checked with the same projection only if the primary
                    // did not already lock the gesture in.
                    if (!gestureNode.IsGestureProcessing)
                    {
                        //Check for Secondary Touch OFF-Screen Movement
                        {
                            //Compute average start position based on linear translational movement (no rotation)                        
                            float startX = mapXStart + gestureNode.SecondaryTouchLocalPositionStart.X;
                            // Same computation as the primary block, anchored at the secondary
                            // start point.
                            float endX = mapXEnd + gestureNode.SecondaryTouchLocalPositionStart.X;

                            float startY = mapYStart + gestureNode.SecondaryTouchLocalPositionStart.Y;
                            float endY = mapYEnd + gestureNode.SecondaryTouchLocalPositionStart.Y;


                            float startRotZ = rotZStart + gestureNode.RotationStartZ;
                            float endRotZ = rotZEnd + gestureNode.RotationCurrentZ;

                            Vector3 startRelPosition = new Vector3(
                                (float)(Math.Cos(startRotZ * Math.PI / 180d) * startX - Math.Sin(startRotZ * Math.PI / 180d) * startY), //Rotation around Z
                                (float)(Math.Sin(startRotZ * Math.PI / 180d) * startX + Math.Cos(startRotZ * Math.PI / 180d) * startY),
                                0);

                            Vector3 endRelPosition = new Vector3(
                                (float)(Math.Cos(endRotZ * Math.PI / 180d) * endX - Math.Sin(endRotZ * Math.PI / 180d) * endY), //Rotation around Z
                                (float)(Math.Sin(endRotZ * Math.PI / 180d) * endX + Math.Cos(endRotZ * Math.PI / 180d) * endY),
                                0);

                            //Transform into Clipping space using viewport etc.
                            Vector3 s1 = Vector3.Project(startRelPosition, viewport.X, viewport.Y, viewport.Width, viewport.Height, 0, 1, completedMatrix);
                            Vector3 s2 = Vector3.Project(endRelPosition, viewport.X, viewport.Y, viewport.Width, viewport.Height, 0, 1, completedMatrix);

                            if (SlimDX.Vector3.Distance(s1, s2) >= gMovementThreshold)
                            {
                                gestureNode.IsGestureProcessing = true; //Lock it in now
                                gestureNode.FlushTransformation();
                            }
                        }
                    }

                    //Movement Threshold reached!
                    if (gestureNode.IsGestureProcessing)
                    {
                        //Update position to current global position
                        if (gMovementThreshold > 0)
                        {
                            // With a positive threshold, the start point moves to the current
                            // point, so the movement spent crossing the threshold is dropped
                            // instead of jumping in. With a threshold of 0, the old start is kept.
                            gestureNode.PrimaryTouchLocalPositionStart = gestureNode.PrimaryTouchLocalPositionCurrent;
                        }

                        //Request input exclusivity
                        renderer.InputManager.RequestExclusivityForTouch(renderer, gestureNode, gestureNode.PrimaryActiveTouch);
                        // Exclusivity is requested for the secondary touch too, and its start is
                        // rebased under the same rule.
                        if(gestureNode.SecondaryActiveTouch != null)
                        {
                            if (gMovementThreshold > 0)
                            {
                                gestureNode.SecondaryTouchLocalPositionStart = gestureNode.SecondaryTouchLocalPositionCurrent;
                            }
                            renderer.InputManager.RequestExclusivityForTouch(renderer, gestureNode, gestureNode.SecondaryActiveTouch);
                        }
                        //Update Oriantaion to current global position
                        gestureNode.RotationStartZ = gestureNode.RotationCurrentZ;

                        //Now reset things counted above to zero!
                        x = 0;
                        // The lock-in event therefore contributes an identity delta; the next move
                        // produces the first real one.
                        y = 0;
                        z = 0;
                        rx = 0;
                        ry = 0;
                        rz = 0;
                        s = 1;
                    }
                }


                // Before lock-in nothing reaches activeTransformation, so sub-threshold jitter
                // never moves the object.
                if (gestureNode.IsGestureProcessing)
                {
                    gestureNode.activeTransformation.XPos = x;
                    gestureNode.activeTransformation.YPos = y;
                    gestureNode.activeTransformation.ZPos = z;
                    gestureNode.activeTransformation.XRot = rx;
                    gestureNode.activeTransformation.YRot = ry;
                    gestureNode.activeTransformation.ZRot = rz;
                    gestureNode.activeTransformation.ScaleAll = s;

                    //Used for Targeted transf.
                    gestureNode.activeTransformation.TransfOffset = ctrlObjDist;

                    // Signals that UpdateUseMatrix must rebuild useMatrix from the new delta.
                    gestureNode.MatrixRequiresUpdate = true;
                }

                // The base handler runs for bound touches too, after the delta has been stored.
                base.TouchHasMoved(renderer, teEntry);
            }
            
            /// <summary>
            /// Handles touch end events for this gesture object.
            /// </summary>
            /// <param name="renderer">The current renderer.</param>
            /// <param name="teEntry">The touch event.</param>
            /// <param name="isCanceled">True - the touch has been canceled, false - the touch has ended.</param>
            protected override void TouchHasEnded(VRenderer renderer, DeviceMultiTouch.TouchEventEntry teEntry, bool isCanceled)
            {
                Touch currentTouch = teEntry.Touch;
                // An unbound touch is handed to the base handler and nothing else happens.
                if (currentTouch != gestureNode.PrimaryActiveTouch && currentTouch != gestureNode.SecondaryActiveTouch)
                {
                    //Stop the event propagation by not calling the event on the children.
                    base.TouchHasEnded(renderer, teEntry, isCanceled);
                    return;
                }

                bIsTouchEnding = true;
                // Replaying the final position with bIsTouchEnding set records the last delta
                // without running the threshold test.
                TouchHasMoved(renderer, teEntry); //This ensures a single tap will always result in passing the threshold.
                bIsTouchEnding = false;

                // When the primary ends while a secondary exists, the two-finger result is flushed
                // and the secondary is promoted to primary. Its current point becomes the new
                // start, so a one-finger drag continues without a jump.
                if (currentTouch == gestureNode.PrimaryActiveTouch)
                {
                    gestureNode.PrimaryActiveTouch = null;

                    if (gestureNode.SecondaryActiveTouch != null) //Transition seamlessly between touches
                    {
                        gestureNode.FlushTransformation();
                        gestureNode.PrimaryActiveTouch = gestureNode.SecondaryActiveTouch;
                        gestureNode.PrimaryTouchLocalPositionCurrent = gestureNode.SecondaryTouchLocalPositionCurrent;
                        gestureNode.PrimaryTouchLocalPositionStart = gestureNode.PrimaryTouchLocalPositionCurrent;
                        gestureNode.SecondaryActiveTouch = null;
                    }

                }
                else
                if (currentTouch == gestureNode.SecondaryActiveTouch)
                {
                    // When the secondary ends, the flush keeps the two-finger result, and rebasing
                    // the primary start lets the remaining finger drag on from where it is.
                    gestureNode.FlushTransformation();
                    gestureNode.PrimaryTouchLocalPositionStart = gestureNode.PrimaryTouchLocalPositionCurrent;                    
                    gestureNode.SecondaryActiveTouch = null;
                }
                // The base handler runs after the slots have been updated.
                base.TouchHasEnded(renderer, teEntry, isCanceled);
            }


        }
        #endregion
    }
}
