/*
 * Sets the volume and balance of a local audio output pair. Validating group A resolves the
 * crosspoint group from the site's pipe index and Ordinal, or null without a pipe index. Group A
 * or B then turns the percent values into four speaker gains and sends them with the cluster frame
 * counter. A true result from SetVolume logs one warning, and a false result clears the flag so a
 * later warning can be logged. The three values are serialized under version 1.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Config;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Annotations;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Video;

namespace Zalrafen.Sound
{
	/// <summary>
	/// Volume control for local audio output.
	/// </summary>
	[MetaData]
	public class VolumeControl : VComponent, IPipeIndexDependant, IDoNotOptimize
	{
		protected override BGroup InputGroups
		{
			get
			{
				// Ordinal and pipe changes use A; Volume and Balance are in A and B, so they
				// reapply gains without resolving the group again.
				return BGroup.A | BGroup.B;
			}
		}

		public VolumeControl(VSite site, string name)
			: base(site, name)
		{
			_Ordinal = new VInt32(BGroup.A, this, 0);
			_Volume = new VSingle(BGroup.A | BGroup.B, this, 100f);
			_Balance = new VSingle(BGroup.A | BGroup.B, this, 0f);

			_Volume.Favored = true;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The write order must match the read order in Deserialize.
			serializer.WriteVersion(1);
			serializer.Write(_Ordinal);
			serializer.Write(_Volume);
			serializer.Write(_Balance);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			// Replaces the values made in the constructor with the stored ones.
			_Ordinal = (VInt32)deserializer.ReadObject();
			_Volume = (VSingle)deserializer.ReadObject();
			_Balance = (VSingle)deserializer.ReadObject();
		}

		private VInt32 _Ordinal;
		/// <summary>
		/// Audio pair ordinal. Zero-based.
		/// </summary>
		[VCategory("Audio"), DefaultValue(0), MinMax(0), VProfile(MachineDeviceType.AudioOut), Sort(0, 0)]
		public int Ordinal
		{ get { return _Ordinal.Value; } set { _Ordinal.SetValue(value); } }

		private VSingle _Volume;
		/// <summary>
		/// Volume as a percent value.
		/// </summary>
		[VCategory("Audio"), DefaultValue(100f), MinMax(0f, 100f, 1f), Percentage, Sort(5, 0), VBindable]
		public float Volume
		{ get { return _Volume.Value; } set { _Volume.SetValue(value); } }

		private VSingle _Balance;
		/// <summary>
		/// Balance between left and right speaker (only for stereo pairs).
		///  -100% is full left, +100% is full right
		/// </summary>
		[VCategory("Audio"), DefaultValue(0f), MinMax(-100f, +100f, 1f, DisplayMode = MinMaxDisplayMode.Line), Sort(6, 0), VBindable]
		public float Balance
		{ get { return _Balance.Value; } set { _Balance.SetValue(value); } }

		public void PipeIndexChanged(int? newPipeIndex)
		{
			// Unlike AudioAnalysis, this invalidates on every call, even when the index is the
			// same.
			Invalidate(BGroup.A);
		}

		VideoPipe.AudioDelayGroup audioGroup;
		bool setVolumeError;
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				var si = Site.PipeIndex;
				if (si.HasValue && si.Value >= 0)
				{
					audioGroup = MachineManager.LocalInternal[si].GetCrosspointGroup(_Ordinal.Value);
				}
				else
					audioGroup = null;
			}

			if (groups.HasFlag(BGroup.A) || groups.HasFlag(BGroup.B))
			{
				if (audioGroup != null)
				{
					float volL = 0, volR = 0, volLS = 0, volRS = 0;
					// Percent values become fractions: volume 50 gives 0.5, balance -100 gives -1.
					VideoPipe.CalcAudioMatrix(_Volume.Value / 100f, _Balance.Value / 100f, VideoPipe.AudioMatrixFlags.None, out volL, out volR, out volLS, out volRS);
					// A true result is handled as the error case.
					if (audioGroup.SetVolume(volL, volR, volLS, volRS, renderer.ClusterFrameCounter))
					{
						// Logs only once per run of true results, not on every frame.
						if (!setVolumeError)
						{
							VLog.Warning(this, string.Format(global::SR.E20805, audioGroup.Name), VPopup.Never);
							setVolumeError = true;
						}
					}
					else
						setVolumeError = false;
				}
			}

			return groups;
		}

		public OptimzationBanReason GetReason()
		{
			// Always reports Sender as the reason.
			return OptimzationBanReason.Sender;
		}
	}
}
