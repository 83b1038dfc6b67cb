/*
 * Builds the 2D texture-coordinate transform for a material mapping group from alignment,
 * position, per-axis scaling, a shared scaling factor and a Z rotation in degrees. CreateMembers
 * creates each of these values as a member under BGroup.A. Serialize and Deserialize stream them
 * in one fixed order after the base data. When BGroup.A is among the flags passed in, Validate
 * turns them into a Matrix, stores it in Transformation and adds BGroup.pg to the flags. A
 * LegacyTransform switch picks an older matrix layout and a different display name; it is set by
 * one preset and has been persisted since format version 2.
 */
using System;
using SlimDX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Nodes.Material
{
    [MetaData]
    public class PgMapping2D : PgMapping
    {
        #region Preset

        /// <summary>
        /// Sets UV source 0 and turns on LegacyTransform, so Validate takes the older matrix path
        /// and DisplayName shows the legacy string; its label "UV0" is the same as the one on
        /// PRESET_Uv0.
        /// </summary>
        internal static PropertyGroupPreset PRESET_Legacy_Uv0 = new PropertyGroupPreset<PgMapping2D>("UV0", (pg) =>
        {
            pg.UvSource = 0;
            pg.LegacyTransform = true;
        });

        internal static PropertyGroupPreset PRESET_Uv0 = new PropertyGroupPreset<PgMapping2D>("UV0", (pg) =>
        {
            pg.UvSource = 0;
        });

        internal static PropertyGroupPreset PRESET_Uv1 = new PropertyGroupPreset<PgMapping2D>("UV1", (pg) =>
        {
            pg.UvSource = (TexUvSource2D)1;
        });

        internal static PropertyGroupPreset PRESET_ScreenAligned = new PropertyGroupPreset<PgMapping2D>("Screen Aligned", (pg) =>
        {
            pg.UvSource = TexUvSource2D.Screen;
        });

        internal static PropertyGroupPreset PRESET_UvDistorted = new PropertyGroupPreset<PgMapping2D>("UV Distorted", (pg) =>
        {
            pg.UvSource = TexUvSource2D.UV4_Distortion;
        });
        

        /// <summary>
        /// Presets offered for this group; each lambda only sets UvSource and leaves the transform
        /// members at the values CreateMembers gave them.
        /// </summary>
        internal static readonly System.Collections.Generic.IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
        {
            PRESET_Uv0,
            PRESET_Uv1,
            PRESET_ScreenAligned,
            PRESET_UvDistorted
        };

        #endregion

        #region Members

        /// <summary>
        /// Selects the matrix layout in Validate and the text of DisplayName; it has no property,
        /// is set by PRESET_Legacy_Uv0 and is restored by Deserialize.
        /// </summary>
        private bool LegacyTransform;

        #region AlignX

        /// <summary>
        /// Holds the VAlignmentX as an int; Validate maps Left to 0, Right to 1 and any other value
        /// to 0.5, which becomes the pivot in UV space.
        /// </summary>
        protected VInt32 _AlignX;

        [VCategory("Align")]
        [System.ComponentModel.DefaultValue(VAlignmentX.Center)]
        [Sort(100, 1)]
        public VAlignmentX AlignX
        {
            get
            {
                return (VAlignmentX)_AlignX.Value;
            }
            set
            {
                _AlignX.SetValue((int)value);
            }
        }

        #endregion AlignX

        #region AlignY

        protected VInt32 _AlignY;

        [VCategory("Align")]
        [System.ComponentModel.DefaultValue(VAlignmentY.Center)]
        [Sort(101, 1)]
        public VAlignmentY AlignY
        {
            get
            {
                return (VAlignmentY)_AlignY.Value;
            }
            set
            {
                _AlignY.SetValue((int)value);
            }
        }

        #endregion AlignY

        #region PositionX

        protected VSingle _PositionX;

        [VCategory("Position")]
        [System.ComponentModel.DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)]
        [Sort(102, 2)]
        public float PositionX
        {
            get
            {
                return _PositionX.Value;
            }
            set
            {
                _PositionX.SetValue(value);
            }
        }
        #endregion PositionX

        #region PositionY

        protected VSingle _PositionY;

        [VCategory("Position")]
        [System.ComponentModel.DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.1f)] 
        [Sort(103, 2)]
        public float PositionY
        {
            get
            {
                return _PositionY.Value;
            }
            set
            {
                _PositionY.SetValue(value);
            }
        }
        #endregion PositionY

        #region ScalingX

        protected VSingle _ScalingX;

        [VCategory("Scaling")]
        [System.ComponentModel.DefaultValue(1.0f)]
        [MinMax(float.MinValue,float.MaxValue,0.01f)]
        [Sort(104, 3)]
        public float ScalingX
        {
            get
            {
                return _ScalingX.Value;
            }
            set
            {
                _ScalingX.SetValue(value);
            }
        }
        #endregion ScalingX

        #region ScalingY

        protected VSingle _ScalingY;

        [VCategory("Scaling")]
        [System.ComponentModel.DefaultValue(1.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)] 
        [Sort(105, 3)]
        public float ScalingY
        {
            get
            {
                return _ScalingY.Value;
            }
            set
            {
                _ScalingY.SetValue(value);
            }
        }
        #endregion ScalingY

        #region ScalingFactorAll

        /// <summary>
        /// Multiplies both ScalingX and ScalingY; Validate divides by the products, so a factor of
        /// 2 halves how fast the UVs change across the surface.
        /// </summary>
        protected VSingle _ScalingFactorAll;

        [VCategory("ScalingFactor")]
        [System.ComponentModel.DefaultValue(1.0f)]
        [MinMax(float.MinValue, float.MaxValue, 0.01f)] 
        [Sort(106, 3)]
        public float ScalingFactorAll
        {
            get
            {
                return _ScalingFactorAll.Value;
            }
            set
            {
                _ScalingFactorAll.SetValue(value);
            }
        }
        #endregion ScalingFactorAll

        #region RotationZ

        /// <summary>
        /// Angle in degrees; Validate converts it to radians before building the rotation.
        /// </summary>
        protected VSingle _RotationZ;

        [VCategory("Rotation")]
        [System.ComponentModel.DefaultValue(0.0f)]
        [MinMax(float.MinValue, float.MaxValue, 1f)] 
        [Sort(107, 4)]
        public float RotationZ
        {
            get
            {
                return _RotationZ.Value;
            }
            set
            {
                _RotationZ.SetValue(value);
            }
        }

        #endregion RotationZ

        /// <summary>
        /// Reads and writes the base class's _UvSource integer, reinterpreted as TexUvSource2D.
        /// </summary>
        [VBindable]
        [System.ComponentModel.DefaultValue((TexUvSource2D)0)]
        [Sort(1,1)]
        public virtual TexUvSource2D UvSource
        {
            get
            {
                return (TexUvSource2D)_UvSource.Value;
            }

            set
            {
                _UvSource.SetValue((int)value);
            }
        }

        protected override TexUvSource DefaultTexUvSource
        {
            get
            {
                return 0;
            }
        }

        #endregion Members

        public PgMapping2D(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        public override string StaticName => DN;

        /// <summary>
        /// Legacy groups show a separate resource string instead of DN, so the older layout is
        /// visible in the name.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                if (!LegacyTransform)
                    return DN;
                else
                    return MetaData.PropertyGroups.PgMapping2D_DN_Legacy;

            }
        }

        #region CMode(l)

        /// <summary>
        /// Creates each transform member under BGroup.A, the flag that Validate checks before it
        /// rebuilds the matrix; the scaling members start at 1 and the rest start at 0.
        /// </summary>
        protected override void CreateMembers()
        {
            base.CreateMembers();
            _AlignX = new VInt32(BGroup.A, Component, 0) 
            {
                Favored = true
            };
            _AlignY = new VInt32(BGroup.A, Component, 0) 
            {
                Favored = true
            };
            _PositionX = new VSingle(BGroup.A, Component, 0.0f) 
            {
                Favored = true
            };
            _PositionY = new VSingle(BGroup.A, Component, 0.0f) 
            {
                Favored = true
            };
            _ScalingX  = new VSingle(BGroup.A, Component, 1f) 
            {
                Favored = true
            };
            _ScalingY  = new VSingle(BGroup.A, Component, 1f) 
            {
                Favored = true
            };
            _ScalingFactorAll = new VSingle(BGroup.A, Component, 1f) 
            {
                Favored = true
            };
            _RotationZ = new VSingle(BGroup.A, Component, 0.0f) 
            {
                Favored = true
            };
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 2 means the LegacyTransform flag follows the eight members; this write order
            // must match the read order in Deserialize.
            serializer.WriteVersion(2);

            serializer.Write(_AlignX);
            serializer.Write(_AlignY);
            serializer.Write(_PositionX);
            serializer.Write(_PositionY);
            serializer.Write(_ScalingX);
            serializer.Write(_ScalingY);
            serializer.Write(_ScalingFactorAll);
            serializer.Write(_RotationZ);
            serializer.Write(LegacyTransform);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // The members built by CreateMembers are replaced with the stored objects, in the
            // order Serialize wrote them.
            var v = deserializer.ReadVersion(2);


            _AlignX = (VInt32)deserializer.ReadObject();
            _AlignY = (VInt32)deserializer.ReadObject();
            _PositionX = (VSingle)deserializer.ReadObject();
            _PositionY = (VSingle)deserializer.ReadObject();
            _ScalingX = (VSingle)deserializer.ReadObject();
            _ScalingY = (VSingle)deserializer.ReadObject();
            _ScalingFactorAll = (VSingle)deserializer.ReadObject();
            _RotationZ = (VSingle)deserializer.ReadObject();
            // Streams older than version 2 carry no flag, so they load with the newer transform
            // layout.
            LegacyTransform = v<2?false : deserializer.ReadBoolean();
        }

        #endregion

       
        /// <summary>
        /// Does work only when BGroup.A is among the flags; the result goes to Transformation, and
        /// BGroup.pg is added to the ref flags the caller gets back.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                Matrix resultMatrix;

                if (LegacyTransform)
                {
                    var alignX = (VAlignmentX)_AlignX.Value;
                    var alignY = (VAlignmentY)_AlignY.Value;
                    var sf = _ScalingFactorAll.Value;

                    Matrix sMatrix = MatrixEx.Identity;
                    // The diagonal holds the inverse of each axis scale times ScalingFactorAll,
                    // and the third row holds the alignment pivot, which acts as a 2D translation
                    // for row vectors (u, v, 1).
                    sMatrix.M11 = 1.0f / (_ScalingX.Value * sf);
                    sMatrix.M22 = 1.0f / (_ScalingY.Value * sf);

                    sMatrix.M31 = alignX == VAlignmentX.Left ? 0 : (alignX == VAlignmentX.Right ? 1.0f : 0.5f);
                    sMatrix.M32 = alignY == VAlignmentY.Top ? 0 : (alignY == VAlignmentY.Bottom ? 1.0f : 0.5f);

                    Matrix rMatrix = MatrixEx.Identity;
                    double zRotationInRadians = (_RotationZ.Value / 180d) * Math.PI;

                    rMatrix.M11 = (float)Math.Cos(zRotationInRadians);
                    // The signs of M12 and M21 are the reverse of those in Matrix.RotationZ, which
                    // the other branch uses, so the same angle turns the other way here.
                    rMatrix.M12 = -(float)Math.Sin(zRotationInRadians);
                    rMatrix.M21 = -rMatrix.M12;
                    rMatrix.M22 = rMatrix.M11;

                    Matrix tMatrix = MatrixEx.Identity;
                    // The X position is negated and the Y position is not; both also subtract the
                    // pivot so that rotation and scaling happen around it.
                    tMatrix.M31 = -_PositionX.Value - sMatrix.M31;
                    tMatrix.M32 = _PositionY.Value - sMatrix.M32;

                    // Row vectors pass through T, then R, then S, whose third row adds the pivot
                    // back. Example: ScalingX 2, factor 1, centered, no rotation or position gives
                    // M11 0.5 and offset -0.5*0.5+0.5 = 0.25, so u' = 0.5u + 0.25 and u = 0.5
                    // stays fixed.
                    resultMatrix = Matrix.Multiply(Matrix.Multiply(tMatrix, rMatrix), sMatrix);
                    // The 2D translation sits in the third row; it is moved to the fourth row,
                    // where a 4x4 row-vector transform expects it, and the third row is cleared.
                    resultMatrix.M41 = resultMatrix.M31;
                    resultMatrix.M31 = 0;
                    resultMatrix.M42 = resultMatrix.M32;
                    resultMatrix.M32 = 0;
                }
                else
                {
                    // Same pivot mapping as the legacy path; for Y, Bottom gives 1, Top gives 0
                    // and anything else gives 0.5.
                    float ax = AlignX == VAlignmentX.Left ? 0 : (AlignX == VAlignmentX.Right ? 1.0f : 0.5f);
                    float ay = AlignY == VAlignmentY.Bottom ? 1.0f : (AlignY == VAlignmentY.Top ? 0 : 0.5f);
                    var tmA = Matrix.Translation(ax, ay, 0);
                    var tmR = Matrix.RotationZ(_RotationZ.Value / 180 * (float)Math.PI);
                    float fsf = _ScalingFactorAll.Value;
                    var tmS = Matrix.Scaling(1.0f / (_ScalingX.Value * fsf), 1.0f / (_ScalingY.Value * fsf), 1.0f);
                    var tmT = Matrix.Translation(_PositionX.Value - ax, _PositionY.Value - ay, 0);

                    // Applied to row vectors from left to right: shift by position minus pivot,
                    // rotate, scale by the inverse factors, then add the pivot back. Example:
                    // centered, ScalingX 2, no rotation or position: u = 1 becomes 0.5, then 0.25,
                    // then 0.75, while u = 0.5 stays 0.5.
                    resultMatrix = Matrix.Multiply(tmT, Matrix.Multiply(tmR, Matrix.Multiply(tmS, tmA)));
                }
                                                
                Transformation = resultMatrix;
                groups = groups | BGroup.pg;
            }
        }
    }
}
