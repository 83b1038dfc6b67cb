/*
 * Defines four PgRefMatrix variants, each supplying a reference matrix through
 * GetMatrixDruingSetup. The manual variant returns its own Matrix field. The transform variant
 * combines an optional nested PgRefMatrix's result with its own matrix. The simple-scale and
 * property variants rebuild a cached matrix in Validate whenever the B group is flagged, then
 * return that cache, so Validate must run first for the cache to reflect current property values.
 * All variants except the transform variant always report continuousUpdate as true; the transform
 * variant passes through the nested value or reports false when there is none.
 */
using System;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Particles
{
    /// <summary>
    /// Exposes per-axis position, rotation and scale plus a ScaleAll factor in property group B;
    /// the returned matrix is the Matrix field, which starts as identity.
    /// </summary>
    [MetaData]
    public class PgRefMatrixManual : PgRefMatrix
	{
        #region Properties

        #region Position

        /// <summary>
        /// Sort values are grouped by tens (11–13 position, 21–23 rotation, 31–34 scale), matching
        /// Group numbers 1, 2 and 3.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 11, Group = 1, Default = 0, Step = 0.1f)]
        protected VSingle PositionX;


        [OrdinaryProperty(BGroup = BGroup.B, Sort = 12, Group = 1, Default = 0, Step = 0.1f)]
        protected VSingle PositionY;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 13, Group = 1, Default = 0, Step = 0.1f)]
        protected VSingle PositionZ;

        #endregion

        #region Rotation

        /// <summary>
        /// Rotation steps by 1, while position and scale step by 0.1.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 21, Group = 2, Default = 0, Step = 1)]
        protected VSingle RotationX;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 22, Group = 2, Default = 0, Step = 1)]
        protected VSingle RotationY;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 23, Group = 2, Default = 0, Step = 1)]
        protected VSingle RotationZ;

		#endregion

		#region Scale

		/// <summary>
		/// Scale properties default to 1, unlike position and rotation, which default to 0.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 3, Default = 1, Step = 0.1f)]
        protected VSingle ScaleX;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 3, Default = 1, Step = 0.1f)]
		protected VSingle ScaleY;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 33, Group = 3, Default = 1, Step = 0.1f)]
		protected VSingle ScaleZ;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 34, Group = 3, Default = 1, Step = 0.1f)]
		protected VSingle ScaleAll;

		#endregion
		
		#endregion

		public override string StaticName
        {
            get { return DN; }
        }

        public override string DisplayName
        {
            get { return DN; }
        }

        private Matrix44A Matrix = Matrix44A.Identity;

        public PgRefMatrixManual(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
             
        }

        /// <summary>
        /// continuousUpdate is always true here, and ms2ws is accepted but not read.
        /// </summary>
        internal override Matrix44A? GetMatrixDruingSetup(out bool continuousUpdate, ref Matrix44A ms2ws)
        {
            continuousUpdate = true;
            return Matrix;
        }
    }

    [MetaData]
    public class PgRefMatrixTransform : PgRefMatrix
	{
        #region Properties

        #region Position

        /// <summary>
        /// The option list limits which variants the nested Transform may hold. It includes
        /// PgRefMatrixTransform itself, so transforms can be nested inside one another.
        /// </summary>
        [PropertyGroupOption(new Type[] { typeof(PgRefMatrixIdentity), 
            typeof(PgRefMatrixManual), typeof(PgRefMatrixSimpleScale), typeof(PgRefMatrixAnchor), typeof(PgRefMatrixTransform),
            typeof(PgRefMatrixProperty) })]
        [OrdinaryProperty(BGroup = BGroup.B, Sort = 1, OldNames = "Position")]
		
		protected VGroupProperty<PgRefMatrix> Transform;
		
		/// <summary>
		/// This is the nested variant read by GetMatrixDruingSetup; when it is null, only the own
		/// Matrix is returned.
		/// </summary>
		private PgRefMatrix transform;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 11, Group = 1, Default = 0, Step = 0.1f)]
        protected VSingle PositionX;


        [OrdinaryProperty(BGroup = BGroup.B, Sort = 12, Group = 1, Default = 0, Step = 0.1f)]
        protected VSingle PositionY;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 13, Group = 1, Default = 0, Step = 0.1f)]
        protected VSingle PositionZ;

        #endregion

        #region Rotation

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 21, Group = 2, Default = 0, Step = 1)]
        protected VSingle RotationX;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 22, Group = 2, Default = 0, Step = 1)]
        protected VSingle RotationY;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 23, Group = 2, Default = 0, Step = 1)]
        protected VSingle RotationZ;

        #endregion

        #region Scale

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 3, Default = 1, Step = 0.1f)]
        protected VSingle ScaleX;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 3, Default = 1, Step = 0.1f)]
        protected VSingle ScaleY;

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 33, Group = 3, Default = 1, Step = 0.1f)]
        protected VSingle ScaleZ;

			[OrdinaryProperty(BGroup = BGroup.B, Sort = 34, Group = 3, Default = 1, Step = 0.1f)]
			protected VSingle ScaleAll;

        #endregion
			
		#endregion

		public override string StaticName
        {
            get { return DN; }
        }

        public override string DisplayName
        {
            get { return DN; }
        }

        private Matrix44A Matrix = Matrix44A.Identity;

        public PgRefMatrixTransform(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            // Starts the nested Transform on the PgRefMatrixIdentity preset.
            Transform.SelectPreset<PgRefMatrixIdentity>(null);
        }

        internal override Matrix44A? GetMatrixDruingSetup(out bool continuousUpdate, ref Matrix44A ms2ws)
        {
            Matrix44A? m = null;

            // continuousUpdate is an out parameter, so it must be assigned on both branches;
            // without a nested variant it is reported as false.
            if (transform != null)
                m = transform.GetMatrixDruingSetup(out continuousUpdate, ref ms2ws);
            else
                continuousUpdate = false;
            

            // The nested variant may itself return null, in which case the own Matrix is returned
            // alone.
            if (m.HasValue)
            {
                var vm = m.Value;
                // The nested result is the left operand and Matrix the right; swapping them
                // changes the product whenever the two matrices do not commute. ms2ws went to the
                // nested call by ref, so it may already have been changed.
                return Matrix44A.Mul(ref vm, ref Matrix);
            }

            return Matrix;
        }
    }


    /// <summary>
    /// Uses a single uniform scale factor, ScaleAll, cached as a diagonal matrix in Validate.
    /// </summary>
    [MetaData]
    public class PgRefMatrixSimpleScale : PgRefMatrix
    {
        #region Properties

        [OrdinaryProperty(BGroup = BGroup.B, Sort = 34, Group = 3, Default = 1, Step = 0.1f)]
        protected VSingle ScaleAll;

        #endregion

        public override string StaticName
        {
            get { return DN; }
        }

        public override string DisplayName
        {
            get { return DN; }
        }

        private Matrix44A Matrix = Matrix44A.Identity;

        public PgRefMatrixSimpleScale(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset) { }

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			// The cache is rebuilt only when the B flag is present in groups, the group ScaleAll
			// belongs to; for any other groups the old cache is kept.
			if ((groups & BGroup.B) == BGroup.B)
			{
				Matrix = Matrix44A.Identity;
				// Writes ScaleAll to the three diagonal entries and keeps the rest of identity.
				// For example, ScaleAll 2 yields diag(2,2,2,1) with no translation.
				Matrix.i.x = Matrix.j.y = Matrix.k.z = ScaleAll.Value;
			}

			// base.Validate runs after the cache update, whatever the groups value.
			base.Validate(renderer, device, ref groups);
		}

        internal override Matrix44A? GetMatrixDruingSetup(out bool continuousUpdate, ref Matrix44A ms2ws)
        {
            continuousUpdate = true;

            return Matrix;
        }
    }

    /// <summary>
    /// Providing a Matrix via Property
    /// </summary>
    [MetaData]
    public class PgRefMatrixProperty : PgRefMatrix
	{
		#region Properties

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 34, Group = 3)]
		protected VMatrix Matrix;

		#endregion

		public override string StaticName
		{
			get { return DN; }
		}

		public override string DisplayName
		{
			get { return DN; }
		}

		/// <summary>
		/// Holds the converted form of the VMatrix property; it stays identity until a Validate
		/// call with B flagged.
		/// </summary>
		private Matrix44A _Matrix = Matrix44A.Identity;

		public PgRefMatrixProperty(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset) { }

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if ((groups & BGroup.B) == BGroup.B)
			{
				// Matrix.Value is stored in local m so it can be passed by ref to FromSlim.
				var m = Matrix.Value;
				_Matrix = Matrix44A.FromSlim(ref m);
			}

			base.Validate(renderer, device, ref groups);
		}

		/// <summary>
		/// Returns the cached conversion with continuousUpdate true; ms2ws is unused.
		/// </summary>
		internal override Matrix44A? GetMatrixDruingSetup(out bool continuousUpdate, ref Matrix44A ms2ws)
		{
			continuousUpdate = true;

			return _Matrix;
		}
	}
}
