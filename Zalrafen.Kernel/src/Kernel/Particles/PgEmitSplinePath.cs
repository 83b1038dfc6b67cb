/*
 * Emits particles spread along a spline path. Validate loads the path resource when group A is
 * flagged and decides how many path segments to use. When there is more than one segment, it
 * subdivides the path. Init registers the module and sets its attributes and path output once.
 * Update is gated by change flags; it writes the transform, count and spread settings and passes
 * the path's float data to the module. Update reads the segment count and cached path that
 * Validate sets, so before any Validate it writes a path count of 0 and passes no path data.
 */
using System.ComponentModel;
using System.Drawing;

using Zalrafen.Basics;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;
using Pen = System.Drawing.Pen;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgEmitSplinePath : PgEmitFixed, IDynamicIcon
	{
		[PropertyGroupOption(
			typeof(Zalrafen.Basics.PgSplinePathLoader),
			typeof(Zalrafen.Basics.PgSplinePathProperty))]
		[OrdinaryProperty(Category="Setup", BGroup = BGroup.A)]
		protected readonly VGroupProperty<Zalrafen.Basics.PgSplinePathBase> Path;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 20, Default = 1024, Min = 1)]
		protected readonly VInt32 ParticleCount;

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 21, Default = PathDest.Forward, PropertyType = typeof(PathDest))]
		protected readonly VInt32 PathOut;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 22, OldNames="Position")]
		[PropertyGroupOption(
			typeof(PgRefMatrixIdentity),
			typeof(PgRefMatrixManual),
			typeof(PgRefMatrixSimpleScale),
			typeof(PgRefMatrixAnchor),
			typeof(PgRefMatrixTransform),
			typeof(PgRefMatrixProperty)
			)]
		internal readonly VGroupProperty<PgRefMatrix> Transform;

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 30, Group = 2, Default = true)]
		protected readonly VBoolean MultiplePaths;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 2, Default = 0.5f, Step = 0.01f)]
		protected readonly VSingle Mid;
		
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 2, Min = 0, Max = 1, Default = 1f, Step = 0.01f)]
		protected readonly VSingle Extent;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 33, Group = 2, Min = -2, Max = 2, Default = 0f, Step = 0.01f)]
		protected readonly VSingle Jitter;

		/// <summary>
		/// The previous resource is passed back to GetPath on each Validate.
		/// </summary>
		VResSplinePath cachedPathRes;
		SplinePath cachedPath;
		int segCount;

		public override string StaticName
		{
			get { return DN; }
		}

		class Instance : ParticleModuleInstance
		{
			public unsafe ParaEmitSplinePath* Para;
			public bool continuousUpdate;
			/// <summary>
			/// Holds the float array whose address was passed to SetExtraData, so the instance
			/// keeps that array referenced.
			/// </summary>
			public float[] buffer;
		}

		public PgEmitSplinePath(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
			this.Path.SelectPreset<Zalrafen.Basics.PgSplinePathLoader>(null).Collapsed = false;
			this.Transform.SelectPreset<PgRefMatrixIdentity>(null);
		}

		/// <summary>
		/// Registers the spline path emitter; the path output is set here only.
		/// </summary>
		internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			var inst = new Instance() { Pg = this };

			System.IntPtr par;
			inst.Module = stream.AddModule(ModuleName.PKSYS_MODID_EMITSPLINE2, out par);
			inst.Para = (ParaEmitSplinePath*)par;
			inst.Para->Attrs = ParaEmitSplinePathAttr.DefaultAttributeFlags;
			// PathOut is written only here, so a change takes effect at the next Init.
			inst.Para->PathOut = (PathDest)PathOut.Value;
			return inst;
		}

		/// <summary>
		/// Writes the placement and the spread along the path, and hands the path's points to the
		/// module, when a property or the matrix changed.
		/// </summary>
		internal override unsafe void Update(ParticleModuleInstance geninst, ref Zalrafen.Kernel.Engine.Matrix44A ms2ws, bool matrixchanged)
		{
			var inst = geninst as Instance;
			// Nothing is written unless a property, the matrix or a continuous transform calls for
			// it.
			if (inst.Module == null || !(changedFlag || matrixchanged || inst.continuousUpdate))
				return;

			var m = Transform.Value?.GetMatrixDruingSetup(out inst.continuousUpdate, ref ms2ws);
			inst.Para->Ms2Ws = m ?? Zalrafen.Kernel.Engine.Matrix44A.Identity;
			Control.Value?.Update(&inst.Para->Sim);

			inst.Para->Count = ParticleCount.Value;
			inst.Para->PathCount = segCount;
			inst.Para->Mid = Mid.Value;
			inst.Para->Extent = Extent.Value;
			inst.Para->Jitter = Jitter.Value;

			if (cachedPath != null && !cachedPath.IsEmpty)
			{
				inst.buffer = cachedPath.GetEngineData().Item1;
				fixed (float* pointer = inst.buffer)
				{
					// The size is in bytes, 4 per float: a 300-float buffer passes 1200.
					inst.Module.SetExtraData(4 * inst.buffer.Length, (System.IntPtr)pointer);
				}
			}
		}

		internal override void AfterInit(ParticleModuleInstance geninst)
		{
			Hide2((geninst as Instance).Pg.ModuleInfo.Simulation != 0);
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);

			if (groups.HasFlag(BGroup.A))
			{
				Path.Value?.Validate(renderer, device, ref groups);
				cachedPathRes = Path.Value?.GetPath(renderer, device, cachedPathRes);
				cachedPath = (cachedPathRes != null) ? cachedPathRes.Path : null;
				// With MultiplePaths off there is one segment. With it on, the count is the path's
				// segment count, or 1 when there is no path. The next line raises a count of 0 or
				// less to 1.
				this.segCount = (!MultiplePaths.Value) ? 1 : (cachedPath?.SegmentCount ?? 1);
				if (segCount < 1) segCount = 1;
				// With several segments, the cached path becomes the result of
				// SubdivideToEqualCount, so Update sends that path's data.
				if (segCount > 1)
					cachedPath = cachedPath?.SubdivideToEqualCount();
			}
		}
		
		public Image GetImage(Zalrafen.Kernel.CModel.IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgEmitSplinePath));
		}


    }
}
