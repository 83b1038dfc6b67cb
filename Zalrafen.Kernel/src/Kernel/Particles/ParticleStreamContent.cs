/*
 * Holds a list of particle modules and, when initialized against a ParticleEngine, allocates a
 * particle stream sized by MaxParticleCount and initializes each enabled module on it, returning
 * the created instances to the caller. The component exposes itself through the OutStream
 * controller, set both at construction and after deserialization. Validation turns any group A
 * change, and any toggle of DisableComputation in group B, into a change of output group a, and
 * pushes the flag to the live stream. URI lookup, replacement and texture reload are handed to the
 * property groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Particles;
using Zalrafen.Kernel.IO;

using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class ParticleStreamContent
		: VComponent
		, IParticleStreamContent
		, ISwitchableControllerInterface
		, IControllerInterface
		, IUriLoader
		, IUriUpdate
	{
		protected override BGroup InputGroups => BGroup.A | BGroup.B | BGroup.PG;

		[OrdinaryProperty(Sort = 2, Category = "Stream", Default = 100000, Min = 1, Max = 64000000)]
		protected VInt32 MaxParticleCount;

		[OrdinaryProperty(Sort = 3, Category = "Stream", BGroup = BGroup.B, Default = false)]
		protected VBoolean DisableComputation;
		/// <summary>
		/// Cached copy of DisableComputation from the last group B validation; it is compared with
		/// the property to detect a toggle, and Init applies it to a new stream.
		/// </summary>
		internal bool disableComputation;

		[OrdinaryProperty(Sort = 10, Category = "Stream")]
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

		[OrdinaryProperty(BGroup = BGroup.a, Category = "Out")]
		internal VController<IParticleStreamContent> OutStream;

		/// <summary>
		/// Assigned only by Init, so it is null before the first Init; ValidateComponent2 uses a
		/// null-conditional call for that reason.
		/// </summary>
		ParticleStream Stream;

		public ParticleStreamContent(VSite site, string name)
			: base(site, name)
		{
			OutStream.SetValue(this);
		}

		protected override void OnDeserialization(object sender)
		{
			// Repeats the constructor's SetValue so a deserialized component also exposes itself
			// through OutStream.
			OutStream.SetValue(this);
			base.OnDeserialization(sender);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 0 is written after the base data, and Deserialize reads it in the same
			// order.
			serializer.WriteVersion(0);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0);
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Any group A change also marks output group a.
			if ((groups & BGroup.A) != 0) groups |= BGroup.a;
			if (groups.HasFlag(BGroup.B))
			{
				// Only an actual toggle marks a: with a cache of false and a property of true, a
				// is set and the cache becomes true, while a repeat validation with true leaves a
				// alone.
				if (disableComputation != DisableComputation.Value)
				{
					groups |= BGroup.a;
				}

				disableComputation = DisableComputation.Value;

				Stream?.DisableComputation(disableComputation);
			}

			return groups;
		}

		string IParticleStreamContent.Name => ((IVComponent)this).Name;

		ParticleStreamContentInstances IParticleStreamContent.Init(ParticleEngine psys, VRenderer renderer, VDevice device)
		{
			var result = new ParticleStreamContentInstances();
			result.Stream = this;

			// A count below 1 is clamped, so 0 becomes 1; every Init call asks the engine for a
			// new stream.
			Stream = psys.AddStream(Math.Max(1, MaxParticleCount.Value));
			// Uses the cached flag, which follows the property only after a group B validation.
			Stream.DisableComputation(disableComputation);

			foreach (var pg in Modules.Value.Items)
				if (pg.IsEnabled)
				{
					// Each enabled module is flagged as changed before its Init runs on the new
					// stream.
					pg.changedFlag = true;
					result.Instances.Add(pg.Init(Stream, renderer, device));
				}

			return result;
		}

		Image IParticleStreamContent.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgParticleStreamInline));
		}

		Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
		{
			var result = new List<Uri>();
			GetResourceURIsFromPropertyGroups(uriManager, context, result);
			return result.ToArray();
		}

		/// <summary>
		/// Always reports success; URIs are replaced only when not testing.
		/// </summary>
		public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			if (!test)
				ReplaceURIsInPropertyGroups(oldUri, newUri);
			return true;
		}

		void IUriUpdate.Reload()
		{
			ReloadPropertyGroupTextures();
		}
	}

	/// <summary>
	/// Result of one Init call: the owning content and one instance per enabled module, in list
	/// order.
	/// </summary>
	public class ParticleStreamContentInstances
	{
		public ParticleStreamContent Stream;
		public List<ParticleModuleInstance> Instances = new List<ParticleModuleInstance>();
	}

	public abstract class ParticleModuleInstance
	{
		public PgParticleModule Pg;
		public ParticleModule Module;

		/// <summary>
		/// Module must be set before this is called, because the error text comes straight from it.
		/// </summary>
		public virtual string GetError()
		{
			return Module.GetError();
		}
	}
}
