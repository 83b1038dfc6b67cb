/*
 * A particle-system property group that defines a stream inline: it owns a module list, creates a
 * ParticleStream on Init and drives each enabled module instance through AfterInit, Update,
 * AfterUpdate, UpdateOutputs, RenderGizmos and AllLinkNames. Instances is rebuilt on every Init,
 * and the later calls iterate it; each does nothing while the group is disabled. Validate
 * invalidates group A on the owning component and forwards DisableComputation to the live stream.
 * Extraction describes turning the group into a standalone ParticleStreamContent node, and the
 * nested StreamExtraction class performs such a conversion by hand, binding the node's output back
 * into the original slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using static Zalrafen.Kernel.JsonSelection;

using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgParticleStreamInline
		: PgParticleStream
		, IDynamicIcon
	{
		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }

		/// <summary>
		/// The icon tag is the group's Name, or empty when Name or its value is null.
		/// </summary>
		public override string IconTag { get { return Name?.Value ?? ""; } }

		/// <summary>
		/// Extraction treats this default as no name, so the new node gets an empty name.
		/// </summary>
		private const string DEFAULT_INLINE_NAME = "Inline";

		[OrdinaryProperty(Sort = 1, BGroup = BGroup.None, Default = DEFAULT_INLINE_NAME)]
		protected VString Name;

		[OrdinaryProperty(Sort = 2, BGroup = BGroup.A, Default = 100000, Min = 1, Max = 64000000)]
		protected VInt32 MaxParticleCount;

		[OrdinaryProperty(Sort = 3, BGroup = BGroup.B, Default = false)]
		protected VBoolean DisableComputation;
		internal bool disableComputation;

		[OrdinaryProperty(Sort = 10, BGroup = BGroup.A)]
		[PropertyGroupOption(new[]
			{
				typeof(PropertyGroupOptionBreak),
				typeof(PgEmitLissajous),
				typeof(PgEmitGrid),
				typeof(PgEmitSource),
				typeof(PgEmitMeshVertex),
				typeof(PgEmitNexusRandom),
				typeof(PgEmitData),
				typeof(PgEmitSecondary),
				typeof(PgEmitSplinePath),

				typeof(PropertyGroupOptionBreak),
				typeof(PgRenderSprites),
				typeof(PgRenderMeshes),
				typeof(PgRenderAsMesh),
				typeof(PgRenderExtruder),
				typeof(PgRenderLines),
				typeof(PgRenderNexus),

				typeof(PropertyGroupOptionBreak),
				typeof(PgRepeater),
				typeof(PgLinkOut),
				typeof(PgLinkIn),
				typeof(PgSimulation),
				typeof(PgSimulationCC),

				typeof(PropertyGroupOptionBreak),
				typeof(PgAnimForce),
				typeof(PgAnimDirGravity),
				typeof(PgAnimRangeForce),
				typeof(PgAnimPointForce),
				typeof(PgAnimGradient),
				typeof(PgAnimWobble),
				typeof(PgAnimNoise),
				typeof(PgAnimTexture),
				typeof(PgAnimCollisionPlane),
				typeof(PgAnimConstColor),
				typeof(PgAnimAnimation),
				typeof(PgAnimPathForward),
				typeof(PgAnimSpeedForward),
				typeof(PgAnimRotateEuler),
				typeof(PgAnimRotateAxis),
				typeof(PgAnimRotateRandom),
				typeof(PgAnimAccelerate),
				typeof(PgAnimRemap),
				typeof(PgAnimMath),
				typeof(PgAnimSwizzle),
				typeof(PgAnimCurl),
				typeof(PgAnimTouch),
				typeof(PgAnimData),
			}
			, Label = "Module"
			, Breaks = "Emitters;Renderers;Specials;+Modifiers"
			, TableLayout = ToolStripItemDisplayStyle.ImageAndText
			, ImageSize = 24
		)]
		internal VGroupPropertyList<PgParticleModule> Modules;

		public override MemberExtractionType CanExtract => MemberExtractionType.Content;
		/// <summary>
		/// Extraction targets a ParticleStreamContent node named from this group's Name, refers to
		/// its OutStream member and uses the PgParticleStreamContent group type.
		/// </summary>
		public override MemberExtraction Extraction => new PgToNodeExtraction(typeof(PgParticleStreamContent), "Stream", typeof(ParticleStreamContent), pg => ((PgParticleStreamInline)pg).Name.Value, "OutStream");

		private class StreamExtraction : MemberExtraction
		{
			public StreamExtraction() : base(null) { }

			/// <summary>
			/// Every group property list that converts successfully is removed from members; the
			/// result is true if at least one list converted.
			/// </summary>
			public override bool Extract(List<IMember> members)
			{
				var lists = GetGroupPropertyLists(members);
				// A null result from GetGroupPropertyLists means there is nothing to convert.
				if (lists == null) return false;

				var anyFound = false;

				foreach (var l in lists)
				{
					if (Extract(l.Item2))
					{
						members.Remove(l.Item1);
						anyFound = true;
					}
				}

				return anyFound;
			}

			private bool Extract(IGroupPropertyList srcList)
			{
				if (srcList == null) return false;
				// Only lists owned by a ParticleSystem whose parent is a container qualify; any
				// other list returns false before anything changes.
				if (!(srcList.Owner is ParticleSystem psys))
					return false;
				if (!(psys.Parent is IVContainer p))
					return false;

				// Site and component updates are batched, and the finally block ends them in
				// reverse order on every exit, including the early return.
				p.Site.BeginUpdate();
				p.Components.BeginUpdate();

				try
				{
					var n = (srcList.GroupProperty?.PropertyGroup as PgParticleStreamInline)?.Name?.Value;
					// A missing name or the default becomes empty, so "Inline" gives "".
					if (n == null || n == DEFAULT_INLINE_NAME) n = "";
					var pc = (ParticleStreamContent)Activator.CreateInstance(typeof(ParticleStreamContent), p.Site, n);
					p.Components.Add(pc);
					var dstList = pc.Modules;

					using (var issues = new MigrationIssues(null))
					{
						foreach (var src in srcList.PropertyGroupItems)
						{
							// Each source module is copied by adding a group of the same runtime
							// type and migrating all data into it; any issues are logged once as a
							// single error with their count.
							var dst = dstList.Value.Add(src.GetType(), null);
							dst.MigrateFrom(src, issues, MigrationData.All);
						}

						if (issues.Count > 0)
						{
							VLog.Error(psys, string.Format(SR.E20702, issues.Count, issues.AllMessages));
						}
					}

					// Index of this group's slot in the particle system's stream list; without it
					// the method returns false after the new component has already been added.
					var gpi = srcList.GroupProperty?.PropertyGroup?.GroupProperty?.Index;
					if (!gpi.HasValue) return false;

					// bind output
					var oldStream = psys.Stream.Value.GetValueAt(gpi.Value);
					if (oldStream != null)
					{
						// Switches that slot to the PgParticleStreamContent preset and binds its
						// Stream to the new component's OutStream, so the slot now reads from the
						// extracted node.
						var s = (PgParticleStreamContent)oldStream.SelectPreset(typeof(PgParticleStreamContent), null, MigrationData.None);
						s.Stream.BindTo(pc.OutStream);
					}

                    return true;
				}
				finally
				{
					p.Components.EndUpdate();
					p.Site.EndUpdate();
				}
			}
		}

		/// <summary>
		/// One instance per enabled module, filled by Init; a new empty list is also created after
		/// deserialization.
		/// </summary>
		private List<ParticleModuleInstance> Instances;

		public PgParticleStreamInline(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
			Instances = new List<ParticleModuleInstance>();
		}

		protected override void OnDeserialization(object sender)
		{
			Instances = new List<ParticleModuleInstance>();
			base.OnDeserialization(sender);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(0);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0);
		}

		internal ParticleStream Stream;

		internal override void Init(ParticleEngine psys, VRenderer renderer, VDevice device)
		{
			// Cleared first so a repeated Init keeps no instances from an earlier stream; while
			// disabled the list stays empty.
			Instances.Clear();

			if (IsEnabled)
			{
				Stream = psys.AddStream(Math.Max(1, MaxParticleCount.Value));
				// Unlike ParticleStreamContent.Init, this reads the property directly instead of
				// the cached flag.
				Stream.DisableComputation(DisableComputation.Value);

				foreach (var pg in Modules.Value.Items)
				{
					if (pg.IsEnabled)
					{
						pg.changedFlag = true;
						Instances.Add(pg.Init(Stream, renderer, device));
					}
				}
			}
		}

		internal override void AfterInit(ParticleEngine psys)
		{
			// Reset, then set true if any module group reports that it needs output updates.
			NeedUpdateOutputs = false;
			if (IsEnabled)
			{
				foreach (var instance in Instances)
				{
					// Error text and module info are copied back onto each group after all modules
					// are initialized, then the group's own AfterInit runs.
					instance.Pg.ErrorMsg = instance.GetError();
					instance.Module.GetInfo(ref instance.Pg.ModuleInfo);
					if (instance.Pg.NeedUpdateOutputs)
						NeedUpdateOutputs = true;
					instance.Pg.AfterInit(instance);
				}
			}
		}

		internal override void Update(ref Matrix44A ms2ws, bool matrixChanged, VRenderer renderer, VDevice device, VRenderContext context, AbsNode absNode, ref int cachedState)
		{
			// The cached flag set in Validate skips the whole per-frame update while computation
			// is disabled.
			if (IsEnabled && !disableComputation)
			{
				foreach (var instance in Instances)
				{
					// Every module sees changedFlag true during its Update; AfterUpdate clears it
					// and changedFlagExtra.
					instance.Pg.changedFlag = true;

					instance.Pg.Update(instance, ref ms2ws, matrixChanged);
					if (instance.Pg.HasSetupRestore)
						instance.Pg.SetupRestore(instance, renderer, device, context, absNode, ref cachedState);
				}
			}
		}

		internal override void AfterUpdate()
		{
			if (IsEnabled)
			{
				foreach (var mi in Instances)
				{
					mi.Pg.changedFlag = false;
					mi.Pg.changedFlagExtra = false;
				}
			}
		}

		internal override bool UpdateOutputs()
		{
			bool res = false;

			if (IsEnabled)
				foreach (var mi in Instances)
				{
					// Every instance is called without stopping at the first change; the result is
					// true if any reported one.
					if (UpdateOutputs(mi))
						res = true;
				}

			return res;
		}

		internal override void RenderGizmos(VRenderer renderer, VDevice device, ref Matrix44A ms2ws)
		{
			if (IsEnabled)
			{
				foreach (var instance in Instances)
				{
					instance.Pg.RenderGizmos(instance, renderer, device, ref ms2ws);
				}
			}
		}

		public override void Validate(VRenderer rendere, VDevice device, ref BGroup groups)
		{
			// Group A changes here invalidate group A of the owning component.
			if (groups.HasFlag(BGroup.A)) { Component.Invalidate(BGroup.A); }
			if (groups.HasFlag(BGroup.B)) 
			{
				// A toggle of the flag also invalidates group A; the cache is then updated and
				// sent to the stream, if one exists.
				if (disableComputation != DisableComputation.Value)
				{
					Component.Invalidate(BGroup.A);
				}

				disableComputation = DisableComputation.Value;
				Stream?.DisableComputation(disableComputation);
			}
		}

		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgParticleStreamInline));
		}

		internal override void AllLinkNames(List<string> names)
		{
			if (IsEnabled)
				foreach (var mi in Instances)
				{
					// Names come only from instances created at the last Init.
					mi.Pg.AllLinkNames(names);
				}
		}
	}
}
