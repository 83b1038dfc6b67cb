/*
 * AbsBBData gathers what is needed to draw one bounding box: its type, three vectors, the world
 * and view-projection matrices, the viewport and two optional translation matrices built from the
 * vectors. The constructor computes Transform as World times View times Projection and marks the
 * entry invalid when the viewport or the world scale is zero. GetOriginPosition projects the local
 * origin to pixels twice, once through Transform and once more through the left-to-right-eye
 * matrix. AbsBBDataList is a growable array with an explicit Count, and Clear keeps the array for
 * reuse.
 */
using System;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Sys
{
    public struct AbsBBData
    {
        // flags
        public bool Valid;
        public bool ApplyWorld, ApplyTransform1, ApplyTransform2, DrawSimpleAxis;

        public AbsBoundingBoxType Type;
        public SlimDX.Vector3 BBVec1, BBVec2, BBVec3;

        // used matrices-field
        public Viewport Viewport;
        public SlimDX.Matrix World, ViewProj;
        public SlimDX.Matrix Transform, TransformLeftToRightEye, Transform1, Transform2;
        public AbsNode AbsViewport;
        public string Name;

        public AbsBBData(
            AbsBoundingBoxType type,
            SlimDX.Vector3 bbVec1,
            SlimDX.Vector3 bbVec2,
            SlimDX.Vector3 bbVec3,
            bool applyWorld,
            bool applyTransform1,
            bool applyTransform2,
            bool drawSimpleAxis,
            SlimDX.Matrix localTransform,
            AbsTransformNodes absTransNodes,
            string name,
            ref SlimDX.Matrix transformLeftToRightEye
            )
        {
            Type = type;
            BBVec1 = bbVec1;
            BBVec2 = bbVec2;
            BBVec3 = bbVec3;

            World = absTransNodes.AbsWorld.WorldMatrix;
            AbsViewport = absTransNodes.AbsViewPort;
            Viewport = AbsViewport.ViewportD3D;

            ApplyWorld = applyWorld;
            ApplyTransform1 = applyTransform1;
            ApplyTransform2 = applyTransform2;
            DrawSimpleAxis = drawSimpleAxis;
            TransformLeftToRightEye = transformLeftToRightEye;

            Name = name;

            // SlimDX multiplies row vectors, so View then Projection here and World then ViewProj
            // below map local points straight to clip space.
            ViewProj = SlimDX.Matrix.Multiply(absTransNodes.AbsView.ViewMatrix, absTransNodes.AbsProjection.GetProjectionMatrix());
            Transform = SlimDX.Matrix.Multiply(World, ViewProj);
            // Transform1 and Transform2 stay equal to Transform unless their flag replaces them
            // below; an invalid entry also keeps them this way.
            Transform1 = Transform2 = Transform;

            // validate not attaching universe stuff or without size
            if ((Viewport.Width == 0 || Viewport.Height == 0 || (World.M11 == 0 && World.M22 == 0 && World.M33 == 0)))
            {
                // Rejected when the viewport has no width or height, or when the world matrix has
                // all three diagonal entries at zero; the flags and matrices set so far are kept.
                Valid = false;
                return;
            }

            if (applyTransform1)
            {
                // apply 1
                Transform1 = MatrixEx.Identity;
                // Identity plus translation row M41..M43 gives a pure move to bbVec1, e.g. bbVec1
                // (1,2,3) puts the local origin at (1,2,3).
                Transform1.M41 = bbVec1.X;
                Transform1.M42 = bbVec1.Y;
                Transform1.M43 = bbVec1.Z;

                if (type == AbsBoundingBoxType.Axis)
                {
                    // For the Axis type the translation just built is replaced by the caller's
                    // localTransform.
                    Transform1 = localTransform;
                }
            }

            if (applyTransform2)
            {
                // apply local-transformations from user
                Transform2 = MatrixEx.Identity;
                Transform2.M41 = bbVec2.X;
                Transform2.M42 = bbVec2.Y;
                Transform2.M43 = bbVec2.Z;
            }

            Valid = true;
        }

        /// <summary>
        /// Returns false with all four outputs left at -1 when either projected origin has negative
        /// Z.
        /// </summary>
        public bool GetOriginPosition(out int x0, out int y0, out int x1, out int y1)
        {
            bool result = false;

            x0 = y0 = -1;
            x1 = y1 = -1;

            SlimDX.Matrix transform0 = this.Transform;
            // Second point is the same origin carried through the left-to-right-eye matrix after
            // Transform.
            SlimDX.Matrix transform1 = SlimDX.Matrix.Multiply(this.Transform, this.TransformLeftToRightEye);

            SlimDX.Vector4 pos0 = SlimDX.Vector4.Transform(new SlimDX.Vector4(0f, 0f, 0f, 1f), transform0);
            SlimDX.Vector4 pos1 = SlimDX.Vector4.Transform(new SlimDX.Vector4(0f, 0f, 0f, 1f), transform1);

            if (pos0.Z >= 0 && pos1.Z >= 0)
            {
                // Perspective divide, then NDC [-1,1] to pixels, with Y flipped so up becomes
                // smaller rows; e.g. Width 800, X 0, NDC x 0.5 gives (1.5/2)*800 = 600.
                x0 = (int)(((pos0.X / pos0.W + 1) / 2f) * Viewport.Width + Viewport.X);
                y0 = (int)(((-pos0.Y / pos0.W + 1) / 2f) * Viewport.Height + Viewport.Y);

                x1 = (int)(((pos1.X / pos1.W + 1) / 2f) * Viewport.Width + Viewport.X);
                y1 = (int)(((-pos1.Y / pos1.W + 1) / 2f) * Viewport.Height + Viewport.Y);

                result = true;
            }

            return result;
        }

        public static float AxisLength = 2;
    }

    public class AbsBBDataList
    {
        /// <summary>
        /// The array can be longer than Count; only the first Count slots hold added entries.
        /// </summary>
        public AbsBBData[] AbsBBs;
        public int Count;

        #region Methods

        /// <summary>
        /// Leaves AbsBBs null; Add and AddRange allocate on first use.
        /// </summary>
        public AbsBBDataList()
        {
        }

        public AbsBBDataList(int capacity)
        {
            AbsBBs = new AbsBBData[capacity];
        }

        public void AddRange(AbsBBData[] absBBs)
        {
            if (absBBs == null)
                return;

            int length = absBBs.Length;

            if (length == 0)
                return;

            if (AbsBBs == null)
                AbsBBs = new AbsBBData[length];
            else if (AbsBBs.Length < length + Count)
            {
                // Grows to exactly Count + length with no spare room, so each overflowing AddRange
                // allocates again.
                AbsBBData[] array = new AbsBBData[length + Count];

                Array.Copy(AbsBBs, 0, array, 0, Count);

                AbsBBs = array;
            }

            Array.Copy(absBBs, 0, AbsBBs, Count, length);

            Count += length;
        }

        public void Add(AbsBBData absBB)
        {
            if (AbsBBs == null)
                AbsBBs = new AbsBBData[1];
            else if (Count == AbsBBs.Length)
            {
                // Doubles the size, e.g. 4 full slots become 8; a zero-length array from the
                // capacity constructor grows to 1.
                AbsBBData[] array = new AbsBBData[Count == 0 ? 1 : Count * 2];

                if (Count == 1)
                {
                    array[0] = AbsBBs[0];
                }
                else
                {
                    for (int i = 0; i < Count; i++)
                    {
                        array[i] = AbsBBs[i];
                    }
                }

                AbsBBs = array;
            }

            AbsBBs[Count++] = absBB;
        }

        public void Clear()
        {
            Count = 0;

            if (AbsBBs == null)
                return;

            int length = AbsBBs.Length;

            for (int i = 0; i < length; i++)
            {
                // Flags every slot in the whole array invalid, not just the first Count, so old
                // entries read by index show as not valid.
                AbsBBs[i].Valid = false;
            }
        }

        #endregion Methods
    }
}
