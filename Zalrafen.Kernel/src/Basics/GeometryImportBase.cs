/*
 * Holds the user-facing settings of a geometry importer and hands import runs to a virtual worker
 * method. Each setting lives in a protected V* field built in the constructor. A typed property
 * reads that field's Value and writes through SetValue, and carries a category whose display order
 * GetSortedCats gives. DoImportRun queues _DoImportRun on the global bridge's SyncObject and logs
 * any exception as an import issue. Serialize writes every field in a fixed order under version
 * 16, and Deserialize reads them back in that same order, building a default setting for each
 * field that an older stream does not contain.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using DisplayNameAttribute = Zalrafen.Kernel.CModel.DisplayNameAttribute;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Base for importers: it owns the settings and the run bookkeeping but imports nothing itself,
	/// because _DoImportRun is empty here and must be overridden for a run to have any effect.
	/// </summary>
	[MetaData]
	public class GeometryImportBase : VSingleLinkable, IOfflineImporter, IManagedCategories
	{
		/// <summary>
		/// One setting object per property below. Deserialize replaces these objects wholesale, so
		/// code should read them through the fields when it needs them rather than keep references
		/// from before a load.
		/// </summary>
		protected VBoolean _CreateNodes;
		protected VBoolean _UpdateNodes;
		protected VBoolean _DeleteNodes;
		protected VBoolean _ImportMaterials;
		protected VBoolean _ImportAnimations;
        protected VBoolean _ImportAnimationRigs;
		protected VBoolean _SingleAnimationNode;
		protected VBoolean _MergeAnimationSlices;

		/// <summary>
		/// Float-valued settings: animation speed and scale start at 10 and 1 in the constructor.
		/// </summary>
		protected VSingle _AnimationSpeed;
		protected VSingle _Scale;
		protected VString _SubDirectory;
		/// <summary>
		/// Enum-backed settings keep a raw int, and the matching property casts in both directions,
		/// so the enum's numeric values are what gets stored and read back.
		/// </summary>
		protected VInt32 _SortSubsetsBy;

        protected VInt32 _XAlignment;
		protected VInt32 _YAlignment;
		protected VInt32 _ZAlignment;
		protected VBoolean _PreserveOffset;

		/// <summary>
		/// Also stores an enum as an int, here TextureCoordFlip; the winding-order and normals
		/// settings below work the same way.
		/// </summary>
		protected VInt32 _FlipUV;
		protected VBoolean _OptimizeBakeTransformations;
		protected VBoolean _OptimizeMergeSubsets;
		protected VBoolean _OptimizeMergeMaterials;
		protected VBoolean _OptimizeMergeTransformations;

        protected VBoolean _OptimizeCleanAnimations;
        protected VBoolean _OptimizeMergeAnimationRigs;

        protected VInt32 _FlipWindingOrder;
		protected VBoolean _RepairWindingOrder;
		protected VInt32 _FlipNormals;
		protected VBoolean _DoPopupOnErrors;

		protected VBoolean _InvertAlpha;
		protected VBoolean _ImportCameras;
        protected VBoolean _ImportLights;

		protected VBoolean _UseGeometryProvider;
		protected VBoolean _UseMaterialProvider;

		/// <summary>
		/// Both groups A and B are reported as input groups, although every setting this class
		/// creates is placed in group A.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.A | BGroup.B;
			}
		}

		/// <summary>
		/// Per-run bookkeeping. It is serialized in the middle of the settings and supplies
		/// ImporterRunGuid, so an importer loaded from a stream reports the guid saved in that
		/// stream, not a new one.
		/// </summary>
		protected ImportRunData _ImportRunData = new ImportRunData();


		/// <summary>
		/// Builds every setting with group A, owner this and an initial value. All are Favored
		/// except the two animation clean-up optimizations. Deserialize replaces all of these
		/// objects, so the values set here only hold for importers that are created new and not
		/// loaded.
		/// </summary>
		public GeometryImportBase(VSite site, string name)
			: base(site, name)
		{
			_CreateNodes = new VBoolean(BGroup.A, this, true) { Favored = true };
			_UpdateNodes = new VBoolean(BGroup.A, this, true) { Favored = true };
			_DeleteNodes = new VBoolean(BGroup.A, this, true) { Favored = true };
			_ImportMaterials = new VBoolean(BGroup.A, this, true) { Favored = true };
			_ImportAnimations = new VBoolean(BGroup.A, this, true) { Favored = true };
            _ImportAnimationRigs = new VBoolean(BGroup.A, this, true) { Favored = true };
            _SingleAnimationNode = new VBoolean(BGroup.A, this, true) { Favored = true };
			_MergeAnimationSlices = new VBoolean(BGroup.A, this, true) { Favored = true };
			_SubDirectory = new VString(BGroup.A, this, "") { Favored = true };
			// The stored int is the enum value cast, so Material is saved as 1.
			_SortSubsetsBy = new VInt32(BGroup.A, this, (int)SubsetOrder.Material) { Favored = true };

			_XAlignment = new VInt32(BGroup.A, this, (int)BoundingBoxAlignmentX.None) { Favored = true };
			_YAlignment = new VInt32(BGroup.A, this, (int)BoundingBoxAlignmentY.None) { Favored = true };
			_ZAlignment = new VInt32(BGroup.A, this, (int)BoundingBoxAlignmentZ.None) { Favored = true };

			_FlipUV = new VInt32(BGroup.A, this, (int)TextureCoordFlip.None) { Favored = true };
			_AnimationSpeed = new VSingle(BGroup.A, this, 10) { Favored = true };
			_OptimizeBakeTransformations = new VBoolean(BGroup.A, this, false) { Favored = true};
			_OptimizeMergeSubsets = new VBoolean(BGroup.A, this, true) { Favored = true};
			_OptimizeMergeTransformations = new VBoolean(BGroup.A, this, false) { Favored = true};
            // These two start with Favored false, unlike every other setting built in this
            // constructor.
            _OptimizeCleanAnimations = new VBoolean(BGroup.A, this, true) { Favored = false };
            _OptimizeMergeAnimationRigs = new VBoolean(BGroup.A, this, true) { Favored = false };
            _Scale = new VSingle(BGroup.A, this, 1) { Favored = true };
			_OptimizeMergeMaterials = new VBoolean(BGroup.A, this, false) { Favored = true };

			_FlipWindingOrder = new VInt32(BGroup.A, this, (int)WindingOrderProcessing.None) { Favored = true };
			_FlipNormals = new VInt32(BGroup.A, this, (int)NormalsProcessing.None) { Favored = true };
			_DoPopupOnErrors = new VBoolean(BGroup.A, this, true) { Favored = true };
            _PreserveOffset = new VBoolean(BGroup.A, this, true) { Favored = true };
			_RepairWindingOrder = new VBoolean(BGroup.A, this, true) { Favored = true };
			_InvertAlpha = new VBoolean(BGroup.A, this, false) { Favored = true };
			_ImportCameras = new VBoolean(BGroup.A, this, true) { Favored = true };
            _ImportLights = new VBoolean(BGroup.A, this, true) { Favored = true };

			_UseGeometryProvider = new VBoolean(BGroup.A, this, false) { Favored = true };
			_UseMaterialProvider = new VBoolean(BGroup.A, this, false) { Favored = true };
		}

		#region Use Provider
		/// <summary>
		/// Every property here follows one pattern: the getter returns the setting's current Value,
		/// the setter calls SetValue, and the attributes give its category and default for the
		/// property view. All of them use VBindableSupport.None.
		/// </summary>
		[VCategory("General")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(true)]
		public virtual bool CreateNodes { get { return _CreateNodes.Value; } set { _CreateNodes.SetValue(value); } }

		[VCategory("General")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(true)]
		public virtual bool UpdateNodes { get { return _UpdateNodes.Value; } set { _UpdateNodes.SetValue(value); } }

		[VCategory("General")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(true)]
		public virtual bool DeleteNodes { get { return _DeleteNodes.Value; } set { _DeleteNodes.SetValue(value); } }

		[VCategory("Material")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(true)]
		public virtual bool ImportMaterials { get { return _ImportMaterials.Value; } set { _ImportMaterials.SetValue(value); } }

		[VCategory("Animation")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(true)]
		public virtual bool ImportAnimations { get { return _ImportAnimations.Value; } set { _ImportAnimations.SetValue(value); } }

        [VCategory("Animation")]
        [VBindable(VBindableSupport.None)]
        [DefaultValue(true)]
        public virtual bool ImportAnimationRigs { get { return _ImportAnimationRigs.Value; } set { _ImportAnimationRigs.SetValue(value); } }

        [VCategory("Animation")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(true)]
		public virtual bool SingleAnimationNode { get { return _SingleAnimationNode.Value; } set { _SingleAnimationNode.SetValue(value); } }

		[VCategory("Animation")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(false)]
		public virtual bool MergeAnimationSlices { get { return _MergeAnimationSlices.Value; } set { _MergeAnimationSlices.SetValue(value); } }

		/// <summary>
		/// AnimationSpeed is a float with a default of 10; nothing in this class limits its range.
		/// </summary>
		[VCategory("Animation")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(10.0f)]
		public virtual float AnimationSpeed { get { return _AnimationSpeed.Value; } set { _AnimationSpeed.SetValue(value); } }
		#endregion

		#region Custom
		[VCategory("General")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(1.0f)]
		public virtual float Scale { get { return _Scale.Value; } set { _Scale.SetValue(value); } }

		/// <summary>
		/// A null assignment is stored as an empty string, so this setter never puts null into the
		/// setting.
		/// </summary>
		[VCategory("Material")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue("")]
		public virtual string SubDirectory { get { return _SubDirectory.Value; } set { _SubDirectory.SetValue(value ?? ""); } }

		/// <summary>
		/// Kept in _SortSubsetsBy as an int. Renumbering the members would change how existing
		/// saved files are read back.
		/// </summary>
		public enum SubsetOrder
		{
			Original = 0,
			Material = 1
		}

		[VCategory("General")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue((int)SubsetOrder.Material)]
		public virtual SubsetOrder SortSubsetsBy { get { return (SubsetOrder)_SortSubsetsBy.Value; } set { _SortSubsetsBy.SetValue((int)value); } }

		/// <summary>
		/// The members 0 to 3 are the ints saved in _XAlignment; the Y and Z enums below follow the
		/// same 0 to 3 layout.
		/// </summary>
		public enum BoundingBoxAlignmentX
		{
			None = 0,
			Left = 1,
			Center = 2,
			Right = 3
		}
		[VCategory("Bounding Box")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue((int)BoundingBoxAlignmentX.None)]
		public virtual BoundingBoxAlignmentX XAlignment { get { return (BoundingBoxAlignmentX)_XAlignment.Value; } set { _XAlignment.SetValue((int)value); } }

		public enum BoundingBoxAlignmentY
		{
			None = 0,
			Bottom = 1,
			Center = 2,
			Top = 3
		}
		[VCategory("Bounding Box")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue((int)BoundingBoxAlignmentY.None)]
		public virtual BoundingBoxAlignmentY YAlignment { get { return (BoundingBoxAlignmentY)_YAlignment.Value; } set { _YAlignment.SetValue((int)value); } }

		public enum BoundingBoxAlignmentZ
		{
			None = 0,
			Front = 1,
			Center = 2,
			Rear = 3
		}
		[VCategory("Bounding Box")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue((int)BoundingBoxAlignmentZ.None)]
		public virtual BoundingBoxAlignmentZ ZAlignment { get { return (BoundingBoxAlignmentZ)_ZAlignment.Value; } set { _ZAlignment.SetValue((int)value); } }

        [VCategory("Bounding Box")]
        [VBindable(VBindableSupport.None)]
        [DefaultValue(true)]
        public virtual bool PreserveOffset { get { return _PreserveOffset.Value; } set { _PreserveOffset.SetValue(value); } }
		#endregion

		#region Optimization/Processing
		/// <summary>
		/// DisplayName supplies the label shown for each member. None through UV are 0 to 3, and
		/// those numbers are what gets saved.
		/// </summary>
		public enum TextureCoordFlip
		{
			[DisplayName("No Flip")]
            None = 0,
            [DisplayName("Flip U")]
            U = 1,
            [DisplayName("Flip V")]
            V = 2,
            [DisplayName("Flip UV")]
            UV = 3
        }

		[VCategory("Process")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue((int)TextureCoordFlip.None)]
		public virtual TextureCoordFlip FlipUV { get { return (TextureCoordFlip)_FlipUV.Value; } set { _FlipUV.SetValue((int)value); } }

		[VCategory("Optimize")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(false)]
		public virtual bool OptimizeBakeTransformations { get { return _OptimizeBakeTransformations.Value; } set { _OptimizeBakeTransformations.SetValue(value); } }

		[VCategory("Optimize")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(true)]
		public virtual bool OptimizeMergeSubsets { get { return _OptimizeMergeSubsets.Value; } set { _OptimizeMergeSubsets.SetValue(value); } }

		[VCategory("Optimize")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(false)]
		public virtual bool OptimizeMergeMaterials { get { return _OptimizeMergeMaterials.Value; } set { _OptimizeMergeMaterials.SetValue(value); } }

		[VCategory("Optimize")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(false)]
		public virtual bool OptimizeMergeTransformations { get { return _OptimizeMergeTransformations.Value; } set { _OptimizeMergeTransformations.SetValue(value); } }

        [VCategory("Optimize")]
        [VBindable(VBindableSupport.None)]
        [DefaultValue(true)]
        public virtual bool OptimizeCleanAnimations { get { return _OptimizeCleanAnimations.Value; } set { _OptimizeCleanAnimations.SetValue(value); } }

        [VCategory("Optimize")]
        [VBindable(VBindableSupport.None)]
        [DefaultValue(true)]
        public virtual bool OptimizeMergeAnimationRigs { get { return _OptimizeMergeAnimationRigs.Value; } set { _OptimizeMergeAnimationRigs.SetValue(value); } }

		/// <summary>
		/// Saved as 0 or 1 in _FlipWindingOrder; DisplayName gives the labels shown.
		/// </summary>
		public enum WindingOrderProcessing
		{
			[DisplayName("No Flip")]
			None = 0,
			[DisplayName("Flip")]
			Flip = 1
		}

		[VCategory("Process")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue((int)WindingOrderProcessing.None)]
		public virtual WindingOrderProcessing FlipWindingOrder { get { return (WindingOrderProcessing)_FlipWindingOrder.Value; } set { _FlipWindingOrder.SetValue((int)value); } }

		[VCategory("Process")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(true)]
		public virtual bool RepairWindingOrder { get { return _RepairWindingOrder.Value; } set { _RepairWindingOrder.SetValue(value); } }

		/// <summary>
		/// Saved as 0, 1 or 2 in _FlipNormals. The label of the third member differs from its
		/// identifier.
		/// </summary>
		public enum NormalsProcessing
		{
			[DisplayName("No Flip")]
			None = 0,
            [DisplayName("Flip")]
			Flip = 1,
            [DisplayName("Automatic Flip")]
            AutomaticFix = 2
		}

		[VCategory("Process")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue((int)NormalsProcessing.None)]
		public virtual NormalsProcessing FlipNormals { get { return (NormalsProcessing)_FlipNormals.Value; } set { _FlipNormals.SetValue((int)value); } }

		/// <summary>
		/// Read in DoImportRun's catch block at the moment an exception is logged, so a change made
		/// before that point affects whether the error is shown as a popup.
		/// </summary>
		[VCategory("General")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(true)]
		public virtual bool DoPopupOnErrors { get { return _DoPopupOnErrors.Value; } set { _DoPopupOnErrors.SetValue(value); } }
		#endregion

		#region Material
		[VCategory("Material")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(false)]
		public virtual bool InvertAlpha { get { return _InvertAlpha.Value; } set { _InvertAlpha.SetValue(value); } }

		#endregion

		#region Advanced
		[VCategory("General")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(true)]
		public virtual bool ImportCameras { get { return _ImportCameras.Value; } set { _ImportCameras.SetValue(value); } }

        [VCategory("General")]
        [VBindable(VBindableSupport.None)]
        [DefaultValue(true)]
        public virtual bool ImportLights { get { return _ImportLights.Value; } set { _ImportLights.SetValue(value); } }

		[VCategory("General")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(false)]
		public virtual bool UseGeometryProvider { get { return _UseGeometryProvider.Value; } set { _UseGeometryProvider.SetValue(value); } }

		[VCategory("Material")]
		[VBindable(VBindableSupport.None)]
		[DefaultValue(false)]
		public virtual bool UseMaterialProvider { get { return _UseMaterialProvider.Value; } set { _UseMaterialProvider.SetValue(value); } }
		#endregion

		#region OfflineImporter - Interface
        /// <summary>
        /// Reads straight from _ImportRunData, so it changes whenever Deserialize replaces that
        /// object.
        /// </summary>
        public Guid ImporterRunGuid { get { return _ImportRunData.importRunGuid; } }

        /// <summary>
        /// False in this class; a subclass overrides it to report that it supports updating.
        /// </summary>
        public virtual bool CanUpdate
        {
            get { return false; }
        }

        /// <summary>
        /// Entry point for a run. It never throws for failures inside the import, because those are
        /// caught and logged.
        /// </summary>
        public void DoImportRun(IEnumerable<VComponent> nodesToUpdate = null)
        {
            // make thread-safe
            if (Global.GLOBALBRIDGE == null)
                return;

            // The work is passed to BeginInvoke on the bridge's SyncObject rather than run inline.
            // The lambda captures nodesToUpdate, so that sequence reaches _DoImportRun only when
            // the queued work runs, and the caller should leave it unchanged until then.
            Global.GLOBALBRIDGE.SyncObject.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        _DoImportRun(nodesToUpdate);
                    }
                    catch (Exception e)
                    {
                        // Any exception becomes a single error issue carrying its message and the
                        // exception itself. It is logged against this importer, with
                        // DoPopupOnErrors deciding the popup, and it is not rethrown.
                        ImportIssue.CopyToLog(new[] { ImportIssue.Error(e.Message, e) },
                            this, this.DoPopupOnErrors);
                    }
                }), null);
        }

        /// <summary>
        /// Empty here, so a run on this base class does nothing. nodesToUpdate is null when the
        /// caller passes none.
        /// </summary>
        public virtual void _DoImportRun(IEnumerable<VComponent> nodesToUpdate = null)
        {
        }
		#endregion

		#region Serialization
		/// <summary>
		/// Writes the base object's data first, then a version number, then every setting. The
		/// order must stay exactly in step with Deserialize, because the reads are positional.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 16 tells Deserialize how many of the trailing fields follow. Adding a field
			// means appending a Write at the end, raising this number, and adding a matching
			// version check at the end of Deserialize.
			serializer.WriteVersion(16);
			serializer.Write(_AnimationSpeed);
			serializer.Write(_OptimizeBakeTransformations);
			serializer.Write(_CreateNodes);
			serializer.Write(_FlipUV);
			serializer.Write(_ImportAnimations);
			serializer.Write(_ImportMaterials);
			serializer.Write(_OptimizeMergeSubsets);
			serializer.Write(_SingleAnimationNode);
			serializer.Write(_SubDirectory);
			serializer.Write(_SortSubsetsBy);
			serializer.Write(_UpdateNodes);
			serializer.Write(_XAlignment);
			serializer.Write(_YAlignment);
			serializer.Write(_ZAlignment);
			// The run data sits between the alignment and scale settings in the stream, so the
			// stream order, not the grouping of fields in the class, is what has to be preserved.
			serializer.Write(_ImportRunData);
			serializer.Write(_Scale);
			serializer.Write(_OptimizeMergeMaterials);
			serializer.Write(_FlipWindingOrder);
			serializer.Write(_FlipNormals);
			serializer.Write(_DoPopupOnErrors);
            serializer.Write(_PreserveOffset);
			serializer.Write(_RepairWindingOrder);
			serializer.Write(_InvertAlpha);
			serializer.Write(_OptimizeMergeTransformations);

			// Fields from here on were added in later versions, in the order Deserialize checks
			// them: versions 10, 11, 11, 12, 12 and 13.
			serializer.Write(_MergeAnimationSlices);
			serializer.Write(_ImportCameras);
            serializer.Write(_ImportLights);
			serializer.Write(_UseGeometryProvider);
			serializer.Write(_UseMaterialProvider);
			serializer.Write(_DeleteNodes);

            // Fields for versions 14, 15 and 16, in that order.
            serializer.Write(_OptimizeCleanAnimations);
            serializer.Write(_ImportAnimationRigs);
            serializer.Write(_OptimizeMergeAnimationRigs);

        }

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// ver is the version found in the stream, which is below 16 for older files; every
			// read after the run data is guarded by it.
			var ver = deserializer.ReadVersion(16);

			// Insert old, non-favored Values
			_AnimationSpeed = (VSingle)deserializer.ReadObject();

			// Everything read before the version checks is read unconditionally, so each supported
			// stream must contain these fields in this order.
			_OptimizeBakeTransformations = (VBoolean)deserializer.ReadObject();

			_CreateNodes = (VBoolean)deserializer.ReadObject();
			_FlipUV = (VInt32)deserializer.ReadObject();
			_ImportAnimations = (VBoolean)deserializer.ReadObject();
			_ImportMaterials = (VBoolean)deserializer.ReadObject();
			_OptimizeMergeSubsets = (VBoolean)deserializer.ReadObject();

			_SingleAnimationNode = (VBoolean)deserializer.ReadObject();
			_SubDirectory = (VString)deserializer.ReadObject();
			_SortSubsetsBy = (VInt32)deserializer.ReadObject();
			_UpdateNodes = (VBoolean)deserializer.ReadObject();

			_XAlignment = (VInt32)deserializer.ReadObject();
			_YAlignment = (VInt32)deserializer.ReadObject();
			_ZAlignment = (VInt32)deserializer.ReadObject();
			// Replaces the run data built by the field initializer, so ImporterRunGuid now
			// reflects the stream.
			_ImportRunData = (ImportRunData)deserializer.ReadObject();
			// Streams of version 1 store no scale and take the else branch, which builds a fresh
			// scale of 1.
			if (ver >= 2)
			{
				_Scale = (VSingle)deserializer.ReadObject();

				// upgrade version 1
				if (ver < 10)
				{
					// if Scale was saved in version 1
					// setting will get converted to float
					var unit = (VInt32)deserializer.ReadObject();
					// Streams of versions 2 to 9 store an extra int after the scale. The int is
					// always consumed so that later reads stay aligned. Scale is set through the
					// property, which writes into the _Scale just read, so that field has to be
					// assigned first. Example: a version 5 stream with unit 2 ends with Scale 0.1,
					// whatever float was read. A unit outside 1 to 3 keeps the float that was
					// read.
					switch (unit.Value)
					{
						case 1: // cm
							Scale = 0.01f;
							break;
						case 2: // dm
							Scale = 0.1f;
							break;
						case 3: //m
							Scale = 1.0f;
							break;
					}
				}
			}
			else
				_Scale = new VSingle(BGroup.A, this, 1) { Favored = true };

			// From here on, each field is read only if the stream's version has reached the one
			// that added it; otherwise a new setting is built in group A. Example: a version 8
			// stream supplies InvertAlpha, but gets a new OptimizeMergeTransformations set to
			// false.
			_OptimizeMergeMaterials = ver >= 3 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false) { Favored = true };

			_FlipWindingOrder = ver >= 4 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.A, this, (int)WindingOrderProcessing.None) { Favored = true };
			_FlipNormals = ver >= 4 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.A, this, (int)NormalsProcessing.None) { Favored = true };
			_DoPopupOnErrors = ver >= 5 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, true) { Favored = true };
			_PreserveOffset = ver >= 6 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, true) { Favored = true };
			_RepairWindingOrder = ver >= 7 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, true) { Favored = true };
			_InvertAlpha = ver >= 8 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false) { Favored = true };
			_OptimizeMergeTransformations = ver >= 9 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false) { Favored = true };

			// Deserialize new Values

			_MergeAnimationSlices = ver >= 10 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, true) { Favored = true };
			// Both version-11 fields are read only if the stream is version 11 or later, cameras
			// first and lights second; older streams get new settings set to true.
			_ImportCameras = ver >= 11 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, true) { Favored = true };
            _ImportLights = ver >= 11 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, true) { Favored = true};
            _UseGeometryProvider = ver >= 12 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false) { Favored = true };
			_UseMaterialProvider = ver >= 12 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false) { Favored = true };
			// Streams older than version 13 have no delete setting, so one is created with the
			// value false.
			_DeleteNodes = ver >= 13 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false) { Favored = true };

            _OptimizeCleanAnimations = ver >= 14 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, true) { Favored = true };
            // Streams older than 15 and 16 get new rig settings set to false here.
            _ImportAnimationRigs = ver >= 15 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false) { Favored = true };
            _OptimizeMergeAnimationRigs = ver >= 16 ? (VBoolean)deserializer.ReadObject() : new VBoolean(BGroup.A, this, false) { Favored = true };
        }

		/// <summary>
		/// Runs after the object has been read. These three settings came from the stream in
		/// Deserialize, and setting Hidden to false here makes them visible whatever flag was saved
		/// with them.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			// unhide hidden nodes
			_ImportAnimations.Hidden = false;
			_SingleAnimationNode.Hidden = false;
			_Scale.Hidden = false;
		}
		#endregion
		#region Capabilities
		/// <summary>
		/// Fixed at true; GetSortedCats supplies the order that is used.
		/// </summary>
		public bool CanSort
		{
			get { return true; }
		}

		[Localizable(false)]
		public virtual string[] GetSortedCats()
		{
			return new[]{
				"General",
				"Material",
				"Animation",
				"Bounding Box",
				"Optimize",
				"Process",
				"State"
			};
		}

		/// <summary>
		/// Returns null, not an empty array, so callers must handle null.
		/// </summary>
		public virtual string[] GetDefaultCollapsed()
		{
			return null;
		}
		#endregion
	}
}
