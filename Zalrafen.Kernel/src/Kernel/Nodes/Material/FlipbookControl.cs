/*
 * Defines flipbook playback parameters (speed, offset, flags) and a node that exposes them. The
 * node takes the parameters from a selectable property group and publishes them through a
 * controller reference that points at itself. MaterialContext holds one parameter set and copies
 * it into a texture state.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using System;
using System.ComponentModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Zalrafen.Basics;

namespace Zalrafen.Kernel.Nodes.Material
{
	#region IFlipbook...
	public struct FlipbookPara
	{
		/// <summary>
		/// Default plays looped at normal speed from offset 0. Still differs only in having speed 0
		/// and no CacheOnCpuForGpu flag.
		/// </summary>
		public static readonly FlipbookPara Default = new FlipbookPara() { Speed = 1.0f, Offset = 0, Flags = TexFlipbookFlags.Looped | TexFlipbookFlags.CacheOnCpuForGpu | TexFlipbookFlags.RunNow };
		public static readonly FlipbookPara Still = new FlipbookPara() { Speed = 0.0f, Offset = 0, Flags = TexFlipbookFlags.Looped | TexFlipbookFlags.RunNow };
		public float Speed;
		public float Offset;
		public TexFlipbookFlags Flags;
		public override string ToString()
		{
			return string.Format("{0}, {1}, {2}", Speed, Offset, Flags);
		}
	}
	#endregion

	#region FlipbookControl
	[MetaData]
	public class FlipbookControl : VComponent, IFlipbookControl, ISwitchableControllerInterface, IControllerInterface, IFinalDeserializationCallback, IProviderNode
	{
		const string GROUP = "Flipbook";

		#region Properties

		[OrdinaryProperty(Category = GROUP)]
		[PropertyGroupOption("Default",
			typeof(PgFlipbookControlPlayer),
			typeof(PgFlipbookControlFrameIndexer),
			typeof(PgFlipbookControlPercentageIndexer)
		)]
		protected VGroupProperty<PgFlipbookControlBase> Flipbook;

		[OrdinaryProperty(Category = GROUP, BGroup = BGroup.a)]
		protected VController<IFlipbookControl> FlipbookRef;

		#endregion
		#region InputGroups

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.A
					| BGroup.PG
					;
			}
		}

		string IFlipbookControl.DisplayName
		{
			get { return Name; }
		}

		FlipbookPara IFlipbookControl.FlipbookPara
		{
			get
			{
				var fb = Flipbook == null ? null : Flipbook.Value;
				// Falls back to Still when no group or group value is set, so a missing selection
				// gives a frozen flipbook instead of null.
				return fb == null ? FlipbookPara.Still : ((IFlipbookControl)fb).FlipbookPara;
			}
		}

		public VProperty SourceProperty
		{
			get { return Flipbook; }
		}

		public VProperty OutputProperty
		{
			get { return FlipbookRef; }
		}

		#endregion
		#region Constructor

		public FlipbookControl(VSite site, string name)
			: base(site, name)
		{
			// The output controller refers back to this node, so its consumers read this node's
			// FlipbookPara. OnDeserialization sets it again after loading.
			FlipbookRef.Value = this;
		}

		void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
		{
			FlipbookRef.Value = this;
		}

		#endregion
		#region ValidateComponent2

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Whenever group A is present, group a (the FlipbookRef output group) is added, so the
			// output is reported along with it.
			if ((groups & BGroup.A) != 0) groups |= BGroup.a;
			return groups;
		}

		#endregion
	}
	#endregion

	#region MaterialContext

	public class MaterialContext
	{
		public FlipbookPara flipbook;
		public void Reset()
		{
			// Without Reset, flipbook is the zeroed struct: speed 0, offset 0, no flags.
			flipbook = FlipbookPara.Default;
		}

		public void Update(ref V5TextureState tstate)
		{
			tstate.FlipbookOffset = flipbook.Offset;
			tstate.FlipbookSpeed = flipbook.Speed;
			// The flags go into the nested t member, unlike speed and offset.
			tstate.t.Flipbook = flipbook.Flags;
		}

	}

	#endregion
}
