/*
 * Supplies change notification for value nodes. A subclass reports through ValuesEqual whether its
 * value still matches the last one it saw. When validation includes group A and the answer is
 * false, the Changed event is queued before base validation runs. The event object is written as
 * part of the version 2 state.
 */
using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

using System.Diagnostics.CodeAnalysis;

namespace Zalrafen.Basics
{
	[MetaData]
	public abstract class BaseValue : VComponent
	{
		public static readonly int ARRAYMAXSIZE = 10000;

		protected VStaticEvent _Changed;

		public BaseValue(Zalrafen.Kernel.CModel.VSite site, string name)
			: base(site, name)
		{
			_Changed = new VStaticEvent(BGroup.a, this, "Changed", "Events", Kernel.MetaData.Nodes.BaseValue_Event_Changed_Tooltip, "*");
		}



		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// Called only when group A is validated, so a change seen here queues Changed once
				// for that pass.
				if (!ValuesEqual())
				{
					_Changed.EnqueueFire(EventArgs.Empty);
				}
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(2); // increment version number here!

			// notify on changed added
			serializer.Write(_Changed);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2); // increment version number here!

			// notify on changed added
			_Changed = (VStaticEvent)deserializer.ReadObject();
		}

		/// <summary>
		/// The shown implementations cache the value and update that cache on any mismatch, so a
		/// second call with no further change returns true.
		/// </summary>
		protected abstract bool ValuesEqual();

	}
}
