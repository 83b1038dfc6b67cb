namespace Zalrafen.Import
{
    using System;
    using System.Collections;

    using System.Drawing;


    using SlimDX;
    using SlimDX.Direct3D9;

    using Zalrafen.Kernel.Animation;
    using Zalrafen.Kernel.Gfx;

    #region Vertex

    //--------------------------------------------------------------------------
    // Vertex
    //--------------------------------------------------------------------------
    /// <summary>
    /// Structur hold the Vertex components e.g. position, normal and a texture 
    /// coordinate
    /// </summary>
    public struct Vertex
    {
        /// <summary>
        /// Vertex position x/y/z
        /// </summary>
        public Vector3 pos;
        /// <summary>
        /// Normal vector for vertex
        /// </summary>
        public Vector3 normal;
        /// <summary>
        /// Texture coordinates u/v
        /// </summary>
        public Vector2 tex;

        public Vertex(Vector3 pos, Vector3 normal, Vector2 tex)
        {
            this.pos = pos;
            this.normal = normal;
            this.tex = tex;
        }

        /// <summary>
        /// Returns true if the position and the normal equals this Vertex and
        /// the given Vertex.
        /// </summary>
        /// <param name="vtx">Vertex</param>
        /// <returns></returns>
        public bool EqualsDueNormals(Vertex vtx, float nDiffThresh)
        {
            if (!pos.Equals(vtx.pos))
                return false;

            Vector3 normalDiff = normal - vtx.normal;

            float normLength = normalDiff.LengthSquared();
            if (normLength > nDiffThresh * nDiffThresh)
                return false;

            return true;
        }

        /// <summary>
        /// Trasform the vertex due to the hierachy transformation.
        /// </summary>
        /// <param name="group"></param>
        internal void Transform(GroupHierachy group)
        {
            // A null group leaves the vertex untransformed.
            if (group == null)
                return;

            // Transform position and normal
            pos = Vector3.TransformCoordinate(pos, group.GlobalTransform);
            // TransformNormal ignores the translation part, so normals only rotate and scale. They
            // are not renormalized here.
            normal = Vector3.TransformNormal(normal, group.GlobalTransform);
        }
    }

    #endregion

    #region Vertex Entry
    //--------------------------------------------------------------------------
    // VertexEntry
    //--------------------------------------------------------------------------
    /// <summary>
    /// Structur hold the Vertex value and the index of the position in the 
    /// vertex buffer. 
    /// </summary>
    public struct VertexEntry
    {
        public Vertex vertex;
        public int index;

        public VertexEntry(Vertex vertex, int index)
        {
            this.vertex = vertex;
            this.index = index;
        }
    }

    #endregion

    #region Material Ex
    //--------------------------------------------------------------------------
    // MaterialEx
    //--------------------------------------------------------------------------
    /// <summary>
    /// Structure for Material extension. Holds the D3D Material and the texture
    /// name in an extra string.
    /// </summary>
    public struct MaterialEx
    {
        public Material material;
        public string texName;

        public MaterialEx(Material mat, string texName)
        {
            material = mat;
            this.texName = texName;
        }
    }
    #endregion

    #region Extended Material Wrap
    /// <summary>
    /// Wraps an ExtendedMaterial so duplicate materials can be matched by value.
    /// </summary>
    public class ExtMaterialWrap
    {
        private ExtendedMaterial extMat;

        public ExtMaterialWrap(ExtendedMaterial extMat)
        {
            this.extMat = extMat;
        }

        public override bool Equals(object obj)
        {
            // Casts without a type check, so a null or different type passed to Equals throws
            // instead of returning false.
            ExtMaterialWrap extMatWrap = (ExtMaterialWrap)obj;

            ExtendedMaterial extMatCmp = extMatWrap.extMat;

            // Texture names must both be null or both be non-null.
            if (extMat.TextureFileName != null &&
                extMatCmp.TextureFileName == null ||
                extMat.TextureFileName == null &&
                extMatCmp.TextureFileName != null)
            {
                return false;
            }
            // One of these isn't null
            if (extMat.TextureFileName != null &&
                extMatCmp.TextureFileName != null)
            {
                if (!extMat.TextureFileName.Equals(extMatCmp.TextureFileName))
                {
                    return false;
                }
            }
            // The five D3D material terms must all match. The texture name was checked above.
            if (extMat.MaterialD3D.Ambient.Equals(extMatCmp.MaterialD3D.Ambient) &&
                extMat.MaterialD3D.Diffuse.Equals(extMatCmp.MaterialD3D.Diffuse) &&
                extMat.MaterialD3D.Emissive.Equals(extMatCmp.MaterialD3D.Emissive) &&
                extMat.MaterialD3D.Specular.Equals(extMatCmp.MaterialD3D.Specular) &&
                extMat.MaterialD3D.Power.Equals(extMatCmp.MaterialD3D.Power))
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes only the diffuse color. Materials that are equal always share a diffuse
            // color, so equal objects get equal hashes.
            return extMat.MaterialD3D.Diffuse.GetHashCode();
        }
    }

    #endregion

    #region Camera Parameter

    /// <summary>
    /// Camera settings in which a negative value means "not set". Validation fills in missing
    /// values where it can and records whether the set is usable.
    /// </summary>
    public struct CameraParameter
    {
        /// <summary> Projection type perspective etc.. </summary>
        public ProjectionType Projection;
        /// <summary> Camera type, dynamic or static </summary>
        public CameraType Camera;
        /// <summary> Aspect ratio </summary>
        public Single AspectRatio;
        /// <summary> Field of view horizontal (x) </summary>
        public Single FovX;
        /// <summary> Field of view vertical (y) </summary>
        public Single FovY;
        /// <summary> Center point x for orthogonal/fov projection </summary>
        public Single CenterX;
        /// <summary> Center point y for orthogonal/fov projection </summary>
        public Single CenterY;
        /// <summary> Size of projection window in x (only used by orthogonal projection) </summary>
        public Single SizeX;
        /// <summary> Size of projection window in xy(only used by orthogonal projection) </summary>
        public Single SizeY;
        /// <summary> near viewing distance </summary>
        public Single ZNear;
        /// <summary> far viewing distance </summary>
        public Single ZFar;
        /// <summary> check if CameraParamter is valid to set </summary>
        private bool isValid;

        /// <summary>
        /// Check if CameraParameter structure is valid to set.
        /// </summary>
        public bool IsValid
        {
            get { return this.isValid; }
        }

        public CameraParameter(ProjectionType projection, CameraType camera,
                                Single aspectRatio, Single fovX, Single fovY,
                                Single zNear, Single zFar)
        {
            this.Projection = projection;
            this.Camera = camera;
            this.AspectRatio = aspectRatio;
            this.FovX = fovX;
            this.FovY = fovY;
            this.ZNear = zNear;
            this.ZFar = zFar;
            // Not for Perspective
            this.CenterX = 0.0f;
            this.CenterY = 0.0f;
            // Orthogonal size defaults to 10 by 10 when this constructor is used.
            this.SizeX = 10.0f;
            this.SizeY = 10.0f;
            // Default not valid
            this.isValid = false;
            // Validate the parameter due to the projection type
            this.isValid = this.ValidateParameters();
        }

        public CameraParameter(ProjectionType projection, CameraType camera,
                       Single aspectRatio, Single fovX, Single fovY,
                       Single sizeX, Single sizeY,
                       Single zNear, Single zFar)
        {
            this.Projection = projection;
            this.Camera = camera;
            this.AspectRatio = aspectRatio;
            this.FovX = fovX;
            this.FovY = fovY;
            this.SizeX = sizeX;
            this.SizeY = sizeY;
            this.ZNear = zNear;
            this.ZFar = zFar;
            // Perspective
            this.CenterX = 0.0f;
            this.CenterY = 0.0f;
            // Default not valid
            this.isValid = false;
            // Validate the parameter due to the projection type
            this.isValid = this.ValidateParameters();
        }

        public CameraParameter(ProjectionType projection, CameraType camera,
               Single aspectRatio, Single fovX, Single fovY,
               Single sizeX, Single sizeY, Single centerX, Single centerY,
               Single zNear, Single zFar)
        {
            this.Projection = projection;
            this.Camera = camera;
            this.AspectRatio = aspectRatio;
            this.FovX = fovX;
            this.FovY = fovY;
            this.SizeX = sizeX;
            this.SizeY = sizeY;
            this.CenterX = centerX;
            this.CenterY = centerY;
            this.ZNear = zNear;
            this.ZFar = zFar;
            // Default not valid
            this.isValid = false;
            // Validate the parameter due to the projection type
            this.isValid = this.ValidateParameters();
        }

        /// <summary>
        /// Projection types other than FOV and Orthogonal are always valid.
        /// </summary>
        private bool ValidateParameters()
        {
            if (this.Projection == ProjectionType.FOV)
            {
                // FOV, both Fovs must be set
                if (AspectRatio < 0.0f)
                {
                    if (FovX > 0.0f && FovY > 0.0f)
                    {
                        // With no aspect ratio given, it is taken as FovX / FovY, for example 60 /
                        // 45 gives about 1.33.
                        this.AspectRatio = this.FovX / this.FovY;
                    }
                    else
                    {
                        this.AspectRatio = 1.0f;
                    }
                }
                // At least one field of view must be set.
                if (FovX < 0.0f && FovY < 0.0f)
                {
                    return false;
                }
                if (FovX < 0.0f)
                {
                    // The missing field of view comes from the other one and the aspect ratio, for
                    // example FovY 45 with aspect 1.5 gives FovX 67.5.
                    FovX = FovY * AspectRatio;
                }
                else if (FovY < 0.0f)
                {
                    FovY = FovX / AspectRatio;
                }
                // The near plane must lie strictly in front of the far plane.
                if (ZNear >= ZFar)
                {
                    return false;
                }
            }
            else if (this.Projection == ProjectionType.Orthogonal)
            {
                // SizeX,SizeY at least one need to be set
                if (SizeX < 0.0f && SizeY < 0.0f)
                {
                    return false;
                }
                // A single missing size is derived from the other one, with a default aspect of 1
                // if none is given.
                if (SizeX < 0.0f || SizeY < 0.0f)
                {
                    if (AspectRatio < 0.0f)
                    {
                        AspectRatio = 1.0f;
                    }
                    if (SizeX < 0.0f)
                    {
                        // For example SizeY 10 with aspect 2 gives SizeX 20.
                        this.SizeX = this.SizeY * this.AspectRatio;
                    }
                    else if (SizeY < 0.0f)
                    {
                        SizeY = SizeX / AspectRatio;
                    }
                }
                if (ZNear >= ZFar)
                {
                    return false;
                }
            }
            return true;
        }
    }
    #endregion

    /// <summary>
    /// Holds the start and end index for a mesh subset.
    /// </summary>
    public struct Range
    {
        /// <summary> Mesh subset start/offset index </summary>
        public int startIndex;
        /// <summary> Mesh subset end index </summary>
        public int endIndex;

        public Range(int start, int end)
        {
            startIndex = start;
            endIndex = end;
        }
    }

    #region Animation Structures
    //--------------------------------------------------------------------------
    // ImportedKeyFrame
    //--------------------------------------------------------------------------
    internal class ImportedKeyFrame
    {
        internal double xPosition;    // time
        internal double yValue;   // property value
        internal SplineInterpolationMode interpolationMode;
        internal SplineHandleMode handleMode;
        private DVector handleLeft;   // bezier handle left
        private DVector handleRight;  // bezier handle right

        internal DVector HandleLeft
        {
            get { return handleLeft; }
        }
        internal DVector HandleRight
        {
            get { return handleRight; }
        }
        internal DVector HandleLeftAbs
        {
            get
            {
                // Handles are stored relative to the key, so the absolute handle adds the key's
                // time and value. An offset of (-1, 2) on a key at (10, 5) gives (9, 7).
                return new DVector(handleLeft.X + xPosition,
                                         handleLeft.Y + yValue);
            }
        }
        internal DVector HandleRightAbs
        {
            get
            {
                return new DVector(handleRight.X + xPosition,
                                         handleRight.Y + yValue);
            }
        }

        internal ImportedKeyFrame
            (double xPos, double yValue,
             SplineInterpolationMode interpolationMode)
        {
            xPosition = xPos;
            this.yValue = yValue;

            this.interpolationMode = interpolationMode;
        }

        internal ImportedKeyFrame
            (double xPos, double yValue,
             SplineInterpolationMode interpolationMode,
             SplineHandleMode handleMode,
             DVector handleL, DVector handleR)
        {
            xPosition = xPos;
            this.yValue = yValue;

            this.interpolationMode = interpolationMode;
            this.handleMode = handleMode;
            this.handleLeft = handleL;
            this.handleRight = handleR;
        }

        internal void SetLeftHandle(double xOffset, double yOffset)
        {
            this.handleLeft = new DVector(xOffset, yOffset);
        }

        internal void SetRightHandle(double xOffset, double yOffset)
        {
            this.handleRight = new DVector(xOffset, yOffset);
        }

        internal void SetLeftHandleAbs(double xPos, double yPos)
        {
            // Stores the absolute point as an offset from this key, the inverse of HandleLeftAbs.
            this.handleLeft = new DVector(xPos - xPosition, yPos - yValue);
        }

        internal void SetRightHandleAbs(double xPos, double yPos)
        {
            this.handleRight = new DVector(xPos - xPosition, yPos - yValue);
        }

        /// <summary>
        /// Flips the keyframe. So the value and the tangents changes
        /// there sign.
        /// </summary>
        internal void FlipKeyFrame()
        {
            // Only the value and the handles' Y are negated. Time and handle X stay the same, so
            // the curve is mirrored in value only.
            yValue = -yValue;

            handleLeft.Y = -handleLeft.Y;
            handleRight.Y = -handleRight.Y;
        }

        /// <summary>
        /// Constructs a Zalrafen SplineInterpolationMode from the string value
        /// in Collada (COLLADA_1_1_28) format.
        /// </summary>
        /// <param name="mode">Collada 1.1 string from xml file.</param>
        /// <returns>Corresponding SplineInterpolationMode.</returns>
        internal static SplineInterpolationMode GetSplineInterpolationCollada(string mode)
        {
            // A missing mode, or one not listed below, falls back to Bezier (the smooth mode).
            if (null == mode)
            {
                return SplineInterpolationMode.Bezier;
            }
            switch (mode.ToLower())
            {
                case "step":
                    return SplineInterpolationMode.Const;
                case "linear":
                    return SplineInterpolationMode.Linear;
                case "bezier":
                    return SplineInterpolationMode.Bezier;
                default:
                    return SplineInterpolationMode.Bezier;
            }
        }

        /// <summary>
        /// Builds the property name an imported channel animates, such as channel name plus
        /// component for an axis. Unsupported channel or component values throw, and other target
        /// types return null.
        /// </summary>
        internal static string CreateTargetPropertyName
            (TransformationChannel transChannel,
             TransformationComponent transComponent,
             AnimationTargetType targetType)
        {
            switch (targetType)
            {
                case AnimationTargetType.Axis:
                    switch (transChannel)
                    {
                        // Undefined enums throw an exception
                        case TransformationChannel.None:
                        case TransformationChannel.Special:
                            throw new
                                ArgumentException
                                ("Can't resolve Property Name " +
                                 "for the Animation binding!");
                        default:

                            switch (transComponent)
                            {
                                // Undefined enums throw an exception
                                case TransformationComponent.None:
                                case TransformationComponent.All:
                                case TransformationComponent.Special:
                                    throw new
                                        ArgumentException
                                        ("Can't resolve Property Name " +
                                         "for the Animation binding!");
                            }
                            break;
                    }

                    string propName = transChannel.ToString();

                    // Axis s being animated don't serve for angle, we can remove it
                    if ((transComponent & TransformationComponent.Angle) ==
                        TransformationComponent.Angle)
                    {
                        transComponent =
                            transComponent &
                            ~TransformationComponent.Angle;
                    }

                    propName += transComponent.ToString();

                    return propName;

                case AnimationTargetType.SimpleCamera:
                    switch (transChannel)
                    {
                        // Undefined enums throw an exception
                        case TransformationChannel.None:
                        case TransformationChannel.Special:
                            throw new
                                ArgumentException
                                ("Can't resolve Property Name " +
                                 "for the Animation binding!");
                        default:

                            switch (transComponent)
                            {
                                // Undefined enums throw an exception
                                case TransformationComponent.None:
                                case TransformationComponent.All:
                                case TransformationComponent.Special:
                                    throw new
                                        ArgumentException
                                        ("Can't resolve Property Name " +
                                         "for the Animation binding!");
                            }
                            break;
                    }
                    // Simple Camera only has "Position" and "Rotation"
                    // as properties (not like Axis)
                    string targetPropertyName = null;

                    // Position has the same behaviour
                    if ((transChannel &
                         TransformationChannel.Position) > 0)
                    {
                        targetPropertyName = "Position";
                        targetPropertyName += transComponent.ToString();
                    }
                    // Rotation s way different
                    else if ((transChannel &
                         TransformationChannel.Rotation) > 0)
                    {
                        // Remove "angle" notation
                        if ((transComponent |
                                TransformationComponent.Angle) != 0)
                        {
                            transComponent =
                                transComponent &
                                ~TransformationComponent.Angle;
                        }
                        // Rotation maps X, Y and Z to Tilt, Pan and Roll. Any other component
                        // leaves the name null.
                        switch (transComponent)
                        {
                            case TransformationComponent.X:
                                targetPropertyName = "Tilt";
                                break;
                            case TransformationComponent.Y:
                                targetPropertyName = "Pan";
                                break;
                            case TransformationComponent.Z:
                                targetPropertyName = "Roll";
                                break;
                        }
                    }

                    return targetPropertyName;

                default:
                    return null;
            }
        }
    }

    //--------------------------------------------------------------------------
    // AnimationChannel
    //--------------------------------------------------------------------------
    internal class AnimationChannel
    {
        TransformationChannel channel;
        TransformationComponent component;

        ArrayList keyframeCollection;

        internal TransformationChannel Channel
        {
            get { return channel; }
        }
        internal TransformationComponent Component
        {
            get { return component; }
        }
        internal ArrayList KeyframeCollection
        {
            get { return keyframeCollection; }
        }
        internal bool IsValid
        {
            get
            {
                if (keyframeCollection != null &&
                    keyframeCollection.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// A Animation Channel binds keyframes for a channel and
        /// component e.g. position x.
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="component"></param>
        internal AnimationChannel
            (TransformationChannel channel,
             TransformationComponent component)
        {

            // A channel needs both a channel and a component; None in either throws.
            if (channel == TransformationChannel.None)
            {
                throw new
                    ArgumentException("Transformation channel "
                     + "is not specified!", "channel");
            }
            if (component == TransformationComponent.None)
            {
                throw new
                    ArgumentException("Transformation component "
                     + "is not specified!", "component");
            }

            this.channel = channel;
            this.component = component;

            keyframeCollection = new System.Collections.ArrayList();
        }

        /// <summary>
        /// Flip the target if it have to be changed due to an Right Handed
        /// to Left Handed coordinate system conversion.
        /// </summary>
        /// <returns></returns>
        internal bool FlipChannelDueRH2LHConversion(bool translation, bool rotation)
        {
            if (!this.IsValid)
                return false;
            
            if (channel == TransformationChannel.Position &&
                (component & TransformationComponent.Z) ==
                    TransformationComponent.Z &&
                   translation)
            {
                
                int count = keyframeCollection.Count;

                for (int i = 0; i < count; i++)
                {
                    ((ImportedKeyFrame)keyframeCollection[i]).FlipKeyFrame();
                }

                return true;
            }
            if (channel == TransformationChannel.Rotation &&
                (component & TransformationComponent.X) ==
                    TransformationComponent.X ||
                channel == TransformationChannel.Rotation &&
                (component & TransformationComponent.Y) ==
                    TransformationComponent.Y)
            {
                if (rotation) 
                {
                    int count = keyframeCollection.Count;

                    for (int i = 0; i < count; i++)
                    {
                        ((ImportedKeyFrame)keyframeCollection[i]).FlipKeyFrame();
                    }

                    return true;
                }
            }

            return false;
        }

        internal bool FlipChannels
            (TransformationChannel channelFilter,
             TransformationComponent componentFilter)
        {
            if (!this.IsValid)
                return false;

            // Flips when the channel and the component each share at least one bit with their
            // filters.
            if ((channel & channelFilter) != 0 &&
                (component & componentFilter) != 0)
            {
                int count = keyframeCollection.Count;

                for (int i = 0; i < count; i++)
                {
                    ((ImportedKeyFrame)keyframeCollection[i]).FlipKeyFrame();
                }

                return true;
            }
            return false;
        }

        internal bool AddKeyframe(ImportedKeyFrame keyframe)
        {
            // Null keyframes are refused, so the collection holds only ImportedKeyFrame instances,
            // which the flip casts rely on.
            if (keyframe == null)
                return false;

            keyframeCollection.Add(keyframe);
            return true;
        }

        internal bool AddKeyframeRange(ImportedKeyFrame[] keyframes)
        {
            // A null or empty array is refused and returns false.
            if (keyframes == null || keyframes.Length == 0)
                return false;

            keyframeCollection.AddRange(keyframes);
            return true;
        }
    }
    #endregion
}
