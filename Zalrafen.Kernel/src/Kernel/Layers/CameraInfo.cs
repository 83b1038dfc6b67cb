/*
 * Describes how a 3D layer is viewed: a view and projection matrix for up to two eyes, an origin
 * matrix, optional lens distortion coefficients and an optional distortion grid per eye, plus
 * stereo and self-moving flags. Setters write raw matrices into the nested Eye slots, and the Eye
 * getters lazily rescale a view whose third row is not unit length before handing it out. Eye 0
 * serves mono use and eye 1 is what SetStereoRight fills; Lerp and ApplyTeleporter touch eye 1
 * only when the stereo flag is set. Lerp blends two instances by a percentage, first turning both
 * into stereo when either one is stereo.
 */
using SlimDX;
using Zalrafen.Basics;
using Vector3 = Zalrafen.Kernel.Engine.Vector3;
using Misc = Zalrafen.Kernel.Engine.Misc;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;

using Matrix44A = Zalrafen.Kernel.Engine.Matrix44A;
using Vector40 = Zalrafen.Kernel.Engine.Vector40;


namespace Zalrafen.Kernel.Layers
{
    public class CameraInfo
    {
        public bool SelfMoving { get { return selfMoving; } }

        public bool UseLensDistortionPolynom { get { return useLensDistortionPolynom; } }
        public bool UseLensDistortionMap { get { return useLensDistortionMap; } }

        public bool Stereo { get { return stereo; } }
        
        /// <summary>
        /// Eye is a struct, so every write, including the lazy Resolve inside the getters, only
        /// sticks because it is made through the array element (this.eye[i]) and not through a
        /// copy.
        /// </summary>
        private CameraInfo.Eye[] eye = new CameraInfo.Eye[2];
        private bool selfMoving = false;
        bool useLensDistortionPolynom = false;
        bool useLensDistortionMap = false;
        bool stereo = false;

        /// <summary>
        /// Set resets this to identity and ApplyTeleporter replaces it with the inverted teleport
        /// matrix; the View and Projection getters never read it, and only GetOrigin returns it.
        /// </summary>
        Matrix origin = Matrix.Identity;



        /// <summary>
        /// Stores one eye's raw view and projection plus a rescaled copy of each; the getters
        /// resolve pending changes first and return the rescaled pair only when the view needed
        /// rescaling.
        /// </summary>
        struct Eye
        {
            public Matrix View
            {
                get 
                {
                    Resolve();
                    return useOut ? outView : view; 
                }
                // Only marks the view dirty; the rescale check waits until the next View or
                // Projection read.
                set { view = value; viewDirty = true; }
            }

            /// <summary>
            /// Returns the matrix exactly as last assigned, without the rescaling applied by View.
            /// </summary>
            public Matrix OrigView { get { return view; } }
            public Matrix Projection
            {
                get 
                {
                    Resolve();
                    return useOut ? outProj : proj; 
                }
                // A new projection is rescaled on the next read only if the current view was found
                // to need it.
                set { proj = value; projDirty = true; }
            }

            Matrix view;
            Matrix proj;
            bool viewDirty;
            bool projDirty;

            /// <summary>
            /// True while the raw view's third row is not unit length, so both getters return
            /// outView and outProj instead of the raw matrices.
            /// </summary>
            bool useOut;
            Matrix outView;
            Matrix outProj;

            /// <summary>
            /// Rescales the view when its third row (M31..M33) has drifted from unit length and
            /// carries the same factor into the projection's M43. Any read of View or Projection
            /// runs it, and later reads do nothing until a setter marks a matrix dirty again.
            /// </summary>
            void Resolve()
            {
                // Zero means the scale factor has not been computed during this call yet.
                float lenX = 0;
                if (viewDirty)
                {
                    Vector3 vx = new Vector3(view.M31, view.M32, view.M33);
                    // Example: a third row of (0, 0, 2) has length 2, so lenX is 0.5 and every row
                    // of the view below is halved.
                    lenX = 1f / vx.Length();
                    // The band of about 1e-4 keeps matrices that are only off by rounding on the
                    // raw path.
                    if (lenX < 0.9999f || lenX > 1.0001f)
                    {
                        useOut = true;

                        outView.M11 = view.M11 * lenX;
                        outView.M12 = view.M12 * lenX;
                        outView.M13 = view.M13 * lenX;
                        // The fourth column is rebuilt as (0, 0, 0, 1) instead of being scaled.
                        outView.M14 = 0;
 
                        outView.M21 = view.M21 * lenX;
                        outView.M22 = view.M22 * lenX;
                        outView.M23 = view.M23 * lenX;
                        outView.M24 = 0;

                        outView.M31 = view.M31 * lenX;
                        outView.M32 = view.M32 * lenX;
                        outView.M33 = view.M33 * lenX;
                        outView.M34 = 0;

                        outView.M41 = view.M41 * lenX;
                        outView.M42 = view.M42 * lenX;
                        outView.M43 = view.M43 * lenX;
                        outView.M44 = 1;

                        // Forces the projection below to be rescaled with the same factor, even
                        // when only the view was changed.
                        projDirty = true;
                    }
                    else
                    {
                        // The raw view and projection are used from now on; outProj is left stale
                        // until a later rescale.
                        useOut = false;
                    }
                    viewDirty = false;
                }

                if (projDirty)
                {
                    if (useOut)
                    {
                        // Projection patching is only necessary when the View was patched.
                        if (lenX == 0)
                        {
                            // Reached when only the projection changed since the view was
                            // rescaled, so the factor must be computed again from the unchanged
                            // raw view.
                            Vector3 vx = new Vector3(view.M31, view.M32, view.M33);
                            lenX = 1f / vx.Length();
                        }

                        outProj = proj;
                        // Continuing the example, a projection M43 of 1 becomes 0.5; the rest of
                        // the projection is copied unchanged.
                        outProj.M43 = outProj.M43 * lenX;
                    }

                    projDirty = false;
                }
            }
        }

        /// <summary>
        /// Lerp uses this value to decide which coefficients of Distortion it blends.
        /// </summary>
        public enum DistortionModel
        {
            [DisplayName("Off")]
            Off = 0,
            [DisplayName("K1/K2")]
            K2 = 1,
            [DisplayName("Inverted 4th Order Rational Polynomial")]
            N4D4Inverted = 2,
            [DisplayName("4th Order Rational Polynomial")]
            N4D4Straight = 3,
            Mosys170 = 4,
        }

        /// <summary>
        /// Polynomial lens parameters for one eye. Lerp blends K1N2 and K2N4 for K2, N1, K1N2 and
        /// K2N4 for Mosys170, and N1, N3 and D1 to D4 for both N4D4 models.
        /// </summary>
        public struct Distortion
        {
            /// <summary>No lens distortion: every parameter 0 and the model Off.</summary>
            public static readonly Distortion Off = new Distortion();

            /// <summary>
            /// Set and SetDistort treat a lens as present only when both sensor sizes are non-zero.
            /// </summary>
            public float SensorSizeX;
            public float SensorSizeY;
            public float CenterX;
            public float CenterY;

            public float N1;
            public float K1N2;
            public float N3;
            public float K2N4;
            public float D1;
            public float D2;
            public float D3;
            public float D4;

            public DistortionModel Model;
            public float FocalLength;
            public float Aperture;

            /// <summary>
            /// Unlike Off, this leaves a sensor size of 8 by 4.5, so a reset struct passes the
            /// non-zero sensor check while its model stays Off.
            /// </summary>
            public void Reset()
            {
                this.N1 = 0; this.K1N2 = 0; this.N3 = 0; this.K2N4 = 0;
                this.D1 = 0; this.D2 = 0; this.D3 = 0; this.D4 = 0;
                this.SensorSizeX = 8f; 
                this.SensorSizeY = 4.5f;
                this.CenterX = 0;
                this.CenterY = 0;
                this.Model = DistortionModel.Off;
                this.FocalLength = 0;
                this.Aperture = 0;
            }
        }

        public Matrix GetOrigin()
        {
            return origin;
        }

        /// <summary>
        /// Index 0 or 1; any other index throws from the array access. Reading the view may trigger
        /// the lazy rescale for that eye.
        /// </summary>
        public Matrix GetView(int eye = 0)
        {
            return this.eye[eye].View;
        }

        public Matrix GetProjection(int eye = 0)
        {
            return this.eye[eye].Projection;
        }

        /// <summary>
        /// Returns a copy, because Distortion is a struct; changing it does not affect this camera.
        /// </summary>
        public Distortion GetDistortion(int eye = 0)
        {
            return this.distortion[eye];
        }

        /// <summary>
        /// Returns the stored array itself, not a copy. As Lerp reads it, element 0 is the grid
        /// width nx, element 1 the height ny, followed by nx*ny x/y pairs, row by row.
        /// </summary>
        public float[] GetDistortionMap(int eye = 0)
        {
            return this.distortionMap[eye];
        }

        /// <summary>
        /// Each entry only counts as active when the matching useLensDistortion flag, driven by eye
        /// 0, is set.
        /// </summary>
        Distortion[] distortion = new Distortion[2];
        float[][] distortionMap = new float[2][];

        /// <summary>
        /// Only stored and returned here; nothing in this class reads it.
        /// </summary>
        IDesignEyepoint designEyepoint = null;

        public CameraInfo() { }

        public CameraInfo(Matrix view, Matrix projection, bool selfmoving = false)
        {
            this.Set(view, projection, selfmoving);
        }

        public CameraInfo(Matrix view, Matrix projection, bool selfmoving, ref Distortion dist, float[] dmap)
        {
            this.Set(view, projection, selfmoving, ref dist, dmap);
        }


        /// <summary>
        /// Writes eye 0 only and resets the origin; the stereo flag, eye 1 and all distortion data
        /// are left as they were.
        /// </summary>
        public void Set(Matrix view, Matrix projection, bool selfmoving = false)
        {
            this.eye[0].View = view;
            this.eye[0].Projection = projection;

            this.origin = Matrix.Identity;

            this.selfMoving = selfmoving;
        }

        public void Set(Matrix view, Matrix projection, bool selfmoving, ref Distortion dist, float[] dmap)
        {
            this.eye[0].View = view;
            this.eye[0].Projection = projection;

            this.origin = Matrix.Identity;

            this.selfMoving = selfmoving;

            // When a sensor size is zero the polynomial is switched off, but distortion[0] keeps
            // whatever was stored before.
            if (dist.SensorSizeX != 0 && dist.SensorSizeY != 0)
            {
                this.useLensDistortionPolynom = true;
                this.distortion[0] = dist;
            }
            else
            {
                this.useLensDistortionPolynom = false;
            }

            // A null map also switches the map flag off.
            this.distortionMap[0] = dmap;

            this.useLensDistortionMap = dmap != null;
        }


        public void SetStereo(bool x)
        {
            this.stereo = x;
        }

        public void SetSelfMoving(bool x)
        {
            this.selfMoving = x;
        }

        /// <summary>
        /// Both eyes get the same matrix, so a stereo camera set this way renders identical views.
        /// </summary>
        public void SetView(Matrix view)
        {
            this.eye[0].View = this.eye[1].View = view;
        }

        public void SetView(Matrix view0, Matrix view1)
        {
            this.eye[0].View = view0;
            this.eye[1].View = view1;
        }

        public void SetOrigin(Matrix o)
        {
            this.origin = o;
        }

        /// <summary>
        /// Moves the camera into teleport space: the inverted teleport matrix becomes the origin
        /// and is multiplied in front of each view. Eye 1 is only updated when stereo is set.
        /// </summary>
        public void ApplyTeleporter(Zalrafen.Kernel.Engine.Matrix44A teleportOrigin)
        {
            var teleportWorld = teleportOrigin.Invert().ToSlim();
            this.SetOrigin(teleportWorld);
            // OrigView returns the last assigned view, so a second call multiplies onto the
            // already teleported view.
            this.eye[0].View = Matrix.Multiply(teleportWorld, this.eye[0].OrigView);
            if (this.stereo) this.eye[1].View = Matrix.Multiply(teleportWorld, this.eye[1].OrigView);
        }

        public void SetProj(Matrix proj)
        {
            this.eye[0].Projection = this.eye[1].Projection = proj;
        }

        public void SetProj(Matrix proj0, Matrix proj1)
        {
            this.eye[0].Projection = proj0;
            this.eye[1].Projection = proj1;
        }




        /// <summary>
        /// Stores lens and map for either eye, but only eye 0 switches the polynomial and map
        /// flags; for eye 1 a lens with a zero sensor size is ignored and the old one kept.
        /// </summary>
        public void SetDistort(int eye, ref Distortion lens, float[] dmap)
        {
            if (lens.SensorSizeX != 0 && lens.SensorSizeY != 0)
            {
                if (eye == 0) this.useLensDistortionPolynom = true;
                this.distortion[eye] = lens;
            }
            else if (eye == 0)
            {
                this.useLensDistortionPolynom = false;
            }

            this.distortionMap[eye] = dmap;
            if(eye == 0)
            {
                this.useLensDistortionMap = dmap != null;
            }
        }

        /// <summary>
        /// Clears both flags and both maps; the stored Distortion structs stay, so a later flag
        /// change would reuse them.
        /// </summary>
        public void SetDistortOff()
        {
            this.useLensDistortionPolynom = false;
            this.useLensDistortionMap = false;
            this.distortionMap[0] = null;
            this.distortionMap[1] = null;
        }

        public void SetStereoRight(Matrix view, Matrix projection)
        {
            this.eye[1].View = view;
            this.eye[1].Projection = projection;

            this.stereo = true;
        }

        /// <summary>
        /// Sets the stereo flag but leaves both distortion flags alone, so eye 1's lens and map
        /// only take effect if eye 0 already turned them on.
        /// </summary>
        public void SetStereoRight(Matrix view, Matrix projection, ref Distortion lens, float[] dmap)
        {
            this.eye[1].View = view;
            this.eye[1].Projection = projection;

            this.stereo = true;
            if (lens.SensorSizeX != 0 && lens.SensorSizeY != 0)
            {
                this.distortion[1] = lens;
            }
            this.distortionMap[1] = dmap;
        }


        /// <summary>
        /// Returns this instance when it is already stereo; otherwise a new instance with eye 0's
        /// matrices, lens and flags copied into both eyes. The origin and design eyepoint are not
        /// copied.
        /// </summary>
        public CameraInfo CreateStereo()
        {
            if (this.stereo) return this;

            CameraInfo r = new CameraInfo();
            r.eye[0].View = r.eye[1].View = this.eye[0].View;
            r.eye[0].Projection = r.eye[1].Projection = this.eye[0].Projection;
            r.distortion[0] = r.distortion[1] = this.distortion[0];
            // Both eyes of the copy share one map array with this camera, so writing into it
            // changes all three.
            r.distortionMap[0] = r.distortionMap[1] = this.distortionMap[0];
            r.stereo = true;
            r.useLensDistortionPolynom = this.useLensDistortionPolynom;
            r.useLensDistortionMap = this.useLensDistortionMap;
            r.selfMoving = this.selfMoving;

            return r;
        }

        public void SetDesignEyepoint(IDesignEyepoint dep)
        {
            this.designEyepoint = dep;
        }

        public IDesignEyepoint GetDesignEyepoint()
        {
            return this.designEyepoint;
        }

        /// <summary>
        /// A single shared instance; anything that calls a setter on it changes it for every user.
        /// </summary>
        public static readonly CameraInfo Indentity = new CameraInfo(Matrix.Identity, Matrix.Identity, false);

        /// <summary>
        /// Blends two cameras with amount given as a percentage. Projections are blended element by
        /// element, views are blended and then made orthonormal again, and distortion coefficients
        /// and grids are blended per eye where the inputs allow it.
        /// </summary>
        public static CameraInfo Lerp(float amount, CameraInfo camA, CameraInfo camB)
        {
            // Two eyes if either input is stereo; a mono input is then widened with CreateStereo
            // so both supply eye 1.
            int eyes = (camA.stereo || camB.stereo) ? 2 : 1;

            if (eyes == 2)
            {
                if (!camA.stereo)
                {
                    camA = camA.CreateStereo();
                }

                if (!camB.stereo)
                {
                    camB = camB.CreateStereo();
                }
            }

            // At or beyond the ends the input itself is returned, not a copy; in the stereo case
            // that can be the new instance made by CreateStereo.
            if (amount <= 0) return camA;
            if (amount >= 100) return camB;

            // Example: an amount of 25 gives amt 0.25.
            float amt = amount / 100;

            var ci = new CameraInfo();
            ci.stereo = eyes == 2;

            for (int eye = 0; eye < eyes; eye++)
            {
                var matProA = camA.eye[eye].Projection;
                var matProB = camB.eye[eye].Projection;

                Matrix matLerpedProj;

                Matrix.Lerp(ref matProA, ref matProB, amt, out matLerpedProj);
                
                ci.eye[eye].Projection = matLerpedProj;
            }

            // The result is self-moving if either input is.
            ci.selfMoving = camA.selfMoving || camB.selfMoving;

            for (int eye = 0; eye < eyes; eye++)
            {
                var matA = camA.eye[eye].View;
                var matB = camB.eye[eye].View;

                Matrix matLerped;

                // Element-wise blending of two rotations shortens and skews the axes, so the next
                // steps rebuild them.
                Matrix.Lerp(ref matA, ref matB, amt, out matLerped);

                //Fix the matrix not being orthonormal.
                Matrix44A mATemp = Matrix44A.FromSlim(ref matLerped);

                // i and j are normalised first; k is rebuilt as the cross product i×j, then i is
                // replaced by j×k, so j keeps its blended direction and the three vectors end up
                // mutually perpendicular and of unit length.
                mATemp.i = Vector40.Normalize(ref mATemp.i);
                mATemp.j = Vector40.Normalize(ref mATemp.j);
                Vector40 vTemp = Vector40.Cross(ref mATemp.i, ref mATemp.j);

                mATemp.k = Vector40.Normalize(ref vTemp);
                vTemp = Vector40.Cross(ref mATemp.j, ref mATemp.k);
                mATemp.i = Vector40.Normalize(ref vTemp);

                matLerped = mATemp.ToSlim();

                // create the output matrix
                ci.eye[eye].View = matLerped;
            }

            // If neither input uses the polynomial, the result keeps default (all zero) distortion
            // with the flag off.
            if (camA.useLensDistortionPolynom || camB.useLensDistortionPolynom)
            {
                ci.useLensDistortionPolynom = true;

                // The four model checks below run in order and each match overwrites Model, so the
                // last matching model wins while coefficients from earlier matches stay blended.
                // Example: K2 against N4D4Straight gives model N4D4Straight with K1N2 and K2N4
                // blended as well. If neither side uses a listed model, Model stays Off.
                for (int iEye = 0; iEye < eyes; ++iEye)
                {
                    // Lerp between different distortion models
                    // Model 2 values
                    if (camA.distortion[iEye].Model == DistortionModel.K2 || camB.distortion[iEye].Model == DistortionModel.K2)
                    {
                        ci.distortion[iEye].Model = DistortionModel.K2;
                        ci.distortion[iEye].K1N2 = Misc.Lerp(camA.distortion[iEye].K1N2, camB.distortion[iEye].K1N2, amt);
                        ci.distortion[iEye].K2N4 = Misc.Lerp(camA.distortion[iEye].K2N4, camB.distortion[iEye].K2N4, amt);
                        
                    }
                    // Model 4 values
                    if (camA.distortion[iEye].Model == DistortionModel.Mosys170 || camB.distortion[iEye].Model == DistortionModel.Mosys170)
                    {
                        ci.distortion[iEye].Model = DistortionModel.Mosys170;
                        ci.distortion[iEye].N1 = Misc.Lerp(camA.distortion[iEye].N1, camB.distortion[iEye].N1, amt);
                        ci.distortion[iEye].K1N2 = Misc.Lerp(camA.distortion[iEye].K1N2, camB.distortion[iEye].K1N2, amt);
                        ci.distortion[iEye].K2N4 = Misc.Lerp(camA.distortion[iEye].K2N4, camB.distortion[iEye].K2N4, amt);
                    }
                    // Inverted Model 0 / Mosys180 values
                    if (camA.distortion[iEye].Model == DistortionModel.N4D4Inverted || camB.distortion[iEye].Model == DistortionModel.N4D4Inverted)
                    {
                        ci.distortion[iEye].Model = DistortionModel.N4D4Inverted;
                        ci.distortion[iEye].N1 = Misc.Lerp(camA.distortion[iEye].N1, camB.distortion[iEye].N1, amt);
                        ci.distortion[iEye].N3 = Misc.Lerp(camA.distortion[iEye].N3, camB.distortion[iEye].N3, amt);
                        ci.distortion[iEye].D1 = Misc.Lerp(camA.distortion[iEye].D1, camB.distortion[iEye].D1, amt);
                        ci.distortion[iEye].D2 = Misc.Lerp(camA.distortion[iEye].D2, camB.distortion[iEye].D2, amt);
                        ci.distortion[iEye].D3 = Misc.Lerp(camA.distortion[iEye].D3, camB.distortion[iEye].D3, amt);
                        ci.distortion[iEye].D4 = Misc.Lerp(camA.distortion[iEye].D4, camB.distortion[iEye].D4, amt);
                    }
                    // Straigth Model 0 / Mosys180 values
                    if (camA.distortion[iEye].Model == DistortionModel.N4D4Straight || camB.distortion[iEye].Model == DistortionModel.N4D4Straight)
                    {
                        ci.distortion[iEye].Model = DistortionModel.N4D4Straight;
                        ci.distortion[iEye].N1 = Misc.Lerp(camA.distortion[iEye].N1, camB.distortion[iEye].N1, amt);
                        ci.distortion[iEye].N3 = Misc.Lerp(camA.distortion[iEye].N3, camB.distortion[iEye].N3, amt);
                        ci.distortion[iEye].D1 = Misc.Lerp(camA.distortion[iEye].D1, camB.distortion[iEye].D1, amt);
                        ci.distortion[iEye].D2 = Misc.Lerp(camA.distortion[iEye].D2, camB.distortion[iEye].D2, amt);
                        ci.distortion[iEye].D3 = Misc.Lerp(camA.distortion[iEye].D3, camB.distortion[iEye].D3, amt);
                        ci.distortion[iEye].D4 = Misc.Lerp(camA.distortion[iEye].D4, camB.distortion[iEye].D4, amt);
                    }

                    // Global distortion Values
                    ci.distortion[iEye].SensorSizeX = Misc.Lerp(camA.distortion[iEye].SensorSizeX, camB.distortion[iEye].SensorSizeX, amt);
                    // Sensor size and center are blended here; the sensor size may be replaced
                    // just below.
                    ci.distortion[iEye].SensorSizeY = Misc.Lerp(camA.distortion[iEye].SensorSizeY, camB.distortion[iEye].SensorSizeY, amt);
                    ci.distortion[iEye].CenterX = Misc.Lerp(camA.distortion[iEye].CenterX, camB.distortion[iEye].CenterX, amt);
                    ci.distortion[iEye].CenterY = Misc.Lerp(camA.distortion[iEye].CenterY, camB.distortion[iEye].CenterY, amt);

                    // Override the last two values when we don't distort as we might end ub with a black screen
                    if (!camA.useLensDistortionPolynom)
                    {
                        // A side without the polynomial keeps its own, possibly zero, sensor size,
                        // so the other side's size is taken unblended.
                        ci.distortion[iEye].SensorSizeX = camB.distortion[iEye].SensorSizeX;
                        ci.distortion[iEye].SensorSizeY = camB.distortion[iEye].SensorSizeY;
                    }
                    if (!camB.useLensDistortionPolynom)
                    {
                        ci.distortion[iEye].SensorSizeX = camA.distortion[iEye].SensorSizeX;
                        ci.distortion[iEye].SensorSizeY = camA.distortion[iEye].SensorSizeY;
                    }
                }
            }

            // Lerp distortion Map for both eyes
            for (int iEye = 0; iEye < eyes; ++iEye)
            {
                // Each eye is handled on its own; if either input uses a grid the result gets one
                // where the sizes allow it.
                if (camA.useLensDistortionMap || camB.useLensDistortionMap)
                {
                    // A grid can be blended when only one side has one, or when both grids have
                    // the same width and height; otherwise this eye gets no grid.
                    bool lerpable = !camA.useLensDistortionMap || !camB.useLensDistortionMap
                        || (camA.distortionMap[iEye][0] == camB.distortionMap[iEye][0] && camA.distortionMap[iEye][1] == camB.distortionMap[iEye][1]);
                    if (lerpable)
                    {
                        int nx, ny;
                        if (camA.useLensDistortionMap)
                        {
                            // The grid size comes from whichever side has a grid; both are equal
                            // when both have one.
                            nx = (int)camA.distortionMap[iEye][0];
                            ny = (int)camA.distortionMap[iEye][1];
                        }
                        else
                        {
                            nx = (int)camB.distortionMap[iEye][0];
                            ny = (int)camB.distortionMap[iEye][1];
                        }

                        ci.useLensDistortionMap = true;
                        // Header plus two floats per grid point; a 3 by 3 grid needs 3*3*2+2 = 20
                        // floats.
                        ci.distortionMap[iEye] = new float[nx * ny * 2 + 2];
                        ci.distortionMap[iEye][0] = nx;
                        ci.distortionMap[iEye][1] = ny;

                        if (!camA.useLensDistortionMap)
                        {
                            // The missing side is treated as an undistorted grid of evenly spaced
                            // points from 0 to 1; for nx = 3 the x values are 0, 0.5 and 1.
                            float invNx = 1f / (nx - 1), invNy = 1f / (ny - 1);
                            int ci_i = 2;
                            for (int y = 0; y < ny; ++y)
                            {
                                for (int x = 0; x < nx; ++x)
                                {
                                    
                                    ci.distortionMap[iEye][ci_i] = Misc.Lerp(x * invNx, camB.distortionMap[iEye][ci_i], amt); ci_i++;
                                    ci.distortionMap[iEye][ci_i] = Misc.Lerp(y * invNy, camB.distortionMap[iEye][ci_i], amt); ci_i++;
                                }
                            }
                        }
                        else if (!camB.useLensDistortionMap)
                        {
                            float invNx = 1f / (nx - 1), invNy = 1f / (ny - 1);
                            int ci_i = 2;
                            for (int y = 0; y < ny; ++y)
                            {
                                for (int x = 0; x < nx; ++x)
                                {
                                    ci.distortionMap[iEye][ci_i] = Misc.Lerp(camA.distortionMap[iEye][ci_i], x * invNx, amt); ci_i++;
                                    ci.distortionMap[iEye][ci_i] = Misc.Lerp(camA.distortionMap[iEye][ci_i], y * invNy, amt); ci_i++;
                                }
                            }
                        }
                        else
                        {
                            // Both sides have equal-sized grids, so the data is blended value by
                            // value after the two header entries.
                            for (int ci_i = 2; ci_i < (nx * ny * 2 + 2); ++ci_i)
                            {
                                ci.distortionMap[iEye][ci_i] = Misc.Lerp(camA.distortionMap[iEye][ci_i], camB.distortionMap[iEye][ci_i], amt);
                            }
                        }
                    }
                }
            }
                // The origin and design eyepoint are not carried over; the result keeps the
                // defaults of a new instance.
                return ci;
        }
    }
}
