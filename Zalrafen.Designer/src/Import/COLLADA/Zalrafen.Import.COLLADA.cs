/*
 * Maps parts of a COLLADA scene document onto classes that System.Xml.Serialization fills, and
 * adds helpers that turn element text into SlimDX vectors, matrices and lookup results. Transform
 * elements parse their whitespace-separated numbers with the invariant culture and mirror the
 * result across the XY plane by negating Z translation and the X and Y rotation parts, which flips
 * handedness. Node trees come out of the serializer with no parent links, so
 * CVisualScene.InitNodes must run after deserialization before anything reads CNode.Parent.
 * Lookups by ID, SID, symbol or semantic scan arrays linearly and return the first exact match or
 * null.
 */
using System;
using System.Collections.Generic;

namespace Zalrafen.Import.COLLADA
{
    #region "Transform"

    /// <summary>
    /// Shared base for transform elements: SID comes from the sid attribute, Values from the
    /// element text, and the protected helpers parse that text on demand; each subclass picks the
    /// helper that fits its element.
    /// </summary>
    public class CTransformNode
    {
        /// <summary>
        /// Needs exactly three tokens; any other count, or a null token array, gives Vector3.Zero.
        /// A single bad number also gives Zero, so no partly filled vector is returned, and for
        /// scale elements this means a malformed value becomes a zero scale rather than a unit one.
        /// </summary>
        protected SlimDX.Vector3 GetVector3()
        {
            string[] token = LineParser.Tokenize(Values, ' ');
            if (token == null || token.Length != 3)
                return SlimDX.Vector3.Zero;

            SlimDX.Vector3 vec = SlimDX.Vector3.Zero;
            try
            {
                vec.X = float.Parse(token[0], numFormat);
                vec.Y = float.Parse(token[1], numFormat);
                vec.Z = float.Parse(token[2], numFormat);
            }
            catch (FormatException)
            {
                return SlimDX.Vector3.Zero;
            }
            return vec;
        }

        /// <summary>
        /// Needs sixteen numbers and returns identity if the count differs or any number fails to
        /// parse. The values come in COLLADA row order but are stored column by column, so tokens
        /// 3, 7 and 11 land in M41, M42 and M43, where SlimDX keeps translation. A non-identity
        /// result is rebuilt from scale, Euler angles and translation, so any shear in the source
        /// matrix is lost.
        /// </summary>
        protected SlimDX.Matrix GetMatrix()
        {
            // Line breaks count as separators too, so values written across several lines still
            // add up to the sixteen required.
            string[] token = LineParser.Tokenize(Values, new char[] { ' ', '\r', '\n' });
            if (token == null || token.Length != 16)
                return Zalrafen.Kernel.Gfx.MatrixEx.Identity;

            SlimDX.Matrix mat = Zalrafen.Kernel.Gfx.MatrixEx.Identity;
            try
            {
                mat.M11 = float.Parse(token[0], numFormat);
                mat.M21 = float.Parse(token[1], numFormat);
                mat.M31 = float.Parse(token[2], numFormat);
                mat.M41 = float.Parse(token[3], numFormat);
                mat.M12 = float.Parse(token[4], numFormat);
                mat.M22 = float.Parse(token[5], numFormat);
                mat.M32 = float.Parse(token[6], numFormat);
                mat.M42 = float.Parse(token[7], numFormat);
                mat.M13 = float.Parse(token[8], numFormat);
                mat.M23 = float.Parse(token[9], numFormat);
                mat.M33 = float.Parse(token[10], numFormat);
                mat.M43 = float.Parse(token[11], numFormat);
                mat.M14 = float.Parse(token[12], numFormat);
                mat.M24 = float.Parse(token[13], numFormat);
                mat.M34 = float.Parse(token[14], numFormat);
                mat.M44 = float.Parse(token[15], numFormat);

                // An exact identity skips decomposition and is returned unchanged at the end.
                if (mat != Zalrafen.Kernel.Gfx.MatrixEx.Identity)
                {
                    SlimDX.Vector3 scaling, rotation;
                    Decompose(mat, out scaling, out rotation);
                    // Negating pitch and yaw, together with the negated Z translation below,
                    // mirrors the transform across the XY plane, the same flip GetTranslation and
                    // GetRotation apply.
                    rotation.X = -rotation.X;
                    rotation.Y = -rotation.Y;
                    // Rebuilds with no scaling or rotation centre: scale, then yaw-pitch-roll
                    // rotation, then the mirrored translation. Decompose stores pitch in X, yaw in
                    // Y and roll in Z, which is why rotation.Y is passed first.
                    SlimDX.Matrix m1 = SlimDX.Matrix.Transformation(SlimDX.Vector3.Zero, SlimDX.Quaternion.Identity, scaling, SlimDX.Vector3.Zero,
                        SlimDX.Quaternion.RotationYawPitchRoll(rotation.Y, rotation.X, rotation.Z), new SlimDX.Vector3(mat.M41, mat.M42, -mat.M43));
                    return m1;
                }
            }
            catch (FormatException)
            {
                return Zalrafen.Kernel.Gfx.MatrixEx.Identity;
            }
            return mat;
        }

        /// <summary>
        /// Splits a matrix into per-axis scale and yaw, pitch and roll in radians, using the SlimDX
        /// row-vector layout; rot.X receives pitch, rot.Y yaw and rot.Z roll. Translation plays no
        /// part, and the method returns true on every path.
        /// </summary>
        private bool Decompose(SlimDX.Matrix matrix, out SlimDX.Vector3 scale, out SlimDX.Vector3 rot)
        {
            scale = new SlimDX.Vector3(1, 1, 1);
            rot = new SlimDX.Vector3(0, 0, 0);

            SlimDX.Vector3 X = new SlimDX.Vector3(1, 0, 0);
            // TransformNormal ignores the fourth row, so X, Y and Z become the first three matrix
            // rows and their lengths are the axis scales; rows (2,0,0), (0,3,0) and (0,0,1) give
            // scale (2,3,1).
            X = SlimDX.Vector3.TransformNormal(X, matrix);

            SlimDX.Vector3 Y = new SlimDX.Vector3(0, 1, 0);
            Y = SlimDX.Vector3.TransformNormal(Y, matrix);

            SlimDX.Vector3 Z = new SlimDX.Vector3(0, 0, 1);
            Z = SlimDX.Vector3.TransformNormal(Z, matrix);

            scale.X = X.Length();
            scale.Y = Y.Length();
            scale.Z = Z.Length();

            double xAngle = 0;
            double wAngle = 0;
            double zAngle = 0;

            // Multiplying the inverse scaling on the left divides each of the first three rows by
            // its own length, leaving a pure rotation in the upper 3×3 block for the angle
            // extraction below.
            SlimDX.Matrix matScaleFac = SlimDX.Matrix.Scaling(1f / scale.X, 1f / scale.Y, 1f / scale.Z);

            matrix = SlimDX.Matrix.Multiply(matScaleFac, matrix);

            // M32 equals minus the sine of pitch, so this branch handles pitch near +90 degrees
            // (the threshold is about 86.4 degrees). There M31, M33, M12 and M22 shrink toward
            // zero and can no longer separate yaw from roll.
            if (-matrix.M32 > 0.998f)
            {

                // Pitch is snapped to exactly +90 degrees in this branch.
                wAngle = Math.PI / 2;
                // The heading is read from the X and Z parts of the second row instead; rounding
                // to six decimals keeps values that are zero apart from float noise from deciding
                // the quadrant tests below.
                Y = new SlimDX.Vector3(0, 1, 0);
                Y = SlimDX.Vector3.TransformNormal(Y, matrix);
                Y.X = (float)Math.Round(Y.X, 6);
                Y.Z = (float)Math.Round(Y.Z, 6);

                // The four quadrant cases equal Math.Atan2(Y.X, Y.Z) except when both parts are
                // negative, where 2π is added, so the angle lies between -π/2 and 3π/2; Y.X = -1
                // and Y.Z = -1 give 5π/4 rather than -3π/4.
                if (Y.Z >= 0)
                    if (Y.X >= 0)
                        xAngle = Math.Atan2(Y.X, Y.Z);
                    else
                        xAngle = -Math.Atan2(-Y.X, Y.Z);
                else
                    if (Y.X >= 0)
                    xAngle = Math.PI - Math.Atan2(Y.X, -Y.Z);
                else
                    xAngle = Math.Atan2(-Y.X, -Y.Z) + Math.PI;

                // With that heading fixed, x1 and z1 combine M11 and M21 to recover the remaining
                // angle, again rounded to six decimals.
                double x1 = Math.Round(Math.Sin(xAngle) * matrix.M21 + Math.Cos(xAngle) * matrix.M11, 6);
                double z1 = Math.Round(Math.Sin(xAngle) * matrix.M11 - Math.Cos(xAngle) * matrix.M21, 6);

                // Every branch reduces to Acos(x1) with the sign of z1: positive when z1 > 0,
                // negative otherwise, whatever the sign of x1. For example, x1 = 0.5 and z1 = -0.2
                // give -π/3.
                if (x1 > 0)
                    if (z1 > 0)
                        zAngle = Math.Abs(Math.Acos(x1));
                    else
                        zAngle = -Math.Abs(Math.Acos(x1));
                else
                    if (z1 > 0)
                    zAngle = Math.Abs(Math.Acos(x1));
                else
                    zAngle = -Math.Abs(Math.Acos(x1));
            }
            else if (-matrix.M32 < -0.998f)
            {
                // Same steps as the branch above but for pitch near -90 degrees; the down vector
                // (0,-1,0) is transformed, so the heading comes from the negated second row.
                wAngle = -Math.PI / 2;
                Y = new SlimDX.Vector3(0, -1, 0);
                Y = SlimDX.Vector3.TransformNormal(Y, matrix);
                Y.X = (float)Math.Round(Y.X, 6);
                Y.Z = (float)Math.Round(Y.Z, 6);

                if (Y.Z >= 0)
                    if (Y.X >= 0)
                        xAngle = Math.Atan2(Y.X, Y.Z);
                    else
                        xAngle = -Math.Atan2(-Y.X, Y.Z);
                else
                    if (Y.X >= 0)
                    xAngle = Math.PI - Math.Atan2(Y.X, -Y.Z);
                else
                    xAngle = Math.Atan2(-Y.X, -Y.Z) + Math.PI;

                double x1 = Math.Round(Math.Sin(xAngle) * matrix.M21 + Math.Cos(xAngle) * matrix.M11, 6);
                double z1 = Math.Round(Math.Sin(xAngle) * matrix.M11 - Math.Cos(xAngle) * matrix.M21, 6);

                if (x1 > 0)
                    if (z1 > 0)
                        zAngle = Math.Abs(Math.Acos(x1));
                    else
                        zAngle = -Math.Abs(Math.Acos(x1));
                else
                    if (z1 > 0)
                    zAngle = Math.Abs(Math.Acos(x1));
                else
                    zAngle = -Math.Abs(Math.Acos(x1));
            }
            else
            {
                // General case: yaw from M31 and M33, pitch from -M32, roll from M12 and M22,
                // matching a SlimDX yaw-pitch-roll matrix. For a pure 30-degree yaw, M31 = sin
                // 30°, M33 = cos 30° and M32 = M12 = 0, so yaw comes back as 30 degrees and pitch
                // and roll as 0.
                xAngle = Math.Atan2(matrix.M31, matrix.M33);
                wAngle = Math.Asin(-matrix.M32);
                zAngle = Math.Atan2(matrix.M12, matrix.M22);
            }

            rot.X = (float)wAngle;
            rot.Y = (float)xAngle;
            rot.Z = (float)zAngle;

            return true;
        }

        /// <summary>
        /// Scoped identifier matched by CNode.GetTransformNodeBySID; animation channel targets name
        /// such identifiers after their slash.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("sid")]
        public string SID;

        /// <summary>
        /// Raw element text that the helpers tokenize again on every call; no parsed value is
        /// cached.
        /// </summary>
        [System.Xml.Serialization.XmlText]
        public string Values;

        /// <summary>
        /// The invariant culture makes '.' the decimal separator regardless of the machine's
        /// regional settings, so 1.5 parses as one and a half even where ',' is the local
        /// separator.
        /// </summary>
        protected IFormatProvider numFormat = System.Globalization.CultureInfo.InvariantCulture;
    }

    #region lookat

    /// <summary>
    /// Has no parsing helper of its own; a lookat element is only reachable through
    /// GetTransformNodeBySID.
    /// </summary>
    public class CLookat : CTransformNode
    {
    }

    #endregion

    #region matrix

    /// <summary>
    /// Its result carries the Z mirroring and shear loss described in GetMatrix.
    /// </summary>
    public class CMatrix : CTransformNode
    {
        /// <summary>
        /// returns the transformation of this matrix element
        /// </summary>
        /// <returns></returns>
        public SlimDX.Matrix GetTransformation()
        {
            return GetMatrix();
        }
    }

    #endregion

    #region translate

    public class CTranslate : CTransformNode
    {
        /// <summary>
        /// Unlike GetVector3, this negates Z to match the mirroring in GetMatrix, so the text 1 2 3
        /// gives (1, 2, -3). A wrong token count or a bad number gives Zero.
        /// </summary>
        public SlimDX.Vector3 GetTranslation()
        {
            string[] token = LineParser.Tokenize(Values, ' ');
            if (token == null || token.Length != 3)
                return SlimDX.Vector3.Zero;

            SlimDX.Vector3 vec = SlimDX.Vector3.Zero;
            try
            {
                vec.X = float.Parse(token[0], numFormat);
                vec.Y = float.Parse(token[1], numFormat);
                vec.Z = -float.Parse(token[2], numFormat);
            }
            catch (FormatException)
            {
                return SlimDX.Vector3.Zero;
            }
            return vec;
        }
    }

    #endregion

    #region rotate

    public class CRotate : CTransformNode
    {
        /// <summary>
        /// Flags, so one rotate element can report several non-zero axis components at once.
        /// </summary>
        [Flags]
        public enum Axes
        {
            None = 0x00,
            X = 0x01,
            Y = 0x02,
            Z = 0x04
        }

        /// <summary>
        /// returns the rotation angles and axes combination of this element
        /// </summary>
        /// <param name="rotationAxes"></param>
        /// <returns></returns>
        public SlimDX.Vector3 GetRotation(out Axes rotationAxes)
        {
            // A rotate element holds an axis followed by an angle; the angle is used as written,
            // with no unit conversion.
            string[] token = LineParser.Tokenize(Values, ' ');

            // Set before the count check so the out parameter is defined on the early return.
            rotationAxes = Axes.None;

            if (token == null || token.Length != 4)
                return SlimDX.Vector3.Zero;

            SlimDX.Vector3 vec = SlimDX.Vector3.Zero;
            // X and Y of the axis are negated and Z kept, the same mirroring as GetMatrix. No
            // FormatException is caught here, so a malformed number reaches the caller.
            vec.X = -float.Parse(token[0], numFormat);
            vec.Y = -float.Parse(token[1], numFormat);
            vec.Z = float.Parse(token[2], numFormat);
            // Flags are set from the mirrored components; a negated zero compares equal to 0, so
            // it sets no flag.
            if (vec.X != 0)
                rotationAxes |= Axes.X;
            if (vec.Y != 0)
                rotationAxes |= Axes.Y;
            if (vec.Z != 0)
                rotationAxes |= Axes.Z;

            // The result is the axis scaled by the angle: 0 0 1 90 gives (0, 0, 90) with Axes.Z,
            // and 1 0 0 45 gives (-45, 0, 0) with Axes.X.
            vec = SlimDX.Vector3.Multiply(vec, float.Parse(token[3], numFormat));
            return vec;
        }

        /// <summary>
        /// Returns the axis exactly as written, without the X and Y negation GetRotation applies
        /// and without the angle; parse errors are not caught.
        /// </summary>
        public SlimDX.Vector3 GetRotationAxis()
        {
            string[] token = LineParser.Tokenize(Values, ' ');
            if (token == null || token.Length != 4)
                return SlimDX.Vector3.Zero;

            SlimDX.Vector3 vec = SlimDX.Vector3.Zero;
            vec.X = float.Parse(token[0], numFormat);
            vec.Y = float.Parse(token[1], numFormat);
            vec.Z = float.Parse(token[2], numFormat);

            return vec;
        }
    }

    #endregion

    #region scale

    /// <summary>
    /// Shares GetVector3, so scale factors are not mirrored.
    /// </summary>
    public class CScale : CTransformNode
    {
        /// <summary>
        /// returns the scale factors along the three coordinate axes
        /// </summary>
        /// <returns></returns>
        public SlimDX.Vector3 GetScaling()
        {
            return GetVector3();
        }
    }

    #endregion

    #region skew

    /// <summary>
    /// Reuses GetVector3, so the text must hold exactly three numbers or Zero comes back.
    /// </summary>
    public class CSkew : CTransformNode
    {
        /// <summary>
        /// returns the skewing definition of this element
        /// </summary>
        /// <returns></returns>
        public SlimDX.Vector3 GetSkewing()
        {
            return GetVector3();
        }
    }

    #endregion

    #endregion

    #region "Instances"

    /// <summary>
    /// Attributes shared by the instance elements; URL names the instanced element and is kept as
    /// plain text.
    /// </summary>
    public class CInstance
    {
        [System.Xml.Serialization.XmlAttribute("sid")]
        public string SID;

        [System.Xml.Serialization.XmlAttribute("name")]
        public string Name;

        [System.Xml.Serialization.XmlAttribute("url")]
        public string URL;

        [System.Xml.Serialization.XmlElement("extra")]
        public CExtra[] Extras;
    }

    public class CInstanceCamera : CInstance
    {
    }

    public class CInstanceLight : CInstance
    {
    }

    public class CInstanceNode : CInstance
    {
    }

    /// <summary>
    /// Adds the material binding whose common technique maps geometry material symbols to material
    /// targets through GetMaterialURL.
    /// </summary>
    public class CInstanceGeometry : CInstance
    {
        [System.Xml.Serialization.XmlElement("bind_material")]
        public CBindMaterial BindMaterial;
    }

    /// <summary>
    /// Technique hints and parameter overrides are stored as read and not interpreted by any method
    /// here.
    /// </summary>
    public class CInstanceEffect : CInstance
    {
        [System.Xml.Serialization.XmlElement("technique_hint")]
        public CTechniqueHint[] TechniqueHints;

        [System.Xml.Serialization.XmlElement("setparam")]
        public CSetParam[] SetParams;
    }

    public class CBindVertexInput
    {
        [System.Xml.Serialization.XmlAttribute("semantic")]
        public string Semantic;

        [System.Xml.Serialization.XmlAttribute("input_semantic")]
        public string InputSemantic;

        [System.Xml.Serialization.XmlAttribute("input_set")]
        public string InputSet;
    }

    /// <summary>
    /// Links a Symbol used inside geometry to a material Target; GetMaterialURL matches on Symbol.
    /// </summary>
    public class CInstanceMaterial
    {
        /* attributes */
        [System.Xml.Serialization.XmlAttribute("sid")]
        public string SID;

        [System.Xml.Serialization.XmlAttribute("name")]
        public string Name;

        [System.Xml.Serialization.XmlAttribute("target")]
        public string Target;

        [System.Xml.Serialization.XmlAttribute("symbol")]
        public string Symbol;

        /* elements */
        [System.Xml.Serialization.XmlElement("bind")]
        public CBind[] Binds;

        [System.Xml.Serialization.XmlElement("bind_vertex_input")]
        public CBindVertexInput[] BindVertexInputs;

        [System.Xml.Serialization.XmlElement("extra")]
        public CExtra[] Extras;
    }

    public class CBind
    {
        [System.Xml.Serialization.XmlAttribute("symbol")]
        public string Symbol;

        [System.Xml.Serialization.XmlAttribute("semantic")]
        public string Semantic;

        [System.Xml.Serialization.XmlAttribute("target")]
        public string Target;

        [System.Xml.Serialization.XmlElement("param")]
        public CParam Param;
    }

    /// <summary>
    /// Both a common technique and profile-specific techniques can be present; the only lookup
    /// here, GetMaterialURL, lives on TechniqueCommon.
    /// </summary>
    public class CBindMaterial
    {
        [System.Xml.Serialization.XmlElement("param")]
        public CParam[] Params;

        [System.Xml.Serialization.XmlElement("technique_common")]
        public CTechniqueCommon TechniqueCommon;

        [System.Xml.Serialization.XmlElement("technique")]
        public CTechniqueFX[] Techniques;

        [System.Xml.Serialization.XmlElement("extra")]
        public CExtra[] Extras;
    }

    #endregion

    #region "Scene"

    /// <summary>
    /// One scene-graph node: transform elements, instances and child nodes come straight from the
    /// XML, while Parent is filled in afterwards by InitChildNodes.
    /// </summary>
    public class CNode : CElement
    {
        [System.Xml.Serialization.XmlAttribute("sid")]
        public string SID;

        [System.Xml.Serialization.XmlAttribute("type")]
        public string Type;

        [System.Xml.Serialization.XmlAttribute("layer")]
        public string Layer;

        [System.Xml.Serialization.XmlElement("lookat")]
        public CLookat[] Lookats;

        [System.Xml.Serialization.XmlElement("matrix")]
        public CMatrix[] Matrices;

        [System.Xml.Serialization.XmlElement("rotate")]
        public CRotate[] Rotates;

        [System.Xml.Serialization.XmlElement("translate")]
        public CTranslate[] Translates;

        [System.Xml.Serialization.XmlElement("scale")]
        public CScale[] Scales;

        [System.Xml.Serialization.XmlElement("skew")]
        public CSkew[] Skews;

        [System.Xml.Serialization.XmlElement("instance_camera")]
        public CInstanceCamera[] InstanceCameras;

        [System.Xml.Serialization.XmlElement("instance_geometry")]
        public CInstanceGeometry[] InstanceGeometries;

        [System.Xml.Serialization.XmlElement("instance_light")]
        public CInstanceLight[] InstanceLights;

        [System.Xml.Serialization.XmlElement("instance_node")]
        public CInstanceNode[] InstanceNodes;

        [System.Xml.Serialization.XmlElement("node")]
        public CNode[] Nodes;

        [System.Xml.Serialization.XmlElement("extra")]
        public CExtra[] Extras;

        /// <summary>
        /// Ignored by the serializer, so it stays null until CVisualScene.InitNodes runs; top-level
        /// nodes keep a null Parent even after that.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public CNode Parent;

        /// <summary>
        /// Collects translate, rotate and scale elements into vectors and returns false when none
        /// is present, leaving translation zero, rotation zero, scale one and order YXZ. Matrix,
        /// skew and lookat elements are not consulted here.
        /// </summary>
        public bool GetTransformationVectors(out SlimDX.Vector3 translation, out SlimDX.Vector3 rotation,
            out SlimDX.Vector3 scaling, out Zalrafen.Basics.Axis.AxisRotationOrder rotationOrder)
        {
            bool foundTransformation = false;

            translation = SlimDX.Vector3.Zero;
            rotation = SlimDX.Vector3.Zero;
            scaling = new SlimDX.Vector3(1, 1, 1);
            rotationOrder = Zalrafen.Basics.Axis.AxisRotationOrder.YXZ;

            if (Translates != null)
            {
                // Only the first translate element is used; any later ones are ignored.
                translation = Translates[0].GetTranslation();
                foundTransformation = true;
            }

            if (Rotates != null)
            {
                int length = Rotates.Length;
                string axeString = "";

                // Rotation vectors are summed component-wise, and each element's axis name is
                // prepended, so the string lists axes in reverse document order.
                for (int i = 0; i < length; i++)
                {
                    CRotate.Axes axes;
                    SlimDX.Vector3 vec = Rotates[i].GetRotation(out axes);
                    axeString = axes.ToString() + axeString;
                    rotation = rotation + vec;
                }

                axeString = axeString.ToLower();
                // A single-axis flag prints as one letter and a combined one as a comma list, so
                // length 3 means three single-axis rotates. The switch undoes the reversal:
                // rotates in document order z, y, x build xyz, which maps to ZYX, so each case
                // yields the document order. A repeated axis matches no case and keeps YXZ.
                if (axeString.Length == 3)
                {
                    switch (axeString)
                    {
                        case "xyz":
                            rotationOrder = Zalrafen.Basics.Axis.AxisRotationOrder.ZYX;
                            break;
                        case "xzy":
                            rotationOrder = Zalrafen.Basics.Axis.AxisRotationOrder.YZX;
                            break;
                        case "yxz":
                            rotationOrder = Zalrafen.Basics.Axis.AxisRotationOrder.ZXY;
                            break;
                        case "yzx":
                            rotationOrder = Zalrafen.Basics.Axis.AxisRotationOrder.XZY;
                            break;
                        case "zxy":
                            rotationOrder = Zalrafen.Basics.Axis.AxisRotationOrder.YXZ;
                            break;
                        case "zyx":
                            rotationOrder = Zalrafen.Basics.Axis.AxisRotationOrder.XYZ;
                            break;
                    }
                }
                else
                    rotationOrder = 0;

                foundTransformation = true;
            }

            if (Scales != null)
            {
                // Only the first scale element is used; a parse failure there gives zero scale
                // rather than one.
                scaling = Scales[0].GetScaling();
                foundTransformation = true;
            }

            return foundTransformation;
        }

        /// <summary>
        /// Uses only the first matrix element; returns false with identity when the node has none.
        /// </summary>
        public bool GetTransformationMatrix(out SlimDX.Matrix transformation)
        {
            bool foundTransformation = false;
            transformation = Zalrafen.Kernel.Gfx.MatrixEx.Identity;

            if (Matrices != null)
            {
                transformation = Matrices[0].GetTransformation();
                foundTransformation = true;
            }

            return foundTransformation;
        }

        /// <summary>
        /// Sets Parent on every descendant, depth-first; since Parent is excluded from
        /// serialization, this has to run after the XML is read.
        /// </summary>
        internal void InitChildNodes()
        {
            if (Nodes == null)
                return;
            int childCount = Nodes.Length;

            for (int i = 0; i < childCount; i++)
            {
                Nodes[i].Parent = this;
                Nodes[i].InitChildNodes();
            }
        }

        /// <summary>
        /// Compares all direct children before descending, so a direct child beats any deeper node;
        /// below that, earlier children's subtrees are searched fully before later ones. This
        /// node's own ID is never compared, and a null or empty id gives null.
        /// </summary>
        public CNode GetNodeByID(string id)
        {
            if (id == null || id == "" || Nodes == null)
                return null;

            int count = Nodes.Length;

            for (int i = 0; i < count; i++)
            {
                if (Nodes[i].ID == id)
                    return Nodes[i];
            }

            CNode childNode = null;
            for (int i = 0; i < count; i++)
            {
                childNode = Nodes[i].GetNodeByID(id);
                if (childNode != null)
                    return childNode;
            }

            return null;
        }

        /// <summary>
        /// returns the transform node with a given SID within this node
        /// </summary>
        /// <param name="sid"></param>
        /// <returns></returns>
        public CTransformNode GetTransformNodeBySID(string sid)
        {
            // Element kinds are searched in a fixed order, translate, rotate, scale, skew, matrix
            // and then lookat, so when a SID repeats across kinds the earliest kind in that order
            // wins.
            if (sid == null || sid == "")
                return null;

            int length = 0;
            if (Translates != null && Translates.Length > 0)
            {
                length = Translates.Length;
                for (int i = 0; i < length; i++)
                {
                    if (sid == Translates[i].SID)
                        return Translates[i];
                }
            }

            if (Rotates != null && Rotates.Length > 0)
            {
                length = Rotates.Length;
                for (int i = 0; i < length; i++)
                {
                    if (sid == Rotates[i].SID)
                        return Rotates[i];
                }
            }

            if (Scales != null && Scales.Length > 0)
            {
                length = Scales.Length;
                for (int i = 0; i < length; i++)
                {
                    if (sid == Scales[i].SID)
                        return Scales[i];
                }
            }

            if (Skews != null && Skews.Length > 0)
            {
                length = Skews.Length;
                for (int i = 0; i < length; i++)
                {
                    if (sid == Skews[i].SID)
                        return Skews[i];
                }
            }

            if (Matrices != null && Matrices.Length > 0)
            {
                length = Matrices.Length;
                for (int i = 0; i < length; i++)
                {
                    if (sid == Matrices[i].SID)
                        return Matrices[i];
                }
            }

            if (Lookats != null && Lookats.Length > 0)
            {
                length = Lookats.Length;
                for (int i = 0; i < length; i++)
                {
                    if (sid == Lookats[i].SID)
                        return Lookats[i];
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Root of a scene graph; its top-level nodes receive no Parent, only their descendants do.
    /// </summary>
    public class CVisualScene : CElement
    {
        [System.Xml.Serialization.XmlElement("node")]
        public CNode[] Nodes;

        [System.Xml.Serialization.XmlElement("evaluate_scene")]
        public String[] EvaluateScenes;

        [System.Xml.Serialization.XmlElement("extra")]
        public CExtra[] Extras;

        /// <summary>
        /// Call after deserialization and before anything reads CNode.Parent.
        /// </summary>
        internal void InitNodes()
        {
            if (Nodes == null)
                return;
            int nodeCount = Nodes.Length;

            for (int i = 0; i < nodeCount; i++)
            {
                Nodes[i].InitChildNodes();
            }
        }

        /// <summary>
        /// returns the visual scene node with the requested ID within this visual scene
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public CNode GetNodeByID(string id)
        {
            // Same search as CNode.GetNodeByID: every top-level node first, then each subtree in
            // array order.
            if (id == null || id == "" || Nodes == null)
                return null;

            int count = Nodes.Length;

            for (int i = 0; i < count; i++)
            {
                if (Nodes[i].ID == id)
                    return Nodes[i];
            }

            CNode childNode = null;
            for (int i = 0; i < count; i++)
            {
                childNode = Nodes[i].GetNodeByID(id);
                if (childNode != null)
                    return childNode;
            }

            return null;
        }
    }

    #endregion

    #region "Effect"

    public class CTechniqueHint
    {
        [System.Xml.Serialization.XmlAttribute("platform")]
        public string Platform;

        [System.Xml.Serialization.XmlAttribute("ref")]
        public string Ref;

        [System.Xml.Serialization.XmlAttribute("profile")]
        public string Profile;
    }

    /// <summary>
    /// Holds whichever common-technique children the enclosing element uses: an accessor, material
    /// instances or a camera projection.
    /// </summary>
    public class CTechniqueCommon
    {
        [System.Xml.Serialization.XmlElement("accessor")]
        public CAccessor Accessor;

        [System.Xml.Serialization.XmlElement("instance_material")]
        public CInstanceMaterial[] InstanceMaterials;

        [System.Xml.Serialization.XmlElement("orthographic")]
        public COrthographic Orthographic;

        [System.Xml.Serialization.XmlElement("perspective")]
        public CPerspective Perspective;

        /// <summary>
        /// Returns the Target of the first material instance whose Symbol matches exactly, case
        /// included; a null name, no material instances or no match give null.
        /// </summary>
        public string GetMaterialURL(string materialName)
        {
            if (materialName == null || InstanceMaterials == null)
                return null;

            int length = InstanceMaterials.Length;
            for (int i = 0; i < length; i++)
            {
                if (InstanceMaterials[i].Symbol == materialName)
                    return InstanceMaterials[i].Target;
            }

            return null;
        }
    }

    /// <summary>
    /// Profile-specific technique whose children are kept as raw XML elements.
    /// </summary>
    public class CTechniqueCore
    {
        [System.Xml.Serialization.XmlAttribute("profile")]
        public string Profile;

        /// <summary>
        /// All non-COLLADA elements
        /// </summary>
        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Elements;

    }

    /// <summary>
    /// Each shading-model element maps to its own field, all typed CCommonShader; fields for absent
    /// models stay null.
    /// </summary>
    public class CTechniqueFX
    {
        /* attributes */
        [System.Xml.Serialization.XmlAttribute("sid")]
        public string SID;

        [System.Xml.Serialization.XmlAttribute("id")]
        public string ID;

        /* elements */
        [System.Xml.Serialization.XmlElement("constant")]
        public CCommonShader Constant;

        [System.Xml.Serialization.XmlElement("lambert")]
        public CCommonShader Lambert;

        [System.Xml.Serialization.XmlElement("phong")]
        public CCommonShader Phong;

        [System.Xml.Serialization.XmlElement("blinn")]
        public CCommonShader Blinn;
    }

    #endregion

    #region "Animation"

    /// <summary>
    /// Interprets a channel's target path of the form nodeID/SID, optionally followed by a dotted
    /// member or by one or two bracketed indices.
    /// </summary>
    public class CChannel
    {
        /// <summary>
        /// Used for the integer indices inside brackets.
        /// </summary>
        private IFormatProvider numFormat = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// the URL pointing to the sampler
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("source")]
        public string Source;

        /// <summary>
        /// the URL identifying the element being animated
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("target")]
        public string Target;

        /// <summary>
        /// This function parses the node's identifier out of the target string
        /// </summary>
        /// <returns></returns>
        public string GetTargetNodeID()
        {
            if (Target == null)
                return null;

            // Takes the text before the first slash: Box/rotateX.ANGLE gives Box, and a target
            // with no slash gives null.
            int index = Target.IndexOf("/", 0);

            if (index < 0)
                return null;

            return Target.Substring(0, index);
        }

        /// <summary>
        /// This function parses the name of the parameter that should be animated out of the target string
        /// </summary>
        /// <returns></returns>
        public string GetTargetParameterSID()
        {
            // Drops the node part, then cuts at the first '.' and at the first '(' found after
            // position 0: Box/rotateX.ANGLE gives rotateX and Box/transform(3)(1) gives transform.
            // A target ending in a slash gives an empty string, not null.
            if (Target == null || Target == "")
                return null;

            int index = Target.IndexOf("/", 0);
            if (index > -1)
            {
                // only accept the SID of the target parameter (without possible subsequent indicies and/or card members)!
                string ParameterSID = Target.Substring(index + 1, Target.Length - (index + 1));
                if (ParameterSID != null)
                {
                    index = ParameterSID.IndexOf(".", 0);
                    if (index > 0)
                        ParameterSID = ParameterSID.Substring(0, index);
                    index = ParameterSID.IndexOf("(", 0);
                    if (index > 0)
                        ParameterSID = ParameterSID.Substring(0, index);

                    return ParameterSID;
                }
            }

            return null;
        }

        /// <summary>
        /// Reports which part of the target parameter is animated, through coordinate and the
        /// return value: 0 to 3 for the x, y, z and angle members, -1 for the whole parameter, -2
        /// when nothing usable is found. coordinate is assigned on every return path.
        /// </summary>
        public int GetTargetParameterComponent(ref TransformationComponent coordinate)
        {
            if (Target == null || Target == "")
            {
                coordinate = TransformationComponent.None;
                return -2;
            }

            int index = Target.IndexOf("/", 0);
            if (index > -1)
            {
                // only accept the SID of the target parameter (without possible subsequent indicies and card members)!
                string ParameterSID = Target.Substring(index + 1, Target.Length - (index + 1));
                {
                    if (!(ParameterSID == ""))
                    {
                        index = ParameterSID.IndexOf(".", 0);

                        // Only a dot after the first character counts as a member separator;
                        // everything after it is matched case-insensitively, and an unknown member
                        // gives None and -2.
                        if (index > 0)
                        {
                            // this IS a card member!
                            string MemberName = ParameterSID.Substring(index + 1, ParameterSID.Length - (index + 1));

                            switch (MemberName.ToLower())
                            {
                                case "x":
                                    coordinate = TransformationComponent.X;
                                    return 0;
                                case "y":
                                    coordinate = TransformationComponent.Y;
                                    return 1;
                                case "z":
                                    coordinate = TransformationComponent.Z;
                                    return 2;
                                case "angle":
                                    coordinate = TransformationComponent.Angle;
                                    return 3;
                                default:
                                    coordinate = TransformationComponent.None;
                                    return -2;
                            }
                        }
                        else
                        {
                            // this ISN'T a card member

                            index = ParameterSID.IndexOf("(", 0);

                            // Bracketed form: the first pair is read as Column and the second as
                            // Row. Numbers that don't parse are swallowed by the empty catch
                            // blocks and leave the defaults -1 and -2.
                            if (index > 0)
                            {
                                int Column = -1;
                                int Row = -2;

                                int index2 = ParameterSID.IndexOf(")", 0);
                                string Tmp = ParameterSID.Substring(index + 1, (index2 - index) - 1);
                                string Tmp2 = null;
                                if (Tmp != null && Tmp != "")
                                {
                                    try
                                    {
                                        Column = Int32.Parse(Tmp, numFormat);
                                    }
                                    catch
                                    {
                                    }
                                    // The first index is removed with its brackets, so the second
                                    // IndexOf("(") finds the row bracket.
                                    ParameterSID = ParameterSID.Remove(index, (index2 - index) + 1);
                                }

                                // If the first brackets were empty nothing was removed, so this
                                // finds the same empty pair again and Row keeps -2.
                                index = ParameterSID.IndexOf("(", 0);
                                if (index > 0)
                                {
                                    Tmp2 = null;
                                    index2 = ParameterSID.IndexOf(")", 0);
                                    Tmp2 = ParameterSID.Substring(index + 1, (index2 - index) - 1);
                                    if (Tmp2 != null && Tmp2 != "")
                                    {
                                        try
                                        {
                                            Row = Int32.Parse(Tmp2, numFormat);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }

                                // With both indices the result is a flat 4×4 index: (3)(1) gives
                                // Column 3, Row 1 and returns 13 with Special. With a column only,
                                // (2) returns 2 and sets coordinate to the enum value 3, that is
                                // Column + 1.
                                if (Column > -1)
                                {
                                    if (Row > -1)
                                    {
                                        coordinate = TransformationComponent.Special;
                                        return Column * 4 + Row;
                                    }
                                    else if (Row > 3)
                                    {
                                        coordinate = TransformationComponent.Special;
                                        return Column;
                                    }
                                    else
                                    {
                                        coordinate = (TransformationComponent)(Column + 1);
                                        return Column;
                                    }
                                }
                            }

                            // No brackets, or no parseable column, means the whole parameter is
                            // animated.
                            coordinate = TransformationComponent.All;
                            return -1;
                        }
                    }
                }
            }

            // Reached when the target has no slash or nothing follows it.
            coordinate = TransformationComponent.None;
            return -2;
        }
    }

    /// <summary>
    /// Groups a sampler's inputs so each can be found by semantic.
    /// </summary>
    public class CSampler
    {
        [System.Xml.Serialization.XmlAttribute("id")]
        public string ID;

        [System.Xml.Serialization.XmlElement("input")]
        public CInput[] Inputs;

        /// <summary>
        /// Translates the enum to COLLADA's upper-case semantic names and returns the first input
        /// whose Semantic matches exactly; None, an unmapped value or a missing Inputs array give
        /// null.
        /// </summary>
        public CInput GetInputBySemantic(SemanticType semantic)
        {
            if (Inputs == null || semantic == SemanticType.None)
                return null;

            string inputName = null;

            switch (semantic)
            {
                case SemanticType.Input: inputName = "INPUT"; break;
                case SemanticType.Output: inputName = "OUTPUT"; break;
                case SemanticType.In_Tangent: inputName = "IN_TANGENT"; break;
                case SemanticType.Out_Tangent: inputName = "OUT_TANGENT"; break;
                case SemanticType.Interpolation: inputName = "INTERPOLATION"; break;
            }

            if (inputName == null)
                return null;

            int index = Inputs.Length;

            for (int i = 0; i < index; i++)
            {
                if (Inputs[i].Semantic == inputName)
                    return Inputs[i];
            }

            return null;
        }
    }

    /// <summary>
    /// Animations may nest, but the lookups below search only this level's Sources and Samplers,
    /// not those of child animations.
    /// </summary>
    public class CAnimation : CElement
    {
        [System.Xml.Serialization.XmlElement("animation")]
        public CAnimation[] Animations;

        [System.Xml.Serialization.XmlElement("source")]
        public CSource[] Sources;

        [System.Xml.Serialization.XmlElement("sampler")]
        public CSampler[] Samplers;

        [System.Xml.Serialization.XmlElement("channel")]
        public CChannel[] Channels;

        [System.Xml.Serialization.XmlElement("extra")]
        public CExtra[] Extras;

        /// <summary>
        /// returns the source with the specified ID within this animation
        /// returns null when source is not found
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public CSource GetSourceByID(string id)
        {
            // First exact ID match wins; a null or empty id or a missing array gives null.
            // GetSamplerByID follows the same rules.
            if (id == null || id == "" || Sources == null)
                return null;

            int count = Sources.Length;

            for (int i = 0; i < count; i++)
            {
                if (Sources[i].ID == id)
                    return Sources[i];
            }

            return null;
        }

        /// <summary>
        /// returns the sampler with the specified ID within this animation
        /// returns null when sampler is not found
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public CSampler GetSamplerByID(string id)
        {
            if (id == null || id == "" || Samplers == null)
                return null;

            int count = Samplers.Length;

            for (int i = 0; i < count; i++)
            {
                if (Samplers[i].ID == id)
                    return Samplers[i];
            }

            return null;
        }
    }

    #endregion

    #region "Geometry"

    public class CGeometry : CElement
    {
        [System.Xml.Serialization.XmlElement("mesh")]
        public CMesh Mesh;

        [System.Xml.Serialization.XmlElement("extra")]
        public CExtra[] Extras;
    }

    #endregion

    #region "Image"

    /// <summary>
    /// Image metadata; sizes and format stay strings and are not parsed into numbers here.
    /// </summary>
    public class CImage : CElement
    {
        [System.Xml.Serialization.XmlAttribute("format")]
        public string Format;

        [System.Xml.Serialization.XmlAttribute("height")]
        public string Height;

        [System.Xml.Serialization.XmlAttribute("width")]
        public string Width;

        [System.Xml.Serialization.XmlAttribute("depth")]
        public string Depth;

        /// <summary>
        /// The init_from child is read as plain element text.
        /// </summary>
        [System.Xml.Serialization.XmlElement("init_from")]
        public string Init_from;

        [System.Xml.Serialization.XmlElement("data")]
        public object Data;

        public bool hasData = false;
    }

    #endregion

    #region "Camera"

    public class CCamera : CElement
    {
        [System.Xml.Serialization.XmlElement("extra")]
        public CExtra[] Extras;

        [System.Xml.Serialization.XmlElement("optics")]
        public COptics Optics;
    }

    /// <summary>
    /// Camera optics; the projection itself sits in TechniqueCommon as an orthographic or
    /// perspective element.
    /// </summary>
    public class COptics
    {
        [System.Xml.Serialization.XmlElement("technique_common")]
        public CTechniqueCommon TechniqueCommon;

        [System.Xml.Serialization.XmlElement("technique")]
        public CTechniqueCore[] Techniques;

        [System.Xml.Serialization.XmlElement("extra")]
        public CExtra[] Extras;

        /// <summary>
        /// One optic value, an optional sid attribute plus text; the value stays a string for the
        /// caller to parse.
        /// </summary>
        public class Params
        {
            [System.Xml.Serialization.XmlAttribute("sid")]
            public string Sid;

            [System.Xml.Serialization.XmlText]
            public string Value;
        }
    }

    /// <summary>
    /// Orthographic projection values, each a COptics.Params left as text; absent elements stay
    /// null.
    /// </summary>
    public class COrthographic
    {
        [System.Xml.Serialization.XmlElement("xmag")]
        public COptics.Params XMAg;

        [System.Xml.Serialization.XmlElement("ymag")]
        public COptics.Params YMAg;

        [System.Xml.Serialization.XmlElement("aspect_ratio")]
        public COptics.Params AspectRatio;

        [System.Xml.Serialization.XmlElement("znear")]
        public COptics.Params ZNear;

        [System.Xml.Serialization.XmlElement("zfar")]
        public COptics.Params ZFar;
    }

    /// <summary>
    /// Perspective projection values, each a COptics.Params left as text; absent elements stay
    /// null.
    /// </summary>
    public class CPerspective
    {
        [System.Xml.Serialization.XmlElement("xfov")]
        public COptics.Params XFov;

        [System.Xml.Serialization.XmlElement("yfov")]
        public COptics.Params YFov;

        [System.Xml.Serialization.XmlElement("aspect_ratio")]
        public COptics.Params AspectRatio;

        [System.Xml.Serialization.XmlElement("znear")]
        public COptics.Params ZNear;

        [System.Xml.Serialization.XmlElement("zfar")]
        public COptics.Params ZFar;
    }
    #endregion
}
