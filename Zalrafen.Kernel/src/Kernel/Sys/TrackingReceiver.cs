/*
 * Provides camera tracking data as a managed resource. TrackingRG builds a VResTracking for a
 * TrackingPS ordinal, creating a TrackMen receiver when the machine configuration names that
 * tracking system and logging an error otherwise. A reused resource has its old receiver disposed
 * and replaced. VTrackingReceiver keeps one VTrackingDataBuffer per stream id, created by the
 * subclass on first request, and passes each new round-trip number to ReceiveNowInternal once.
 * Each buffer is a fixed ring in which writers fill GetBuffer and then call PutBuffer, while
 * readers call PeekBuffer with a latency.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Zalrafen.Kernel.Gfx;
using static Zalrafen.Kernel.Tools.PerfMon;
using static Zalrafen.Config.MachineConfigFile;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// PS for specified camera
	/// </summary>
	public struct TrackingPS : IResourcePSName
	{
		public int Ordinal;
		public TrackingPS(int Ordinal)
		{ this.Ordinal = Ordinal; }

		public override string ToString()
		{
			return string.Format("PS Tracking: #{0}", Ordinal);
		}

		/// <summary>
		/// Example: ordinal 2 gives "Tracking: 2", the name shown in the resource information.
		/// </summary>
		public string GetResourcePSName()
		{
			return string.Format("Tracking: {0}", Ordinal);
		}
	}



	/// <summary>
	/// VResourceGenerator for Tracking
	/// </summary>
	public sealed class TrackingRG : IResourceGenerator
	{
		private TrackingRG()
		{ }

		/// <summary>
		/// A reused resource is emptied first, which disposes its receiver, before a new receiver
		/// is built. If construction throws or another tracking system is configured, the receiver
		/// stays null and the resource reports IsValid and IsAlive as false.
		/// </summary>
		public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
		{
			TrackingPS tpars = (TrackingPS)parameterSet;
			VTrackingReceiver tracking = null;

			//	If we can reuse a lazy resource, do that...
			if (reuse is VResTracking && reuse is VResTracking)
				((VResTracking)reuse).Set(null);

			// Connect the receiver
			if (MachineManager.LocalInternal.MachineConfig.Tracking is CTrackingSystemTrackmen)
			{
				try
				{
					tracking = new VTrackingReceiver_Camera_TrackMen((CTrackingSystemTrackmen)MachineManager.LocalInternal.MachineConfig.Tracking);
				}
				catch (Exception exc)
				{
					VLog.Error(creator, SR.E20902, exc, VPopup.Never);
				}
			}
			else
			{

				VLog.Error(creator, SR.E20903, VPopup.Never);
			}

			// Returning the same object keeps existing holders; its generation advances on both
			// Set calls.
			if (reuse is VResTracking)
			{
				((VResTracking)reuse).Set(tracking);
				return reuse;
			}
			else
				return new VResTracking(manager, tracking);
		}

		public MemoryPools ResourceMemoryPool
		{
			get { return MemoryPools.System; }
		}

		public Token PerformanceToken
		{
			get { return VResourceManager.VResMiscToken; }
		}


		#region Singleton
		/// <summary>
		/// The private constructor makes this field the only instance.
		/// </summary>
		public readonly static TrackingRG SINGLETON = new TrackingRG();
		#endregion

	}




	/// <summary>
	/// Resource for a tracking receiver
	/// </summary>
	public class VResTracking : VResource
	{
		private VTrackingReceiver tracking;

		public override bool IsValid
		{ get { return tracking != null; } }
		public override bool IsAlive
		{ get { return tracking != null; } }
		public override object Value
		{ get { return tracking; } }
		public override ResourceInfo ResourceInformation
		{
			get
			{
				string n = null;
				if (ParameterSet is IResourcePSName)
					n = ((IResourcePSName)ParameterSet).GetResourcePSName();
				return new ResourceInfo(ResourceCategories.Data, n);
			}
		}
		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				if (tracking == null)
					return ResourceMemoryLoad.None;
				// A fixed system-memory estimate is reported whenever a receiver is present.
				return new ResourceMemoryLoad(new MemoryUsage(1408, true), MemoryUsage.None);
			}
		}
		public VTrackingReceiver Receiver
		{ get { return tracking; } }


		protected override void DisposeResourceInternal()
		{
			Set(null);
			base.DisposeResourceInternal();
		}


		/// <summary>
		/// Takes ownership of the receiver: the previous one is disposed, and generation advances
		/// on every call, including Set(null).
		/// </summary>
		public void Set(VTrackingReceiver tracking)
		{
			if (this.tracking != null)
				this.tracking.Dispose();

			this.tracking = tracking;
			generation++;
		}


		public VResTracking(VResourceManager resManager, VTrackingReceiver tracking)
			: base(resManager, null)
		{
			Set(tracking);
		}
	}





	// -------------------------------------------------------------------------
	// THIS IS WHERE THE HARDWARE SPECIFIC INTERFACE STARTS
	// -------------------------------------------------------------------------

	/// <summary>
	///	Abstract Base class for any tracking data
	///	*DO NOT* make this abstract, define fields here instead of in derivations
	///	so re-initialisation while receiving always stays within one cache line.
	/// </summary>
	public class VTrackingData
	{
		public bool Valid;
		public uint RoundTrip;

		public VTrackingData()
		{ ; }
	}




	/// <summary>
	/// Wraps an array of data objects into a single item buffer queue
	/// </summary>
	public class VTrackingDataBuffer
	{
		private VTrackingData[] array;
		private int size;
		private int pos;


		public VTrackingDataBuffer(VTrackingReceiver receiver, VTrackingData[] array)
		{
			this.array = array;
			this.size = array.Length;
			this.pos = 0;
		}



		/// <summary>
		/// Latency 0 returns the slot most recently put. Latency is capped at size-2, so the slot
		/// currently being written, at pos, is not returned for non-negative latencies. Example:
		/// size 8, pos 3, latency 1 gives (3+8-1-1)%8 = 1.
		/// </summary>
		public VTrackingData PeekBuffer(int latency)
		{
			if (latency > (size - 2))
				latency = size - 2;

			int buffer = (pos + size - latency - 1) % size;
			return array[buffer];
		}


		public VTrackingData GetBuffer()
		{
			return array[pos];
		}


		/// <summary>
		/// Call after filling GetBuffer; pos wraps at size, and the slot that becomes current is
		/// the oldest one.
		/// </summary>
		public void PutBuffer()
		{
			pos = (pos + 1) % size;
		}
	}




	/// <summary>
	/// Class for Tracking Receiver
	/// </summary>
	public abstract class VTrackingReceiver : IDisposable
	{
		private Hashtable buffers;
		private uint lastRoundTrip;



		public abstract VTrackingType TrackingType
		{ get; }




		#region ** Constructor and Init **

		public VTrackingReceiver()
		{
			this.buffers = new Hashtable();
		}


		protected abstract VTrackingDataBuffer CreateDataBuffer(int id);

		#endregion




		#region ** Buffer Management **

		/// <summary>
		/// Creates and caches one buffer per id on first request; later calls with the same id
		/// return the same instance.
		/// </summary>
		public VTrackingDataBuffer GetBuffer(int id)
		{
			VTrackingDataBuffer dataBuffer = (VTrackingDataBuffer)buffers[id];
			if (dataBuffer == null)
			{
				dataBuffer = CreateDataBuffer(id);
				buffers.Add(id, dataBuffer);
			}
			return dataBuffer;
		}

		#endregion




		#region ** Destructor (and derived) **

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{ ; }

		#endregion




		#region ** Data reception **


		/// <summary>
		/// ReceiveNowInternal runs once per distinct round-trip value. Because lastRoundTrip starts
		/// at 0, a first call with 0 is skipped.
		/// </summary>
		public void ReceiveNow(uint roundTrip)
		{
			if (roundTrip != lastRoundTrip)
			{
				lastRoundTrip = roundTrip;
				ReceiveNowInternal(roundTrip);
			}
		}



		protected virtual void ReceiveNowInternal(uint roundTrip)
		{ ; }


		#endregion
	}
}
