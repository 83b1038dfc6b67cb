/*
 * Abstract base for particle nexus modules that fill an unmanaged ParaWriteNexusModule record.
 * Subclasses cache property values in Validate. Init then writes the record's fixed header, and
 * Update copies the cached values in, so Validate must run first. ErrorMsg drives both the display
 * name and the error state.
 */
using System.Drawing;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public abstract class PgNexusMod : DeferrablePropertyGroup, IDynamicIcon
	{
		/// <summary>
		/// Null means no error; any other value is shown as DisplayName and sets ErrorState.
		/// </summary>
		internal string ErrorMsg;

		internal abstract unsafe void Init(ParaWriteNexusModule* xmod);
		internal abstract unsafe void Update(ParaWriteNexusModule* xmod, ref Matrix44A ms2ws);

		public PgNexusMod(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			base.Validate(renderer, device, ref groups);

			if (groups.HasFlag(BGroup.A))
			{
				groups |= BGroup.pg;
			}
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Writes version 0, which Deserialize reads back, so the two must change together.
			serializer.WriteVersion(0, Zalrafen6.V6_01, "Particle Nexus");
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0);
		}

		#region IDynamicIcon Members

		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(GetType());
		}

		#endregion

		public override bool Grouped { get { return true; } }
		public override string DisplayName { get { return ErrorMsg; } }
		public override bool ErrorState { get { return ErrorMsg != null; } }
	}
}
